namespace Cyvobex.Core.Data;

/// <summary>
/// Debug/log data of an export at a time.
/// </summary>
public readonly record struct ExportEntry(
    string SourcePath,
    string OutputPath
) {}
