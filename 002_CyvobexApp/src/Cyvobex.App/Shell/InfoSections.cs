using Cyvobex.App.Browser;

namespace Cyvobex.App.Shell;

/// <summary>右栏信息块的上下文——被选中的条目(单选时)+完整选区。</summary>
public sealed record InfoSectionContext(BrowserItem? Item, IReadOnlyList<BrowserItem> Selection);
