/*
 * Shows the app's settings window, keeping at most one open through a static field that the
 * constructor clears when the window closes. After the view model is set, feature sections from
 * the host's extension registry are appended as a header and content pair each. Every pair
 * subscribes to the localization change event and unsubscribes when the window closes. Buttons
 * export a diagnostic report, open a feedback mail or open the bundled licenses folder.
 */
using System;
using System.IO;
using System.Windows;
using Cyvobex.App.ViewModels;

namespace Cyvobex.App.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The single live window; ShowSingleton reuses it while set.
        /// </summary>
        private static SettingsWindow? open;

        public SettingsWindow()
        {
            InitializeComponent();
            DataContext = new SettingsViewModel();
            // Resetting here lets the next ShowSingleton call build a new window instead of
            // activating a closed one.
            Closed += (_, _) => open = null;
            AddFeatureSections();
        }

        // sections contributed through AppHost.Extensions.SettingsSections
        private void AddFeatureSections()
        {
            // Before the host is initialized, the extension registry is not read and no sections
            // are added.
            if (!Shell.AppHost.IsInitialized)
            {
                return;
            }
            foreach ((System.Func<string> title, System.Func<FrameworkElement> create) in Shell.AppHost.Extensions.SettingsSections)
            {
                // A section whose title or create call throws is logged and skipped; the remaining
                // sections are still added.
                try
                {
                    var header = new System.Windows.Controls.TextBlock
                    {
                        Style = (Style)Resources["SectionTitle"],
                        Text = title(),
                    };
                    FrameworkElement content = create();
                    // relabel the header and rebuild the content whenever the language changes
                    Action relabel = () => Dispatcher.BeginInvoke(() =>
                    {
                        header.Text = title();
                        try
                        {
                            FrameworkElement rebuilt = create();
                            // The closure reads the current content, which is reassigned after
                            // each rebuild, so the next rebuild finds it. For example, content at
                            // index 3 is swapped for the rebuilt element at index 3. If it is gone
                            // from the panel, nothing is replaced.
                            int at = FeatureSections.Children.IndexOf(content);
                            if (at < 0)
                            {
                                return;
                            }
                            FeatureSections.Children.RemoveAt(at);
                            FeatureSections.Children.Insert(at, rebuilt);
                            content = rebuilt;
                        }
                        catch (Exception ex)
                        {
                            Services.AppLog.Error("settings", "rebuild settings section failed: " + ex);
                        }
                    });
                    Cyvobex.Core.Localization.Loc.Changed += relabel;
                    // Without this, the handler would keep the closed window reachable through the
                    // type-level event and keep rebuilding it.
                    Closed += (_, _) => Cyvobex.Core.Localization.Loc.Changed -= relabel;
                    FeatureSections.Children.Add(header);
                    FeatureSections.Children.Add(content);
                }
                catch (Exception ex)
                {
                    Services.AppLog.Error("settings", "settings section failed: " + ex);
                }
            }
        }

        public static void ShowSingleton(Window? owner)
        {
            if (open != null)
            {
                if (open.WindowState == WindowState.Minimized)
                {
                    open.WindowState = WindowState.Normal;
                }
                open.Activate();
                return;
            }
            open = new SettingsWindow();
            // A window that is not loaded is not used as owner; the settings window is centered on
            // the screen instead.
            if (owner != null && owner.IsLoaded)
            {
                open.Owner = owner;
            }
            else
            {
                open.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            open.Show();
        }

        private void ExportDiagnostics_Click(object sender, RoutedEventArgs e) => ExportDiagnostics(this);

        // also Help ▸ 导出诊断信息…
        public static async void ExportDiagnostics(Window? owner)
        {
            try
            {
                // A null path produces no message.
                string? path = await Services.DiagnosticReportService.ExportAsync(owner, MainWindow.DescribeState());
                if (path != null)
                {
                    Services.Dialogs.Info(Cyvobex.Core.Localization.Loc.Lf("诊断信息已保存到：\n{0}", path), owner: owner);
                }
            }
            catch (Exception ex)
            {
                // Since this async void method is awaited by nothing, every failure is handled
                // here with a log entry and a warning.
                Services.AppLog.Error("diagnostics", "export failed: " + ex);
                Services.Dialogs.Warn(Cyvobex.Core.Localization.Loc.L("导出诊断信息失败：") + ex.Message, owner: owner);
            }
        }

        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            Services.DiagnosticReportService.OpenFeedbackMail();
        }

        private void Licenses_Click(object sender, RoutedEventArgs e)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "licenses");
            try
            {
                // Shell execution opens the folder under the app's base directory with the
                // system's default handler. A failure is only logged.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Services.AppLog.Warn("app", "open licenses folder failed: " + ex.Message);
            }
        }
    }
}
