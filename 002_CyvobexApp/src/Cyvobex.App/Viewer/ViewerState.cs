using CommunityToolkit.Mvvm.ComponentModel;
using Cyvobex.App.Browser;
using Cyvobex.App.Controls;
using Cyvobex.App.Localization;
using Cyvobex.App.Services;

namespace Cyvobex.App.Viewer;

/// <summary>
/// The single image viewer: navigation through the current viewable list of BrowserState,
/// content-source selection (register-based; the bitmap provider is built in, further providers
/// are registered without touching this class), and entry/exit point for viewer modes.
/// </summary>
public sealed partial class ViewerState : LocalizedObservable
{
    private readonly BrowserState browser;
    /// <summary>
    /// The image provider is always present. ProviderFor sorts with a stable sort, so on equal
    /// Priority the earlier registration (the image provider) wins.
    /// </summary>
    private readonly List<IViewerContentProvider> providers = [new ImageContentProvider()];
    private readonly List<IViewerMode> modes = [];

    public ViewerState(BrowserState browser)
    {
        this.browser = browser;
        browser.ItemsReplaced += _ => OnItemsReplaced();
    }

    [ObservableProperty]
    private BrowserItem? current;

    public bool IsOpen => Current is not null;

    public IViewerMode? ActiveMode { get; private set; }

    /// <summary>
    /// The visible view of the current content (ImageViewerContent for images; other content types
    /// provide their own view on the same interface). Set by the host; the content source uses it
    /// to show and reset content.
    /// </summary>
    public IViewerContentView? ContentView { get; internal set; }

    /// <summary>The image view of <see cref="ContentView"/> (null for non-image content) - the target of the zoom and mode commands.</summary>
    public ZoomImageView? ImageView => ContentView?.ImageView;

    /// <summary>"3 / 12" - the index within the current Gallery list (= the viewable items); empty if the file is not displayed in it.</summary>
    public string PositionText
    {
        get
        {
            if (Current is null)
                return "";
            var list = browser.ViewableItems;
            var i = IndexIn(list, Current);
            // Example: the third item of 12 shows "3 / 12".
            return i < 0 ? "" : $"{i + 1} / {list.Count}";
        }
    }

    /// <summary>Bumped on reload requests (content switch due to disk changes) - the active view listens and reloads the current source.</summary>
    public int ReloadToken { get; private set; }

    /// <summary>Raised by Reload so the active view reloads the current content from disk.</summary>
    internal event Action? ReloadRequested;

    public event Action? Opened;
    public event Action<BrowserItem>? Closed;
    /// <summary>Fired when <see cref="ActiveMode"/> changes (entered or exited).</summary>
    public event Action? ModeChanged;

    public void RegisterContentProvider(IViewerContentProvider provider) => providers.Add(provider);

    public void RegisterMode(IViewerMode mode) => modes.Add(mode);

    internal IViewerContentProvider? ProviderFor(BrowserItem item) => providers
        .Where(p => p.CanShow(item))
        .OrderByDescending(p => p.Priority)
        .FirstOrDefault();

    public IViewerMode? FindMode(string id) => modes.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// Opens a viewable item. <paramref name="modeId"/> optionally enters a mode after the
    /// content appears - ContentShown runs it once, and a mode that refuses simply
    /// leaves the item open.
    /// </summary>
    public void Open(BrowserItem item, string? modeId = null)
    {
        if (!item.IsViewable)
            return;
        var opening = !IsOpen;
        // pendingMode is set before Current, so it is already in place if the content view reports
        // ContentShown during the Current change.
        pendingMode = modeId;
        Current = item;
        browser.Selection.Focus(item);
        // Opened fires only on the first open, not when switching items inside an open viewer.
        if (opening)
            Opened?.Invoke();
        OnPropertyChanged(nameof(PositionText));
    }

    private string? pendingMode;
    private bool pendingReload;

    internal void ContentShown()
    {
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();   // toolbar: the image is there now
        if (pendingMode is { } id)
        {
            // pendingMode is cleared before entering, so the mode is attempted at most once per
            // Open, even if ContentShown fires again.
            pendingMode = null;
            EnterMode(id);
        }
    }

    public void Close()
    {
        if (!IsOpen)
            return;
        if (ActiveMode is not null && !ExitMode())
            return;
        var closing = Current!;
        Current = null;
        Closed?.Invoke(closing);
    }

    public bool CanStep(int delta)
    {
        if (Current is null || ActiveMode is not null)
            return false;
        var list = browser.ViewableItems;
        // If Current is not in the list, IndexIn returns -1. A step of +1 then targets the first
        // item, and -1 is rejected.
        var next = IndexIn(list, Current) + delta;
        return next >= 0 && next < list.Count;
    }

    public void Step(int delta)
    {
        if (Current is null || ActiveMode is not null)
            return;
        var list = browser.ViewableItems;
        JumpTo(list, IndexIn(list, Current) + delta);
    }

    /// <summary>Edge jump (Home/End) - ignored in a mode or on an empty list.</summary>
    public void First()
    {
        var list = browser.ViewableItems;
        JumpTo(list, 0);
    }

    public void Last()
    {
        var list = browser.ViewableItems;
        JumpTo(list, list.Count - 1);
    }

    private void JumpTo(IReadOnlyList<BrowserItem> items, int index)
    {
        if (ActiveMode is not null || index < 0 || index >= items.Count)
            return;
        Current = items[index];
        browser.Selection.Focus(Current);
        OnPropertyChanged(nameof(PositionText));
    }

    private static int IndexIn(IReadOnlyList<BrowserItem> items, BrowserItem item)
    {
        for (var i = 0; i < items.Count; i++)
            if (ReferenceEquals(items[i], item))
                return i;
        // The second pass matches by path, case-insensitively, so a replacement instance for the
        // same file is still found.
        for (var i = 0; i < items.Count; i++)       // the list may carry a fresh instance
            if (string.Equals(items[i].Path, item.Path, StringComparison.OrdinalIgnoreCase))
                return i;                           // for the same path - fall back.
        return -1;
    }

    /// <summary>Restore re-binds Current to the replacement instance so selection/enabled states stay in sync.</summary>
    private void OnItemsReplaced()
    {
        if (Current is null)
            return;
        var same = browser.FindItem(Current.Path);
        if (same is null)
        {
            // The item no longer exists, so the mode is ended without asking it and the viewer
            // closes.
            if (ActiveMode is not null)
                ForceExitMode();
            var gone = Current;
            Current = null;
            Closed?.Invoke(gone);
            return;
        }
        else if (!ReferenceEquals(same, Current) && ActiveMode is null)
        {
            // While a mode is active, Current keeps the instance the mode was entered with.
            Current = same;     // in a mode Current stays
        }
        OnPropertyChanged(nameof(PositionText));
    }

    /// <summary>True while Reload rebinds Current to the list's replacement instance.</summary>
    internal bool Reloading { get; private set; }

    public void Reload(IEnumerable<string>? paths = null)
    {
        if (Current is null)
            return;
        // A paths list that does not contain the current file means the reload does not concern
        // this view.
        if (paths is not null && !paths.Any(p => string.Equals(p, Current.Path, StringComparison.OrdinalIgnoreCase)))
            return;
        if (ActiveMode is not null)
        {
            pendingReload = true;       // reloaded once the mode is exited
            return;
        }
        pendingReload = false;
        var same = browser.FindItem(Current.Path);
        if (same is not null && !ReferenceEquals(same, Current))
        {
            // Reloading lets listeners of Current tell a rebind apart from opening a new item.
            Reloading = true;
            try { Current = same; }     // binding with the new holder; no Opened/Closed
            finally { Reloading = false; }
        }
        ReloadToken++;
        AppLog.Write("viewer", $"reload #{ReloadToken}");
        ReloadRequested?.Invoke();
        OnPropertyChanged(nameof(ReloadToken));
    }

    /// <summary>Entry condition check for the toolbar's enabled state and double-entry by shortcut.</summary>
    public bool CanEnterMode(string id) =>
        Current is { } c && ContentView is { } v && ActiveMode is null
        && FindMode(id) is { } m && m.CanEnter(c, v);

    /// <summary>
    /// Enters the mode if it can; returns success. Locks the image view and raises ModeChanged
    /// and the property change of ActiveMode.
    /// </summary>
    public bool EnterMode(string id)
    {
        if (!CanEnterMode(id))
            return false;
        var mode = FindMode(id)!;
        var ctx = new ViewerModeContext(Current!, ContentView!, () =>
        {
            // The guard makes a context callback from an earlier mode session unable to end a
            // different mode that is active now.
            if (ReferenceEquals(ActiveMode, mode))
                ForceExitMode();
        });
        bool entered;
        try { entered = mode.Enter(ctx); }
        catch (Exception ex)
        {
            AppLog.Error("viewer", $"enter mode {id} failed: {ex}");
            entered = false;
        }
        // ActiveMode is set only after the mode accepted. A throwing Enter counts as a refusal.
        if (!entered)
            return false;
        ActiveMode = mode;
        var iv = ImageView;
        if (iv is not null)
            iv.InteractionLocked = true;
        ModeChanged?.Invoke();
        OnPropertyChanged(nameof(ActiveMode));
        return true;
    }

    /// <summary>Asks the active mode to exit; if it refuses, returns false and the mode stays (which also aborts a close).</summary>
    public bool ExitMode()
    {
        if (ActiveMode is null)
            return true;
        bool exited;
        try { exited = ActiveMode.TryExit(); }
        catch (Exception ex)
        {
            AppLog.Error("viewer", "exit mode failed: " + ex);
            exited = true; // Do not trap the user inside a mode over an internal error
        }
        if (!exited)
            return false;
        ForceExitMode();
        return true;
    }

    private void ForceExitMode()
    {
        // ActiveMode is cleared before the deferred Reload runs, otherwise Reload would defer
        // itself again.
        ActiveMode = null;
        var iv = ImageView;
        if (iv is not null)
            iv.InteractionLocked = false;
        ModeChanged?.Invoke();
        OnPropertyChanged(nameof(ActiveMode));
        if (pendingReload)
            Reload();       // deferred reload after the mode's exit
    }

    protected override void OnLanguageChanged() => OnPropertyChanged(nameof(PositionText));
}
