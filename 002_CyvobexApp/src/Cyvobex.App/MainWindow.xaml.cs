/*
 * Code-behind for the main window, which connects the shared AppHost services to the window's
 * controls. The constructor sets up the host, loads features, builds menus and command buttons,
 * and subscribes to browser, viewer, license and language events that refresh the title, status
 * bar, search placeholder and info column. AfterShown then decides what to open first. A preview
 * key and mouse handler sends input to the viewer or to the command registry. Closing saves window
 * placement and shuts the host down, or delays the close until background work is idle.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Cyvobex.App.Browser;
using Cyvobex.App.Controls;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Sidebar;
using Cyvobex.App.Viewer;
using Cyvobex.Core.Integration;
using Cyvobex.Core.Licensing;
using Cyvobex.Core.Localization;

namespace Cyvobex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Supplies update checks and the version and edition text shown at the right of the status
    /// bar.
    /// </summary>
    private readonly MainViewModel vm;
    /// <summary>
    /// Set once a close has been deferred for busy background work; while it is non-null, later
    /// close attempts do not start a second wait.
    /// </summary>
    private Cyvobex.App.Shell.ExitWaitWindow? exitWait;

    public MainWindow()
    {
        // The host is set up before the view model and the XAML load, and DataContext becomes
        // AppHost.Browser, so markup bindings resolve against browser state.
        AppHost.Initialize(this);
        vm = new MainViewModel();
        InitializeComponent();
        DataContext = AppHost.Browser;

        // Features load before the menu and command bar are built from AppHost.Commands;
        // BarsChanged rebuilds the bar if its commands change later.
        AppHost.LoadFeatures();
        AppHost.Commands.PopulateMainMenu(MainMenu);
        BuildNavButtons();
        BuildCommandBar();
        AppHost.Commands.BarsChanged += BuildCommandBar;
        StatusExtras.ItemsSource = AppHost.Extensions.StatusItems;

        var b = AppHost.Browser;
        b.PropertyChanged += OnBrowserChanged;
        b.LocationChanged += UpdateTitle;
        AppHost.Viewer.Opened += OnViewerOpened;
        AppHost.Viewer.Closed += OnViewerClosed;
        AppHost.Viewer.ModeChanged += UpdateInfoPanel;

        Address.EditFinished += () => ContentPane.FocusActiveView();

        // These handlers queue their UI updates through the window's dispatcher instead of
        // touching controls inside the event call.
        Cyvobex.App.Services.LicenseService.Manager.Changed += () => Dispatcher.BeginInvoke(UpdateStatusRight);
        Loc.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            UpdateStatus();
            UpdateStatusRight();
            UpdateSearchPlaceholder();
            UpdateTitle();
        });

        PreviewKeyDown += RouteKey;
        PreviewMouseDown += OnMouseNavButtons;
        Closing += OnClosing;

        /* 持久记忆：窗口、分栏宽度。 */
        RestorePlacement();
        // Pane widths are read from browser state under the keys "sidebar" and "info";
        // UpdateInfoPanel below may still collapse the info column to 0.
        SidebarColumn.Width = new GridLength(b.GetPaneWidth("sidebar", 230));
        InfoColumn.Width = new GridLength(b.GetPaneWidth("info", 280));
        UpdateInfoPanel();
        UpdateStatus();
        UpdateStatusRight();
        UpdateSearchPlaceholder();
        UpdateTitle();

        /* 恢复的主题是 Modern 时，先套上外壳，再让窗口显示（Showing 那一刻）。 */
        if (Cyvobex.App.Services.ThemeService.ActiveKind != ThemeKind.Classic)
        {
            // Applied inside the constructor, so the window is never shown in the Classic look
            // first.
            Shell.ModernShell.Apply(this, Cyvobex.App.Services.ThemeService.ActiveKind);
        }
    }

    /* ---------------- 打开 / 唤醒 ---------------- */

    public void AfterShown(IReadOnlyList<string> launchPaths)
    {
        // Launch paths win; otherwise a theme-relaunch restore is tried, and only if it returns
        // false is the initial folder opened. The three calls after focusing are started without
        // being awaited.
        if (launchPaths.Count > 0) AppHost.Browser.OpenExternal(launchPaths);
        else if (!RestoreAfterThemeRelaunch()) OpenInitialFolder();
        ContentPane.FocusActiveView();
        vm.Update.ReportPendingResult();
        vm.Update.AutoCheckOnLaunchAsync();
        Cyvobex.App.Services.LicenseService.ScheduleBackgroundCheckAsync();
    }

    /// <summary>
    /// 切换主题会关闭并重开窗口（皮肤字典不能热更）。返回这次会话原本的模型继续。
    /// </summary>
    private bool RestoreAfterThemeRelaunch()
    {
        // Both relaunch keys are read, then cleared before use, so a restore happens at most once
        // even when it later returns false.
        var state = AppHost.UiState;
        var viewer = state.GetString(ThemeService.RelaunchViewerKey);
        var selection = state.GetString(ThemeService.RelaunchSelectionKey);
        if (viewer is null && selection is null)
        {
            return false;
        }
        state.Set(ThemeService.RelaunchViewerKey, (string?)null);
        state.Set(ThemeService.RelaunchSelectionKey, (string?)null);

        /* 查看器优先重新点开那张——它一直就开着，只是控件重来了。 */
        if (!string.IsNullOrEmpty(viewer) && File.Exists(viewer))
        {
            AppHost.Browser.OpenExternal([viewer]);
            return true;
        }
        var folder = AppHost.Browser.LastFolder;
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return false;
        }
        // Selection is stored as newline-separated paths with empty entries dropped:
        // "a.jpg\nb.jpg" gives two paths, while "" or "\n" gives none, which navigates with a null
        // selection.
        var paths = (selection ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        AppHost.Browser.Navigate(folder, paths.Length == 0 ? null : paths);
        return true;
    }

    /// <summary>
    /// async void: its errors are not seen by the caller. A failed check is logged and falls back
    /// to the Pictures folder.
    /// </summary>
    private async void OpenInitialFolder()
    {
        var last = AppHost.Browser.LastFolder;
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        /* 探测路径可能是断开的网络盘：不能阻塞界面，也不能把启动拖死。 */
        var start = await Task.Run(() =>
        {
            try { if (!string.IsNullOrEmpty(last) && Directory.Exists(last)) return last; }
            catch (Exception ex) { AppLog.Warn("browser", "last folder check failed: " + ex.Message); }
            return pictures;
        });
        // Navigates only if nothing has set a location during the await, so a folder opened in the
        // meantime is not replaced. An empty Pictures path skips navigation.
        if (AppHost.Browser.Location is null && !string.IsNullOrEmpty(start))
        {
            AppHost.Browser.Navigate(start, null);
        }
    }

    /// <summary>另一个实例转交过来的本次启动；把窗口带到前台。</summary>
    public void OpenExternal(ExternalRequest request)
    {
        BringToFront();
        // Batch requests go to the batch feature. Otherwise any paths are opened, and a request
        // with neither only raises the window.
        if (request.IsBatch)
        {
            Features.BatchFeature.EnqueueExternal(request);
        }
        else if (request.Paths.Count > 0)
        {
            AppHost.Browser.OpenExternal(request.Paths);
        }
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // Setting and then clearing Topmost lifts the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /* ---------------- 命令按钮 ---------------- */

    private void BuildNavButtons()
    {
        // The four navigation commands get buttons and have their keys added; the ! assumes
        // CreateButton returns a button for them.
        NavButtons.Children.Clear();
        foreach (var c in new[] { CoreCommands.Back, CoreCommands.Forward, CoreCommands.Up, CoreCommands.Refresh })
        {
            NavButtons.Children.Add(CommandRegistry.CreateButton(c, null, false)!);
            AppHost.Commands.AddKeys(c);
        }
    }

    private void BuildCommandBar()
    {
        // Both panels are cleared first because this runs again on every BarsChanged, and
        // rebuilding would otherwise duplicate buttons.
        CommandBarLeft.Children.Clear();
        CommandBarRight.Children.Clear();
        foreach (var cmd in AppHost.Commands.CommandBarCommands)
        {
            // The third argument is true for commands that have children or no icon.
            var button = CommandRegistry.CreateButton(cmd, null, cmd.Children is not null || cmd.Icon is null);
            if (cmd.Children is not null && button is not null)
            {
                AttachDropDown(button, cmd);
            }
            (AppHost.Commands.IsRightSide(cmd) ? CommandBarRight : CommandBarLeft).Children.Add(button);
        }
    }

    private static void AttachDropDown(ButtonBase button, UiCommand cmd)
    {
        /* 带子菜单的按钮不绑命令，点开出一个菜单。 */
        button.Command = null;
        // The menu is rebuilt from cmd.Children() on every click, so it reflects the current
        // state. Hidden children are skipped and null entries become separators.
        button.Click += (_, _) =>
        {
            var menu = new ContextMenu
            {
                PlacementTarget = button,
                Placement = PlacementMode.Bottom,
            };
            foreach (var child in cmd.Children!())
            {
                if (child is { IsShown: false }) continue;
                menu.Items.Add(child is null ? new Separator() : CommandRegistry.CreateMenuItem(child));
            }
            menu.IsOpen = true;
        };
    }

    /* ---------------- 各种状态 ---------------- */

    private void UpdateSearchPlaceholder()
    {
        var name = AppHost.Browser.Location?.DisplayName;
        SearchPlaceholder.Text = name is null ? Loc.L("搜索") : Loc.Lf("在 {0} 中搜索", name);
        // The placeholder is visible only while the box is empty; the search box has its own
        // separate text.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateSearchPlaceholder();

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Typing alone does not filter. Escape clears both the box and the browser's SearchText,
        // and Enter or Down applies the text. Both keys return focus to the view and mark the key
        // handled.
        if (e.Key == Key.Escape)
        {
            SearchBox.Text = "";
            AppHost.Browser.SearchText = "";
            ContentPane.FocusActiveView();
            e.Handled = true;
        }
        else if (e.Key is Key.Enter or Key.Down)
        {
            AppHost.Browser.SearchText = SearchBox.Text;
            ContentPane.FocusActiveView();
            e.Handled = true;
        }
    }

    /// <summary>跳到搜索框；在查看器里则先回到浏览器。</summary>
    public void FocusSearch()
    {
        if (AppHost.Viewer.IsOpen)
        {
            AppHost.Viewer.Close();
        }
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    public void BeginAddressEdit() => Address.BeginEdit();

    public void FocusContent() => ContentPane.FocusActiveView();

    public BrowserItemsView? ActiveItemsView => ContentPane.ActiveView;

    private void OnBrowserChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(BrowserState.StatusText):
            case nameof(BrowserState.FlashMessage):
            // An empty property name is the INotifyPropertyChanged signal that every property
            // changed; here it refreshes only the status line.
            case "":
                UpdateStatus();
                break;
            case nameof(BrowserState.IsInfoPanelVisible):
                UpdateInfoPanel();
                break;
            case nameof(BrowserState.SearchText):
                UpdateSearchPlaceholder();
                break;
            case nameof(BrowserState.Location):
                UpdateTitle();
                break;
        }
    }

    private void UpdateStatus()
    {
        var b = AppHost.Browser;
        // A flash message takes precedence over the normal status text and switches the brush to
        // the warning resource. SetResourceReference keeps the brush following theme dictionaries.
        StatusText.Text = b.FlashMessage ?? b.StatusText;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty,
            b.FlashMessage is null ? "Cyvobex.StatusBarText" : "Cyvobex.Warning");
    }

    private void UpdateStatusRight()
    {
        VersionText.Text = vm.VersionText;
        EditionText.Text = vm.EditionText;
    }

    private void UpdateTitle()
    {
        var name = AppHost.Browser.Location?.DisplayName;
        Title = name is null ? "Cyvobex" : $"{name} - Cyvobex";
        UpdateSearchPlaceholder();
    }

    private void UpdateInfoPanel()
    {
        /* 查看器里由查看器模式自己的 Info 面板（特性）负责；这时收起浏览器这一列。 */
        var show = AppHost.Browser.IsInfoPanelVisible && AppHost.Viewer.ActiveMode is null;
        Info.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        InfoSplitter.Visibility = Info.Visibility;
        InfoColumn.Width = show ? new GridLength(AppHost.Browser.GetPaneWidth("info", 280)) : new GridLength(0);
        InfoColumn.MinWidth = show ? 200 : 0;
    }

    private void Splitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // The sidebar width is always saved. The info width is saved only when visible, because a
        // hidden column measures 0 and would overwrite the stored width.
        AppHost.Browser.SetPaneWidth("sidebar", SidebarColumn.ActualWidth);
        if (Info.Visibility == Visibility.Visible)
        {
            AppHost.Browser.SetPaneWidth("info", InfoColumn.ActualWidth);
        }
    }

    private void OnViewerOpened()
    {
        ViewerHost.Visibility = Visibility.Visible;
        ViewerHost.Focus();
        Keyboard.Focus(ViewerHost);
    }

    private void OnViewerClosed(BrowserItem? last)
    {
        ViewerHost.Visibility = Visibility.Collapsed;
        var view = ContentPane.ActiveView;
        if (last is not null)
        {
            // The last viewed item is looked up again by path in the current items, then focused,
            // and scrolled into view only if its index is not already visible. If it is gone, only
            // the view gets focus.
            var live = AppHost.Browser.FindItem(last.Path);
            if (live is not null)
            {
                AppHost.Browser.Selection.Focus(live);
                var index = AppHost.Browser.Items.IndexOf(live);
                var panel = view.Panel;
                if (panel is not null && !panel.IsIndexVisible(index))
                {
                    view.ScrollItemIntoView(live);
                }
            }
        }
        ContentPane.FocusActiveView();
    }

    /* ---------------- 键鼠 ---------------- */

    private void RouteKey(object sender, KeyEventArgs e)
    {
        // Runs on PreviewKeyDown, so it sees keys before the focused control. The order is:
        // already handled, then menus, then the viewer unless a text input has focus, then the
        // command registry, which is told whether the viewer is open and whether text input has
        // focus.
        if (e.Handled)
        {
            return;
        }
        /* 菜单打开时焦点在菜单里，按键交给菜单自己处理。 */
        if (Keyboard.FocusedElement is DependencyObject fd && IsInMenu(fd))
        {
            return;
        }
        var textBox = Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or PasswordBox
            || Keyboard.FocusedElement is ComboBox { IsEditable: true };

        var viewerOpen = AppHost.Viewer.IsOpen;
        if (viewerOpen && !textBox && ViewerHost.HandleKey(e))
        {
            e.Handled = true;
            return;
        }
        if (AppHost.Commands.TryHandleKey(KeyChord.From(e), viewerOpen, textBox))
        {
            e.Handled = true;
        }
    }

    private static bool IsInMenu(DependencyObject d)
    {
        // Walks up the visual parent for Visual elements and the logical parent otherwise,
        // stopping at the root.
        for (var o = d; o is not null; o = o is Visual
            ? System.Windows.Media.VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
        {
            if (o is System.Windows.Controls.Primitives.MenuBase or MenuItem)
            {
                return true;
            }
        }
        return false;
    }

    private void OnMouseNavButtons(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton is not (MouseButton.XButton1 or MouseButton.XButton2))
        {
            return;
        }
        // XButton1 means back and XButton2 means forward. In the viewer they step by -1 or +1;
        // otherwise they drive browser history.
        var back = e.ChangedButton == MouseButton.XButton1;
        if (AppHost.Viewer.IsOpen)
        {
            AppHost.Viewer.Step(back ? -1 : 1);
        }
        else if (back)
        {
            AppHost.Browser.GoBack();
        }
        else
        {
            AppHost.Browser.GoForward();
        }
        e.Handled = true;
    }

    /* ---------------- 持久记忆 ---------------- */

    private void RestorePlacement()
    {
        var state = AppHost.UiState;
        // Saved placement is used only when all four values exist, the rectangle touches the
        // virtual screen spanning all monitors, and the size meets the window minimums. Otherwise
        // the default startup location stands. The maximized flag is applied separately.
        if (state.GetDouble("window.width") is { } w && state.GetDouble("window.height") is { } h
            && state.GetDouble("window.left") is { } left && state.GetDouble("window.top") is { } top)
        {
            var rect = new Rect(left, top, w, h);
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (rect.IntersectsWith(screen) && w >= MinWidth && h >= MinHeight)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
                Width = w;
                Height = h;
            }
        }
        if (state.GetBool("window.maximized") == true)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // A close while work is busy is cancelled, and one CloseWhenIdleAsync is started. Its
        // final Close() comes back through here and proceeds once work is idle.
        if (BackgroundWork.IsBusy)
        {
            e.Cancel = true;
            if (exitWait is null)
            {
                _ = CloseWhenIdleAsync();
            }
            return;
        }
        ViewerFullscreen.Exit();
        var state = AppHost.UiState;
        // When the window is maximized or minimized, RestoreBounds gives the normal-state
        // rectangle, so the next launch restores that size. An empty rectangle is not saved.
        var rect = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        if (!rect.IsEmpty)
        {
            state.Set("window.left", rect.Left);
            state.Set("window.top", rect.Top);
            state.Set("window.width", rect.Width);
            state.Set("window.height", rect.Height);
        }
        state.Set("window.maximized", WindowState == WindowState.Maximized);
        AppHost.Shutdown();
    }

    private async Task CloseWhenIdleAsync()
    {
        AppLog.Write("shell", "close requested while busy, waiting: " + BackgroundWork.Describe());
        // The window is disabled so nothing can be changed while waiting. All work is cancelled,
        // and after it goes idle the wait window is finished and Close() runs again.
        exitWait = new Cyvobex.App.Shell.ExitWaitWindow { Owner = this };
        IsEnabled = false;
        exitWait.Show();
        BackgroundWork.CancelAll();
        await BackgroundWork.WhenIdleAsync();
        AppLog.Write("shell", "background work finished, closing");
        exitWait.Finish();
        Close();
    }

    /// <summary>
    /// 当下状态摘要。只摘可安全读取的状态，不把缩略图等海量缓存拖进来。
    /// </summary>
    public static string DescribeState()
    {
        // Browser and viewer lines are added only after AppHost is initialized. Times use the
        // round-trip "O" format, missing values print as "-", and the active window is marked with
        // "*".
        var sb = new System.Text.StringBuilder();
        var license = Cyvobex.App.Services.LicenseService.Manager;
        sb.AppendLine($"[license] pro={license.IsPro} hasCode={license.License is not null} revoked={license.IsRevoked} "
            + $"trial={license.TrialPhase} trialEnds={license.TrialEndsAt?.ToString("O") ?? "-"} "
            + $"serial={license.License?.SerialText ?? "-"} lastCheck={license.LastCheck?.ToString("O") ?? "-"}");
        sb.AppendLine($"[language] selected={AppLanguages.Key(Cyvobex.App.Services.LanguageService.Selected)} resolved={Loc.Code}");
        sb.AppendLine($"[update] installedCopy={Cyvobex.App.Services.UpdateService.IsInstalledCopy} "
            + $"configurationProblem={(Cyvobex.App.Services.UpdateService.ConfigurationProblem is null ? "none" : "yes")}");
        if (AppHost.IsInitialized)
        {
            var b = AppHost.Browser;
            sb.AppendLine($"[browser] items={b.Items.Count} selected={b.Selection.Count} view={b.ViewMode} "
                + $"sort={b.SortKey}/{(b.SortAscending ? "asc" : "desc")} thumb={b.ThumbnailSize} "
                + $"loading={b.IsLoading} error={(b.LoadError is null ? "none" : "yes")} "
                + $"lastThumbsMs={AppHost.Thumbnails.LastMeasureMs?.ToString() ?? "-"}");
            sb.AppendLine($"[viewer] open={AppHost.Viewer.IsOpen} mode={AppHost.Viewer.ActiveMode?.Id ?? "-"}");
        }
        sb.AppendLine("[windows] " + string.Join(", ", Application.Current.Windows.OfType<Window>()
            .Select(w => w.GetType().Name + (w.IsActive ? "*" : ""))));
        return sb.ToString();
    }
}
