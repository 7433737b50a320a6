using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOps;

/// <summary>
/// 把路径送进回收站之前，向用户确认。
/// </summary>
/// <param name="Paths">要这样处理的路径。</param>
/// <param name="Reason">为什么要确认。</param>
/// <param name="CannotRecycle">
/// 不能放进回收站的路径及原因，交给界面去说。
/// </param>
public sealed record RecycleConfirmRequest(
    IReadOnlyList<string> Paths, RecycleConfirmReason Reason, IReadOnlyList<FileOpFailure> CannotRecycle);
