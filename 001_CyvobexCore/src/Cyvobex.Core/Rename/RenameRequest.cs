/*
 * Holds one rename's path and new name, and batch outcomes.
 */
namespace Cyvobex.Core.Rename;

public sealed record RenameRequest(string Path, string NewName);

public sealed record BatchRenameResult(
    IReadOnlyList<FileOpsUi.PathMove> Done,
    IReadOnlyList<FileOps.FileOpFailure> Failed);
