using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cyvobex.App.Shell;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Views;

/// <summary>
/// The info column beside the content: the sections features register through
/// <see cref="ExtensionRegistry.AddInfoSection"/>, built for the selected item and the
/// selection, and rebuilt when the sections, the selection or the language change.
/// </summary>
public sealed class InfoPanel : UserControl
{
    private readonly StackPanel sections = new() { Margin = new Thickness(12, 10, 12, 10) };
    private bool queued;

    public InfoPanel()
    {
        Content = new ScrollViewer
        {
            Content = sections,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        SetResourceReference(BackgroundProperty, "Cyvobex.ContentBackground");
        AppHost.Browser.SelectionChanged += Queue;
        AppHost.Extensions.InfoSectionsChanged += Queue;
        Loc.Changed += Queue;
        IsVisibleChanged += (_, _) => Queue();
    }

    /// <summary>One rebuild per burst (a rubber band changes the selection on every move).</summary>
    private void Queue()
    {
        if (queued) return;
        queued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, Rebuild);
    }

    private void Rebuild()
    {
        queued = false;
        sections.Children.Clear();
        if (!IsVisible) return;
        var selection = AppHost.Browser.SelectedItems;
        var context = new InfoSectionContext(selection.Count == 1 ? selection[0] : null, selection);
        foreach (var factory in AppHost.Extensions.InfoSectionFactories)
            sections.Children.Add(factory(context));
    }
}
