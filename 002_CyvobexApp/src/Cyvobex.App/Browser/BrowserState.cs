using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Cyvobex.App.Localization;
using Cyvobex.App.Services;
using Cyvobex.Core.Browsing;
using Cyvobex.Core.Data;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Scanning;

namespace Cyvobex.App.Browser;

/// <summary>
/// The shared state behind the main browser and its companion folder pane:
/// the current folder, its entries and the single
/// selection. The browser UI writes to this and reads from it; nothing else
/// touches the file system for listing purposes.
/// </summary>
public sealed partial class BrowserState : LocalizedObservable, IDisposable
{
    private readonly UiStateStore ui;
    /// <summary>
    /// StartLoad uses the first source whose CanLoad accepts the location. RegisterSource inserts
    /// at the front, so the FolderSource added in the constructor is always tried last.
    /// </summary>
    private readonly List<IBrowseSource> sources = [];

    /// <summary>
    /// The migration-window cache, keyed by entry path. Synchronised on the UI
    /// thread: comparing it to a fresh listing is what lets a polite refresh of
    /// *g-tier* reuse an item's *m-tier* decode — the fast path itself never
    /// reads a file.
    /// </summary>
    private readonly Dictionary<string, BrowserItem> itemsByPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The unfiltered listing. Rearrange filters and sorts it into Items, and IsEmpty reads it, so
    /// an active filter never makes a folder look empty.
    /// </summary>
    private IReadOnlyList<FileEntry> rawFolders = [];
    private IReadOnlyList<FileEntry> rawFiles = [];
    private CancellationTokenSource? loadCts;
    /// <summary>
    /// The next ApplyListing applies these pending values once and then clears them.
    /// </summary>
    private HashSet<string>? pendingSelection;
    private string? pendingFocus;
    private Action? pendingAfterLoad;

    /// <summary>Stale-completion guard: a load that
    /// finishes after a newer one must not win — and middle-click spawns a
    /// state per tab, all loading in parallel.</summary>
    private int loadGeneration;

    /// <summary>Wires the state to the settings store that keeps its view options
    /// (view mode, sizes, sort, last folder, column and pane widths), marks items as
    /// the selection changes and lists folders through the folder source; other
    /// sources (albums) come in through <see cref="RegisterSource"/>.</summary>
    public BrowserState(UiStateStore ui)
    {
        this.ui = ui;
        // Needs ui to be assigned already.
        LoadViewOptions();
        Selection.Changed += OnSelectionChanged;
        sources.Add(new FolderSource());
    }

    [ObservableProperty] public partial BrowseLocation? Location { get; set; }

    /// <summary>The folder currently displayed, or null at the list / in search
    /// results / drives.</summary>
    public string? CurrentFolder => (Location as FolderLocation)?.Path;

    [ObservableProperty] public partial bool IsLoading { get; set; }

    /// <summary>Set (and the list emptied) when the folder could not be read — the
    /// grid shows this instead of "empty folder", which would be a lie.</summary>
    [ObservableProperty] public partial string? LoadError { get; set; }

    /// <summary>
    /// The album state the UI renders from:
    /// the location is always <i>shown</i> — from the cached snapshot when
    /// there is one — while a refresh runs; <see cref="IsLoading"/> is the
    /// distinct "refreshing" state, a retained snapshot the "retained" one.
    /// This presenter places no presentation policy;
    /// it publishes the load's counts for whatever surface offers them, and
    /// never gates the show.
    /// </summary>
    public IReadOnlyList<AlbumItem> AlbumMissingItems { get; private set; } = [];
    public int AlbumOfflineCount { get; private set; }

    public event Action? AlbumStatusChanged;

    /// <summary>Records a finished album load's status data — guarded by the
    /// location identity, so a superseded refresh cannot write another
    /// location's status.</summary>
    internal void SetAlbumLoadInfo(AlbumLoadInfo info)
    {
        // At a non-album location CurrentAlbum is null, which never equals an id, so the info is
        // dropped.
        if (CurrentAlbum?.Id != info.AlbumId) return;
        AlbumMissingItems = info.Missing;
        AlbumOfflineCount = info.OfflineCount;
        AlbumStatusChanged?.Invoke();
    }

    /// <summary>Clears the status data (the user settled the missing items, or
    /// the location changed). The offline count survives a supply-only settle:
    /// settling answers <i>Missing</i>, and an offline member may be about to
    /// reconnect — discarding the count would leave the Offline chip without
    /// its number until the next full load.</summary>
    internal void ClearAlbumStatus(bool keepOffline = false)
    {
        AlbumMissingItems = [];
        if (!keepOffline) AlbumOfflineCount = 0;
        AlbumStatusChanged?.Invoke();
    }

    /// <summary>The album at the current location, with its mutation surface —
    /// null at every other location.</summary>
    public AlbumLocation? CurrentAlbum => Location as AlbumLocation;

    /// <summary>
    /// The listed items, owned by the state and updated in place — the grid
    /// and the window pane, at every level, bind to *this
    /// collection*, never to a file-system scan. A refresh rearranges only the
    /// difference; an unchanged entry keeps its corner and its selection.
    /// </summary>
    public BulkObservableCollection<BrowserItem> Items { get; } = new();

    /// <summary>
    /// The selection model pushes its state onto each item, which is what draws the selection mark.
    /// </summary>
    public SelectionModel<BrowserItem> Selection { get; } = new((item, selected) => item.IsSelected = selected);

    /// <summary>True after a load that found nothing and didn't fail.</summary>
    public bool IsEmpty => !IsLoading && LoadError == null && rawFolders.Count == 0 && rawFiles.Count == 0;

    /// <summary>True when a filter is applied but nothing in the (all-loaded)
    /// folder matches it.
    /// Distinct from <see cref="IsEmpty"/> so the grid can say "没有匹配项"
    /// rather than imply the folder is empty.</summary>
    public bool IsSearchEmpty
    {
        get
        {
            if (IsLoading || !IsFiltering) return false;
            // Folders are not filtered away, so "nothing matched" means every shown item is a
            // folder while the raw listing has files. Example: 3 subfolders and 10 files, and a
            // filter matching none of the files, shows only the 3 folders and returns true.
            return Items.All(i => i.IsFolder) && rawFiles.Count > 0; // folders always show
        }
    }

    public event Action<bool>? ItemsReplaced;

    /// <summary>
    /// Asked where the grid should bring a path into view. The grid must be
    /// asked rather than reacting to a property, because a projection is lazy
    /// and lives on the UI thread — with several spawned tabs, only the
    /// FOREGROUND one ever holds a projection, and a scroll aimed at a
    /// backgrounded state would be computed against nothing and then thrown
    /// away (the right-arrow-after-switching bug).
    /// </summary>
    public event Action<BrowserItem>? ScrollIntoViewRequested;

    public event Action? SelectionChanged;

    /// <summary>Puts a source ahead of the defaults — the host's custom image
    /// grid (album root, tag root, topic/time cell list) rides this seam so
    /// breadcrumb back lands on it too.</summary>
    public void RegisterSource(IBrowseSource source) => sources.Insert(0, source);

    public IReadOnlyList<BrowserItem> SelectedItems => Selection.SelectedInOrder();
    public IReadOnlyList<string> SelectedPaths => SelectedItems.Select(i => i.Path).ToList();
    public BrowserItem? FocusedItem => Selection.Focused;

    /// <summary>Items that open in the viewer, in display order.</summary>
    public IReadOnlyList<BrowserItem> ViewableItems => Items.Where(i => i.IsViewable).ToList();

    /// <summary>Still the contract of the viewer's Previous/Next and the
    /// grid's resize zoom: the still-frame subset of the navigable set. Only images carry
    /// an exact frame from the fast path, and arrow/zoom math over heterogeneous
    /// items would animate the wrong thing.</summary>
    public IReadOnlyList<BrowserItem> ImageItems => Items.Where(i => i.IsImage).ToList();

    private BrowserItem? lastFocused; // O(1) marker move, not an O(n) sweep
    private void OnSelectionChanged()
    {
        // Only the old and new focus holders are touched, not every item.
        if (lastFocused != Selection.Focused)
        {
            if (lastFocused != null) lastFocused.IsFocused = false;
            lastFocused = Selection.Focused;
            if (lastFocused != null) lastFocused.IsFocused = true;
        }
        // The status line includes the selection count and size.
        OnPropertyChanged(nameof(StatusText));
        SelectionChanged?.Invoke();
    }

    // ——— Selection by path ————————————————————————————————————————————

    /// <summary>
    /// Selects items by <i>path</i> — the state owns the <see cref="BrowserItem"/>
    /// instances, so callers must speak paths. If the list is mid-load the
    /// request is deferred and applied once that load lands.
    /// </summary>
    public void SelectPaths(IEnumerable<string> paths, string? focus = null, bool scrollIntoView = true)
    {
        var wanted = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        // While loading, Items still holds the old listing, so the request is stored instead. It
        // replaces any earlier pending request. scrollIntoView is not stored; ApplyListing uses
        // its own scroll rule.
        if (IsLoading)
        {
            pendingSelection = wanted;
            pendingFocus = focus;
            return;
        }
        ApplySelection(wanted, focus, scrollIntoView);
    }

    private void ApplySelection(HashSet<string> paths, string? focus, bool scroll)
    {
        var matched = Items.Where(i => paths.Contains(i.Path)).ToList();
        // A request that matches nothing leaves the current selection as it is.
        if (matched.Count == 0) return;
        // The focus counts only if it is among the matched items.
        var focused = focus == null ? null : matched.FirstOrDefault(i => string.Equals(i.Path, focus, StringComparison.OrdinalIgnoreCase));
        Selection.Select(matched, focused);
        if (scroll && Selection.Focused is { } f) ScrollIntoViewRequested?.Invoke(f);
    }

    /// <summary>Brings <paramref name="item"/> into view without selecting it —
    /// keyboard focus also selects.</summary>
    public void RequestScrollIntoView(BrowserItem item) => ScrollIntoViewRequested?.Invoke(item);

    /// <summary>The resident item at <paramref name="path"/>, or null.</summary>
    public BrowserItem? FindItem(string path) =>
        Items.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Re-reads the current listing — chiefly to refresh thumbnails whose size
    /// or date changed after an edit, and to pick up offline drives reconnecting.
    /// What <paramref name="selectPaths"/> keeps selected afterwards; when
    /// omitted, the current selection is kept by path, since items now survive
    /// a refresh and an id-preserved corner would otherwise still appear checked.
    /// </summary>
    public void Refresh(IEnumerable<string>? selectPaths = null)
    {
        if (Location == null) return;
        // Precedence: explicit paths first, then a request already pending, then the current
        // selection by path. An empty selection leaves nothing pending.
        if (selectPaths != null)
            pendingSelection = new HashSet<string>(selectPaths, StringComparer.OrdinalIgnoreCase);
        else if (pendingSelection == null && Selection.Count > 0)
            pendingSelection = new HashSet<string>(SelectedPaths, StringComparer.OrdinalIgnoreCase);
        // A focus that is already pending is kept.
        if (pendingFocus == null) pendingFocus = Selection.Focused?.Path;
        StartLoad(Location, isNewLocation: false);
    }

    // ——— Loading ————————————————————————————————————————————————

    private void StartLoad(BrowseLocation target, bool isNewLocation)
    {
        // Cancelling the old load is not enough on its own. A continuation that is already
        // scheduled is also stopped by the generation check below.
        loadCts?.Cancel();
        var cts = loadCts = new CancellationTokenSource();
        int generation = ++loadGeneration;
        // When no source claims the location, the load becomes a failed listing with the
        // "unsupported" message.
        var source = sources.FirstOrDefault(s => s.CanLoad(target));

        // IsLoading is set before any work starts, so a SelectPaths call made from here on is
        // deferred.
        IsLoading = true;
        LoadError = null;
        OnPropertyChanged(nameof(StatusText));

        // Only a new location empties the view at once. A refresh keeps the old items on screen
        // until the new listing arrives.
        if (isNewLocation)
        {
            AppHostThumbnails?.CancelAll();        // off-screen work must not keep a disk before it
            rawFolders = []; rawFiles = [];
            // Paths are reused across locations, so anything still keyed to the
            // old folder must go before the new one is shown.
            itemsByPath.Clear();
            Selection.SetItems([]);
            Items.ReplaceAll([]);
            ItemsReplaced?.Invoke(true);
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsSearchEmpty));
        }

        Stopwatch sw = Stopwatch.StartNew();
        if (isNewLocation) AppHostThumbnails?.BeginMeasure();  // first-paint band
        Task.Run(() =>
        {
            // Cancellation yields null, which the continuation discards.
            try { return source?.Load(target, cts.Token) ?? BrowseListing.Failed(Loc.L("不支持这个位置。")); }
            catch (OperationCanceledException) { return null!; }
            catch (Exception ex)
            {
                AppLog.Error("browser", $"load {target.Key} failed: {ex}");
                // Any other failure becomes an error listing, so the grid shows the message
                // instead of an empty folder.
                return BrowseListing.Failed(Loc.Lf("读取文件夹时出错：{0}", ex.Message));
            }
        }).ContinueWith(task =>
        {
            // The body catches every exception, so Result does not throw here.
            BrowseListing? listing = task.Result;
            // A listing is applied only if this load is still the latest one and was not
            // cancelled.
            if (listing is null || cts.IsCancellationRequested || generation != loadGeneration) return;
            AppLog.Write("perf", $"list: folders={listing.Folders.Count} files={listing.Files.Count} in {sw.ElapsedMilliseconds} ms");
            ApplyListing(listing, isNewLocation);
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Null until the host is initialized, so loads during startup skip all thumbnail calls.
    /// </summary>
    private static ThumbnailLoader? AppHostThumbnails =>
        Shell.AppHost.IsInitialized ? Shell.AppHost.Thumbnails : null;

         /// <summary>
    /// A refresh rearranges only the difference — an unchanged
    /// entry keeps its item (corner, selection, the thumbnail poll), a changed
    /// one is rebuilt, a vanished one leaves. The previous listing is about to
    /// be discarded for the new one either way.
    /// </summary>
    private void ApplyListing(BrowseListing listing, bool isNewLocation)
    {
        IsLoading = false;
        LoadError = listing.Error;
        rawFolders = listing.Folders;
        rawFiles   = listing.Files;

        var next = new Dictionary<string, BrowserItem>(StringComparer.OrdinalIgnoreCase);
        foreach (FileEntry e in listing.Folders.Concat(listing.Files))
        {
            // The lookup is case-insensitive, but Name is compared exactly, so a case-only rename
            // ("a.jpg" to "A.jpg") rebuilds the item.
            if (itemsByPath.TryGetValue(e.Path, out BrowserItem? old)
                && old.Entry.ModifiedUtc == e.ModifiedUtc && old.Entry.Size == e.Size
                && old.Entry.IsDirectory == e.IsDirectory && old.Name == e.Name)
                next[e.Path] = old;                          // reusing its decode is the point
            else
                next[e.Path] = new BrowserItem(e);
        }

        // Release the items that left the listing or were rebuilt.
        foreach (var (path, old) in itemsByPath)
            if (!next.TryGetValue(path, out BrowserItem? now) || !ReferenceEquals(now, old))
                AppHostThumbnails?.Release(old);
        itemsByPath.Clear();
        // Rearrange resolves items through this map, so it must be rebuilt first.
        foreach (var (path, item) in next) itemsByPath[path] = item;
        Rearrange(isNewLocation);

        if (pendingSelection is { } p)
        {
            pendingSelection = null;
            string? focus = pendingFocus;
            pendingFocus = null;
            // Always scrolls on a new location. A refresh scrolls only when paths were requested;
            // with an empty set, ApplySelection finds no match and returns early.
            ApplySelection(p, focus, scroll: isNewLocation || p.Count > 0);
        }
        // Cleared even when no selection was pending, so a stale focus from Refresh does not carry
        // over to a later load.
        pendingFocus = null;
        // The callback is taken and cleared before it runs, so a callback that navigates can set a
        // new one.
        Action? after = pendingAfterLoad; pendingAfterLoad = null; after?.Invoke();

        // Runs after each listing. It keeps an existing watcher on the same folder and installs
        // none at non-folder locations or after a failed load.
        StartWatching();   // keep the listing live
    }

    /// <summary>Re-applies search + sort onto the items already loaded.</summary>
    /// <remarks><paramref name="isNewLocation"/> travels into
    /// <see cref="ItemsReplaced"/>: the grid must tell a fresh page from an
    /// in-place filter/sort rearrangement apart — under virtualization a
    /// parameterless "replaced" reads as `ResetScroll`, and `ResetScroll` is
    /// available to the grid only as the *maximal* visible-state change, so a
    /// filter keystroke scrolled the list home.</remarks>
    private void Rearrange(bool isNewLocation = false)
    {         
        // Every arranged entry should already be in the map. Anything that is not gets a new item
        // with no thumbnail.
        var arranged = BrowseSort.Arrange(rawFolders, rawFiles, SortKey, SortAscending, SearchText)
            .Select(e => itemsByPath.TryGetValue(e.Path, out BrowserItem? item) ? item : new BrowserItem(e))
            .ToList();
        Items.ReplaceAll(arranged);
        // Selection is given the same list as Items, in the same order.
        Selection.SetItems(arranged);
        ItemsReplaced?.Invoke(isNewLocation);
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsSearchEmpty));
        OnPropertyChanged(nameof(StatusText));
        // Raised even when the selection did not change, so listeners re-read it against the new
        // list.
        SelectionChanged?.Invoke();
    }

    /// <summary>The status-bar line: item and selection counts.</summary>
    public string StatusText
    {
        get
        {
            if (IsLoading) return Loc.L("正在读取…");
            if (LoadError != null) return "";
            // Counts the shown (filtered) items, not the raw listing.
            int folders = Items.Count(i => i.IsFolder);
            int files = Items.Count - folders;
            string count = files == 0 && folders == 0 ? Loc.L("没有项目")
                : folders == 0 ? Loc.Lf("{0} 个文件", files)
                : files == 0 ? Loc.Lf("{0} 个文件夹", folders)
                : Loc.Lf("{0} 个文件夹，{1} 个文件", folders, files);
            if (IsFiltering) count = Loc.Lf("搜索“{0}”：{1}", SearchText.Trim(), count);
            int selected = Selection.Count;
            if (selected == 0) return count;
            // Folders count as zero bytes. When only folders or empty files are selected, the size
            // part is left out.
            long bytes = SelectedItems.Where(i => !i.IsFolder).Sum(i => i.Entry.Size);
            return bytes > 0
                ? Loc.Lf("{0}　已选择 {1} 项（{2}）", count, selected, Formats.Size(bytes))
                : Loc.Lf("{0}　已选择 {1} 项", count, selected);
        }
    }

    /// <summary>操作结果 / 错误提示：状态栏 + 窗口栏双槽共用的瞬时消息。</summary>
    [ObservableProperty] public partial string? FlashMessage { get; set; }

    private DispatcherTimer? flashTimer;

    /// <summary>Shows a one-line message and clears it after a few seconds.</summary>
    public void Flash(string message, double seconds = 5)
    {
        FlashMessage = message;
        flashTimer ??= new DispatcherTimer();
        // Stopping first restarts the countdown, so every new message gets its full duration.
        // Removing the handler before adding it keeps exactly one handler attached.
        flashTimer.Stop();
        flashTimer.Interval = TimeSpan.FromSeconds(seconds);
        flashTimer.Tick -= FlashTick;
        flashTimer.Tick += FlashTick;
        flashTimer.Start();
    }

    private void FlashTick(object? sender, EventArgs e)
    {
        flashTimer?.Stop();
        FlashMessage = null;
    }

    protected override void OnLanguageChanged() => OnPropertyChanged(nameof(StatusText));
    public void Dispose()
    {
        loadCts?.Cancel();
        StopWatching();
        // Flushes the persisted view options on shutdown.
        ui.Flush();
    }

    // ——— The last Cut set ————————————————————————

    private HashSet<string> cutPaths = [];
    private bool cutHooked;

    public void SetCutPaths(IEnumerable<string> paths)
    {
        // Hooked once, on the first call. Rebuilt items start with IsCut false, so the marks are
        // reapplied after every replacement.
        if (!cutHooked)
        {
            cutHooked = true;
            ItemsReplaced += _ => ApplyCutMarks();
        }
        // Null is accepted and treated as no paths.
        cutPaths = new HashSet<string>(paths ?? [], StringComparer.OrdinalIgnoreCase);
        ApplyCutMarks();
    }

    private void ApplyCutMarks()
    {
        foreach (BrowserItem b in Items)
            b.IsCut = cutPaths.Count > 0 && cutPaths.Contains(b.Path);
    }

    // ——— History, navigation and code paths ————————————————————————

    private readonly NavigationHistory<BrowseLocation> history = new(
        256, LocationComparer.Instance);

    public bool CanGoBack => history.CanGoBack;
    public bool CanGoForward => history.CanGoForward;
    public bool CanGoUp => CurrentFolder is { } f && Breadcrumbs.Parent(f) != null;

    public IReadOnlyList<BreadcrumbSegment> Breadcrumb => Breadcrumbs.Split(CurrentFolder);

    /// <summary>The current location changed (the window keeps the back-stack bar in step).</summary>
    public event Action? LocationChanged;

    /// <summary>Where back/forward history reads equal — with a leading and a
    /// trailing separator both targeting one folder, <c>GoUp</c> from
    /// <c>F\</c> (back to list) and from <c>F</c> (forward to it) are apart
    /// on a string key, so history grew a duplicate either way until
    /// <c>Key</c> collapsed root separators.</summary>
    private sealed class LocationComparer : IEqualityComparer<BrowseLocation>
    {
        public static readonly LocationComparer Instance = new();
        public bool Equals(BrowseLocation? x, BrowseLocation? y) => x?.Key == y?.Key;
        /// <summary>
        /// Ordinal hashing matches the ordinal == used in Equals. Folder keys are already
        /// upper-cased.
        /// </summary>
        public int GetHashCode(BrowseLocation obj) => obj.Key.GetHashCode(StringComparison.Ordinal);
    }

    /// <summary>Opens a browseable location (a folder path or another
    /// <see cref="BrowseLocation"/>, e.g. an album). Pass <paramref name="selectPaths"/>
    /// to land with items selected once the listing arrives.</summary>
    public void Navigate(string folder, IEnumerable<string>? selectPaths = null)
        => Navigate(new FolderLocation(TypedPath.TrimTrailingSeparator(folder)), selectPaths);

    /// <summary>Opens <paramref name="target"/> or, if it is already current,
    /// refreshes it. <paramref name="afterLoad"/> runs once the destination
    /// listing resolves and after any pending selection has been applied.</summary>
    public void Navigate(BrowseLocation target, IEnumerable<string>? selectPaths = null, Action? afterLoad = null)
    {
        // Opening the current place again refreshes it, carries afterLoad along, and adds no
        // history entry.
        if (Location != null && LocationComparer.Instance.Equals(Location, target))
        {
            pendingAfterLoad = afterLoad;
            Refresh(selectPaths);
            return;
        }
        history.Visit(target);
        SetLocation(target, selectPaths, afterLoad);
    }

    public void GoBack()
    {
        // Back and forward only move through history. selectPrevious lets a step back to the
        // parent select the folder just left.
        if (history.GoBack() is { } loc) SetLocation(loc, null, null, selectPrevious: true);
    }

    public void GoForward()
    {
        if (history.GoForward() is { } loc) SetLocation(loc, null, null, selectPrevious: true);
    }

    public void GoUp()
    {
        // Nothing happens away from a folder or at a drive root, where Parent is null.
        if (CurrentFolder is not { } cur || Breadcrumbs.Parent(cur) is not { } parent) return;
        // 上级目录: land in the parent, the folder we came from selected.
        Navigate(parent, [cur]);
    }

    private void SetLocation(BrowseLocation target, IEnumerable<string>? selectPaths, Action? afterLoad,
                             bool selectPrevious = false)
    {
        // Read before Location changes; it is the folder being left.
        string? cur = CurrentFolder;
        Location = target;
        // Writes the field, not the property: the property's setter would call Rearrange on the
        // old listing just before it is cleared.
        searchText = "";                            // a filter only means something where it was typed
        OnPropertyChanged(nameof(SearchText));      // bypasses the property's "state mutations" for consistency
        pendingSelection = selectPaths == null
            ? null
            : new HashSet<string>(selectPaths, StringComparer.OrdinalIgnoreCase);
        // Example: going back from C:\A\B to C:\A selects B. This applies only when the target is
        // exactly the parent of the folder being left and no paths were requested.
        if (pendingSelection is null && selectPrevious && cur is not null
            && target is FolderLocation tf
            && string.Equals(Path.GetDirectoryName(cur), tf.Path, StringComparison.OrdinalIgnoreCase))
            pendingSelection = new HashSet<string>([cur], StringComparer.OrdinalIgnoreCase);
        pendingFocus = null;
        pendingAfterLoad = afterLoad;
        OnPropertyChanged(nameof(CurrentFolder));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoForward));
        OnPropertyChanged(nameof(CanGoUp));
        OnPropertyChanged(nameof(Breadcrumb));
        // Only folders are remembered as the last folder and recorded as recent.
        if (target is FolderLocation fl)
        {
            ui.Set("browser.lastFolder", fl.Path);
            Shell.AppHost.BrowsingState?.RecordRecent(fl.Path);
        }
        LocationChanged?.Invoke();
        // Started last, after the pending values and notifications are in place.
        StartLoad(target, isNewLocation: true);
    }

    /// <summary>
    /// Parses a path typed or pasted into the address bar and navigates to it.
    /// A directory opens; a file opens its folder with the file selected.
    /// Anything else is reported on the strip rather than leaving the box lying.
    /// </summary>
    public async Task<bool> NavigateTypedAsync(string typed)
    {
        TypedPathResult parsed = TypedPath.Parse(typed);
        string shown = TypedPath.Clean(typed);
        if (!parsed.Succeeded)
        {
            // Empty input fails silently, without a message.
            if (shown.Length > 0) Flash(Loc.Lf("找不到路径：{0}", shown));
            return false;
        }
        string full = parsed.FullPath;
        // A network share that has dropped must not freeze the UI.
        int kind = await Task.Run(() =>
        {
            try
            {
                // 1 means a directory, 2 a file, and 0 means neither or that the check failed.
                if (Directory.Exists(full)) return 1;
                if (File.Exists(full)) return 2;
            }
            catch (Exception ex) { AppLog.Warn("browser", "typed path check failed: " + ex.Message); }
            return 0;
        });
        switch (kind)
        {
            case 1: Navigate(full); return true;
            case 2:
                // A file path with no parent directory fails without a message.
                if (Path.GetDirectoryName(full) is not { } folder) return false;
                Navigate(folder, [full]);
                return true;
            default:
                Flash(Loc.Lf("找不到路径：{0}", shown));
                return false;
        }
    }

    /// <summary>Double-click or Enter on an item.</summary>
    public void Open(BrowserItem item)
    {
        if (item.IsFolder) { Navigate(item.Path); return; }
        Selection.Focus(item);
        if (item.IsViewable)
        {
            Shell.AppHost.Viewer.Open(item);          // full screen over the browser
            return;
        }
        OpenWithSystem(item.Path);   // not an image → system association
    }

    /// <summary>
    /// The paths a Files-mode open names (<c>--open</c>), landed on:
    /// none that exist → a "not found" message; the first existing one a
    /// <b>directory</b> → that directory opens; otherwise the first file's folder
    /// opens with the named files in it selected, and the file itself opens in
    /// the viewer when it is viewable (else it is scrolled into view).
    /// </summary>
    public void OpenExternal(IReadOnlyList<string> paths)
    {
        // Paths that do not exist are dropped. When none remain, only the first given path is
        // reported.
        var live = paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (live.Count == 0)
        {
            if (paths.Count > 0) Flash(Loc.Lf("找不到路径：{0}", paths[0]));
            return;
        }
        string first = live[0];
        // A directory among the live paths opens only when it comes first. Later paths are then
        // ignored.
        if (Directory.Exists(first))
        {
            Navigate(first);
            return;
        }
        // `--open` is "go to these files": the folder opens
        // with the file selected AND the file itself opens in the viewer when
        // it is viewable media.
        string folder = Path.GetDirectoryName(first)!;
        // Only the live paths in the same folder as the first one are selected.
        var inFolder = live.Where(p => string.Equals(Path.GetDirectoryName(p), folder, StringComparison.OrdinalIgnoreCase)).ToList();
        // Closes any open viewer, so the landing folder is visible or the new file can open in the
        // viewer.
        if (Shell.AppHost.Viewer.IsOpen) Shell.AppHost.Viewer.Close();
        // afterLoad also runs when that folder is already current, through the refresh path in
        // Navigate.
        Navigate(new FolderLocation(TypedPath.TrimTrailingSeparator(folder)), afterLoad: () =>
        {
            BrowserItem? focus = FindItem(first);
            if (focus is null) return;          // not listed (filtered away) — nothing to land on
            Selection.Select(inFolder.Select(FindItem).OfType<BrowserItem>(), focus);
            if (focus.IsViewable) Shell.AppHost.Viewer.Open(focus);
            else ScrollIntoViewRequested?.Invoke(focus);
        });
    }

    /// <summary>Hands a non-image straight to the OS — one definition for every
    /// open surface (Enter, the grid, restore, command line —
    /// one primitive, many invokers).</summary>
    public void OpenWithSystem(string path)
    {
        try
        {
            // UseShellExecute is needed to open a document by its file association rather than run
            // it as a program.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warn("browser", "shell open failed: " + ex.Message);
            Flash(Loc.Lf("无法打开：{0}", Path.GetFileName(path)));
        }
    }

    private BrowserViewMode viewMode;
    private double thumbnailSize;
    private BrowseSortKey sortKey;
    private bool sortAscending;
    private string searchText = "";
    private bool isInfoPanelVisible;

    private void LoadViewOptions()
    {
        // Any unrecognized stored value falls back to the grid view.
        viewMode = ui.GetString("browser.viewMode") switch { "list" => BrowserViewMode.List, "details" => BrowserViewMode.Details, _ => BrowserViewMode.Grid };
        // Example: a stored 300 loads as 240, and a missing value loads as 120.
        thumbnailSize = Math.Clamp(ui.GetDouble("browser.thumbnailSize") ?? DefaultThumbnailSize, MinThumbnailSize, MaxThumbnailSize);
        // An unrecognized key falls back to the enum default.
        sortKey = BrowseSortKeys.Parse(ui.GetString("browser.sortKey")) ?? default;
        sortAscending = ui.GetBool("browser.sortAscending") ?? true;
        isInfoPanelVisible = ui.GetBool("browser.infoPanelVisible") ?? true;
    }

    public BrowserViewMode ViewMode
    {
        get => viewMode;
        set
        {
            if (viewMode == value) return;
            viewMode = value;
            // Must use the same strings LoadViewOptions parses.
            ui.Set("browser.viewMode", value == BrowserViewMode.List ? "list" : value == BrowserViewMode.Details ? "details" : "grid");
            OnPropertyChanged();
        }
    }

    public const double MinThumbnailSize = 90, MaxThumbnailSize = 240, DefaultThumbnailSize = 120;

    public double ThumbnailSize
    {
        get => thumbnailSize;
        set
        {
            // Example: 150.4 rounds to 150. If that equals the current size, nothing is stored and
            // no change is raised.
            value = Math.Round(Math.Clamp(value, MinThumbnailSize, MaxThumbnailSize));
            if (Math.Abs(thumbnailSize - value) < 0.5) return;
            thumbnailSize = value;
            ui.Set("browser.thumbnailSize", value);
            OnPropertyChanged();
        }
    }

    public BrowseSortKey SortKey
    {
        get => sortKey;
        set
        {
            if (sortKey == value) return;
            sortKey = value;
            ui.Set("browser.sortKey", BrowseSortKeys.Key(value));
            OnPropertyChanged();
            Rearrange();
        }
    }

    public bool SortAscending
    {
        get => sortAscending;
        set
        {
            if (sortAscending == value) return;
            sortAscending = value;
            ui.Set("browser.sortAscending", value);
            OnPropertyChanged();
            Rearrange();
        }
    }

    /// <summary>Clicking a column header sorts by it.</summary>
    public void SortByColumn(BrowseSortKey key)
    {
        // Clicking the current column flips the direction. A new column always starts ascending.
        // Writing the fields directly gives one Rearrange instead of two.
        if (sortKey == key) { SortAscending = !sortAscending; return; }
        sortKey = key; sortAscending = true;
        ui.Set("browser.sortKey", BrowseSortKeys.Key(key));
        ui.Set("browser.sortAscending", true);
        OnPropertyChanged(nameof(SortKey));
        OnPropertyChanged(nameof(SortAscending));
        Rearrange();
    }

    /// <summary>The search box text — a live filter over names.</summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            // Null is treated as empty.
            value ??= "";
            if (searchText == value) return;
            searchText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsFiltering));
            Rearrange();
        }
    }

    /// <summary>
    /// Whitespace-only text does not count as filtering.
    /// </summary>
    public bool IsFiltering => searchText.Trim().Length > 0;

    public bool IsInfoPanelVisible
    {
        get => isInfoPanelVisible;
        set { if (isInfoPanelVisible != value) { isInfoPanelVisible = value; ui.Set("browser.infoPanelVisible", value); OnPropertyChanged(); } }
    }

    public static IReadOnlyList<string> DetailColumns { get; } = ["name", "modified", "type", "size"];
    private static readonly Dictionary<string, double> DefaultColumnWidths = new()
    {
        ["name"] = 320, ["modified"] = 150, ["type"] = 110, ["size"] = 100,
    };
    public double GetColumnWidth(string column)
        => Math.Clamp(ui.GetDouble("browser.column." + column) ?? DefaultColumnWidths.GetValueOrDefault(column, DefaultThumbnailSize), 40, 2000);
    public void SetColumnWidth(string column, double width)
    {
        // NaN, infinite and sub-20 widths are ignored. A stored width of 20–39 still reads back as
        // 40.
        if (!double.IsFinite(width) || width < 20) return;
        ui.Set("browser.column." + column, Math.Round(width, 1));
    }

    /// <summary>The folder the browser opens at — the persisted last one; callers fall back to
    /// the Pictures folder when it's gone.</summary>
    public string? LastFolder => ui.GetString("browser.lastFolder");

    /// <summary>The remembered width of a pane ("sidebar"/"info": 必须能左右拖拽调整大小),
    /// clamped to a usable range.</summary>
    public double GetPaneWidth(string pane, double fallback)
        => Math.Clamp(ui.GetDouble("browser.pane." + pane) ?? fallback, 120, 800);

    public void SetPaneWidth(string pane, double width)
    {
        if (double.IsFinite(width) && width > 0)
            ui.Set("browser.pane." + pane, Math.Round(width));
    }
    // ——— Live updates ————————————————————————————

    private FileSystemWatcher? watcher;
    private string? watchedFolder;
    private DispatcherTimer? refreshDebounce;

    private void StartWatching()
    {
        string? folder = CurrentFolder;
        // Keeps the running watcher if it already watches this folder.
        if (string.Equals(folder, watchedFolder, StringComparison.OrdinalIgnoreCase) && watcher != null) return;
        StopWatching();
        if (folder == null || LoadError != null) return;
        // Set before the background creation starts. The adoption step below checks it, so leaving
        // the folder in the meantime discards the new watcher.
        watchedFolder = folder;
         // Created on a background thread: a SYNCHRONOUS watcher
        // installs its ReadDirectoryChangesW overlapped I/O on the CREATING
        // thread and completes on that thread's APC queue — as a UI-thread
        // member it serviced the message pump (a re-created watcher then
        // reconnects a BROKEN network path).
        Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        Task.Run(() =>
        {
            try
            {
                var w = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                   | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024,
                };
                // Every change is marshalled back to the UI thread as a debounced refresh.
                FileSystemEventHandler handler = (_, _) => dispatcher.BeginInvoke(() => ScheduleAutoRefresh(folder));
                w.Created += handler;
                w.Deleted += handler;
                w.Changed += handler;
                w.Renamed += (_, _) => dispatcher.BeginInvoke(() => ScheduleAutoRefresh(folder));
                w.Error += (_, e) => dispatcher.BeginInvoke(() =>
                {
                    AppLog.Warn("watcher", "error: " + e.GetException().Message);
                    ScheduleAutoRefresh(folder);  // overflow etc. — a sweep catches us up
                });
                w.EnableRaisingEvents = true;
                // Adopted only if the folder is still the one wanted and no watcher is installed.
                // Otherwise it is disposed, which covers navigating away while it was being
                // created.
                dispatcher.BeginInvoke(() =>
                {
                    if (string.Equals(watchedFolder, folder, StringComparison.OrdinalIgnoreCase) && watcher is null)
                        watcher = w;
                    else w.Dispose();
                });
            }
            catch (Exception ex)
            {
                AppLog.Warn("watcher", "cannot watch folder: " + ex.Message);
            }
        });
    }

    private void StopWatching()
    {
        // Clearing this also makes an in-flight creation dispose its watcher.
        watchedFolder = null;
        refreshDebounce?.Stop();
        if (watcher == null) return;
        try { watcher.EnableRaisingEvents = false; watcher.Dispose(); }
        catch (Exception ex) { AppLog.Warn("watcher", "dispose: " + ex.Message); }
        watcher = null;
    }

    private void ScheduleAutoRefresh(string folder)
    {
        // Ignores events for a folder that is no longer current.
        if (!string.Equals(folder, CurrentFolder, StringComparison.OrdinalIgnoreCase)) return;
        if (refreshDebounce == null)
        {
            // 600 ms after the last event.
            refreshDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            refreshDebounce.Tick += (_, _) =>
            {
                refreshDebounce.Stop();
                // A refresh is only started when no load is running.
                if (!IsLoading) Refresh();
            };
        }
        refreshDebounce.Stop();   // bursts (copying many files) settle into one refresh
        refreshDebounce.Start();
    }

}
