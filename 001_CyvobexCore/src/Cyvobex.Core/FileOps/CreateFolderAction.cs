/*
 * Undoes and redoes the creation of one folder at a fixed path. Undo first checks that the folder
 * is still there and asks for confirmation through service.Prompts, passing along any failure
 * CheckCanRecycle reports. If the user agrees, it sends the folder to the recycle bin; redo
 * recreates the folder through FileOperations.CreateFolder. Each successful step returns a fresh
 * action for the same path with applied flipped, so the caller can keep alternating undo and redo.
 * A failed step returns no next action.
 */
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOps;

/// <summary>
/// 新建文件夹这一步本身。
/// 撤销时把刚建的这份送进回收站，重做时再建一份路径一样的出来。
/// </summary>
internal sealed class CreateFolderAction : IUndoableAction
{
    FileOperationService service; string path; bool applied;
    public CreateFolderAction(FileOperationService service, string path, bool applied) { this.service = service; this.path = path; this.applied = applied; }

    public string Name => Loc.L("新建文件夹");

    /// <summary>二参收 IProgress —— 契约见 IUndoableAction。</summary>
    public async Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        var name = FileOpErrors.Name(path);
        if (!Directory.Exists(path))
            return new UndoStepResult(null, null, Loc.Lf("“{0}”已不在原处，没有可撤销的内容", name));
        var notRecycled = service.Environment.RecycleBin.CheckCanRecycle(path);
        // UI 确认之后在线程池上下文里续接。
        if (!await service.Prompts.ConfirmRecycleAsync(
                new RecycleConfirmRequest(new[] { path }, RecycleConfirmReason.UndoCreateFolder,
                                          notRecycled is null ? Array.Empty<FileOpFailure>() : new[] { notRecycled }), ct).ConfigureAwait(false))
            return UndoStepResult.Cancelled(this, Loc.L("已取消撤销新建文件夹，可再按 Ctrl+Z 撤销"));
        var (recycled, failure) = service.Environment.RecycleBin.RecycleOne(path);
        if (recycled is null)
            return new UndoStepResult(null, null, failure!.Message) { Failures = new[] { failure } };
        return new UndoStepResult(new CreateFolderAction(service, path, !applied), null,
            Loc.Lf("已撤销新建文件夹“{0}”", name)) { RecycledItems = new[] { recycled } };
    }

    /// <summary>二参收 IProgress —— 契约见 IUndoableAction。</summary>
    public Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        try
        {
            // CreateFolder refuses an existing destination, so redo yields a DestinationExists
            // failure if anything already occupies path.
            FileOperations.CreateFolder(Path.GetDirectoryName(path)!, FileOpErrors.Name(path));
            return Task.FromResult(new UndoStepResult(new CreateFolderAction(service, path, !applied), null,
                Loc.Lf("已重做新建文件夹“{0}”", FileOpErrors.Name(path))));
        }
        catch (FileOpException ex)
        {
            return Task.FromResult(new UndoStepResult(null, null, ex.Failure.Message) { Failures = new[] { ex.Failure } });
        }
    }
}
