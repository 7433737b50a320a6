/*
 * Adds a compare command to the image menu and to the items right-click menu. Both open a new
 * CompareWindow on two image paths, with the first path on the left. The menu command reads the
 * selection through Pair, which returns null unless the viewer is closed and exactly two images
 * are selected; the context entry matches the right-clicked items directly instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Views.Compare;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>Compare two selected images in a side-by-side window.</summary>
/// <remarks>
/// Left is <b>A</b> — the first of the two selected. One selected image is not a comparison, so
/// the command needs exactly two images.
/// </remarks>
public sealed class CompareFeature : IAppFeature
{
    private static IReadOnlyList<string>? Pair()
    {
        if (AppHost.Viewer.IsOpen)
        {
            return null;
        }

        IReadOnlyList<BrowserItem> selected = AppHost.Browser.SelectedItems;
        if (selected.Count != 2 || !selected.All(static item => item.IsImage))
        {
            return null;
        }

        return [selected[0].Path, selected[1].Path];
    }

    private static void Open(IReadOnlyList<string> pair)
    {
        AppLog.Write("compare", $"open: {pair[0]} | {pair[1]}");
        // Show, not ShowSingleton, so each run opens another window.
        AppHost.Windows.Show(new CompareWindow(pair[0], pair[1]));
    }

    public void Register()
    {
        UiCommand command = new()
        {
            Id = "compare.open",
            Label = static () => Loc.L("对比所选两张图片(_C)"),
            Execute = () =>
            {
                // Pair is checked again here so the selection at click time is used.
                if (Pair() is { } pair)
                {
                    Open(pair);
                }
            },
            CanExecute = static () => Pair() is not null,
        };
        AppHost.Commands.AddMenu("image", 600, 20, command);
        AppHost.Commands.AddContext(ContextTarget.Items, 650, 40, ctx =>
        {
            // This list pattern matches only exactly two items that are both images; any other
            // right-click hides the entry, and it does not check the viewer.
            if (ctx.Items is not [{ IsImage: true } first, { IsImage: true } second])
            {
                return null;
            }

            return new UiCommand
            {
                Id = "compare.open.context",
                Label = static () => Loc.L("对比所选两张图片"),
                Execute = () => Open([first.Path, second.Path]),
            };
        });
    }
}
