/*
 * Data passed between planning a copy or move and carrying it out. A TransferPlan fixes each
 * destination, and whether it replaces an existing item, before anything runs. It also collects
 * early failures and the sources that lack a recycle bin. TransferResult records what was done,
 * what failed and what never started, with TransferredItem noting how each source left its place.
 */
namespace Cyvobex.Core.FileOps;

public sealed record ConflictResolution(ConflictChoice Choice, bool ApplyToAll = false);

/// <summary>落地时的一个冲突项：目标已存在，等 UI 决定</summary>
public sealed record TransferConflict(string Source, string ExistingPath, bool Move)
{
    // 无人应答时的默认：保留两者
    public ConflictChoice DefaultChoice => ConflictChoice.KeepBoth;
}

public sealed record TransferPlanItem(string Source, string Destination, bool ReplaceExisting);

/// <summary>复制/移动的落地方案：目标名已按冲突处理定好，落地时不再读 UI 状态</summary>
public sealed class TransferPlan
{
    public required string Folder { get; init; }
    public required bool Move { get; init; }
    public List<TransferPlanItem> Items { get; } = [];
    public List<FileOpFailure> Failed { get; } = [];

    public bool Cancelled { get; set; }

    public required int ConfirmAboveCount { get; init; }

    /// <summary>
    /// With ConfirmAboveCount of 100, 101 items need confirmation and exactly 100 do not.
    /// </summary>
    public bool NeedsManyItemsConfirmation => Items.Count > ConfirmAboveCount;

    /// <summary>移动时没有废纸篓可用的源，待界面问完处理方式再执行</summary>
    public List<string> SourcesWithoutRecycleBin { get; } = [];

    /// <summary>
    /// True only for a move with no mode chosen yet and at least one such source.
    /// </summary>
    public bool NeedsNoRecycleMoveChoice(NoRecycleMoveMode? mode) =>
        Move && mode is null && SourcesWithoutRecycleBin.Count > 0;
}

public sealed record TransferredItem(string Source, string Destination, bool MovedDirectly)
{
    // 挪走模式下源文件去了废纸篓
    public RecycledItem? SourceInRecycleBin { get; init; }

    // 废纸篓不可用时源文件被直接删除
    public bool SourceDeleted { get; init; }

    // 落地时被顶掉并进废纸篓的同名文件
    public RecycledItem? Replaced { get; init; }

    /// <summary>
    /// True when any of the three ways of removing the source applied.
    /// </summary>
    public bool SourceGone => MovedDirectly || SourceInRecycleBin is not null || SourceDeleted;
}

/// <summary>粘贴/拖放的结果</summary>
public sealed class TransferResult
{
    public List<TransferredItem> Done { get; } = [];
    public List<FileOpFailure> Failed { get; } = [];
    public List<string> NotStarted { get; } = [];   // 没轮到的
    public bool Cancelled { get; set; }
}
