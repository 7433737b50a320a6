/*
 * Records holding file-operation settings and the outcomes of delete, transfer, rename and
 * folder-creation calls, each pairing a result or failure with a message.
 */
using System.Collections.Generic;

namespace Cyvobex.Core.FileOps;

public sealed record FileOpSettings(
    int ConfirmAboveCount = 50,
    NoRecycleMoveMode? NoRecycleMoveMode = null);

public sealed record DeleteOutcome(bool Cancelled, RecycleResult Result, string Message);

public sealed record TransferOutcome(bool Cancelled, TransferResult? Result,
    IReadOnlyList<FileOpFailure> Failures, string Message)
{
    /// <summary>
    /// When Result is null this yields a fresh empty list, so callers can enumerate Done without a
    /// null check.
    /// </summary>
    public IReadOnlyList<TransferredItem> Done => Result?.Done ?? new List<TransferredItem>();
}

public sealed record RenameOutcome(string? NewPath, FileOpFailure? Failure, string? Message)
{
    public bool NeedsExtensionConfirmation { get; init; }
}

public sealed record CreateFolderOutcome(string? Path, FileOpFailure? Failure, string? Message);
