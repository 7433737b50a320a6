namespace Cyvobex.Core.Data;

// Per-table outcome, so the report can say what was recovered and what the loss
// looks like — never a bare count.
public sealed record TableSalvage(
    string Table,
    int Read,
    int Written,
    int NotWritten,
    long? LostAtMost,
    int DamagedRanges,
    bool Readable)
{
    public bool HasLoss => !Readable || LostAtMost is null or > 0 || NotWritten > 0;
}

public sealed class DatabaseRecoveryResult
{
    public required string Reason { get; init; }
    public bool NotADatabase { get; init; }
    public required string DamagedFilePath { get; init; }
    public required IReadOnlyList<(string OriginalPath, string NewPath)> PreservedFiles { get; init; }
    public IReadOnlyList<TableSalvage> Tables { get; internal set; } = [];
    public string? SalvageError { get; internal set; }

    public TableSalvage? Table(string name) => Tables.FirstOrDefault(t => t.Table == name);

    // Rows written for a table; 0 when the table is not listed.
    public int Recovered(string table) => Table(table)?.Written ?? 0;

    public bool HasLoss => NotADatabase || SalvageError is not null || Tables.Any(t => t.HasLoss);
}
