using System.Windows;
using Cyvobex.App.Features;
using Cyvobex.App.Shell;
using Cyvobex.Core.Batch;

namespace Cyvobex.App.Views.Batch;

/// <summary>
/// Bookkeeping after edited pictures were written (watermark, batch): the export records, the
/// move events of originals written under a new name, the undo entry of an overwrite and the
/// browser / viewer refresh.
/// </summary>
internal static class EditOutputs
{
    /// <summary>Records each (source, output) pair as an export of <paramref name="operation"/> (best effort).</summary>
    public static void LogExports(IReadOnlyList<(string Source, string Output)> pairs, string operation, string mode, string parameters)
    {
        // One record per pair in the given order; a failing record is the saver's matter.
        foreach (var (source, output) in pairs)
            EditingSaver.WriteExportRecord(source, output, operation, mode, parameters);
    }

    /// <summary>Tells albums and other listeners that an overwritten original now lives under another name.</summary>
    public static void RaiseMoves(IReadOnlyList<(string Source, string Output)> pairs) =>
        AppHost.FileEvents.RaiseMoved(pairs
            .Where(p => !string.Equals(p.Source, p.Output, StringComparison.OrdinalIgnoreCase))
            .Select(p => new FileMove(p.Source, p.Output)).ToList());

    /// <summary>Puts the swap back of overwritten originals on the undo stack.</summary>
    public static void PushReplaceUndo(IReadOnlyList<FileSwap> swaps, Func<string> name) =>
        AppHost.Undo.Push(new FileSwapUndoAction(swaps, name, AppHost.FileOps.Environment, swapped: Swapped));

    /// <summary>Shows the written files: the browser re-lists (selecting them when the viewer is closed), the viewer re-decodes.</summary>
    public static void Refresh(IReadOnlyList<string> paths)
    {
        // With the viewer open the browser re-lists without changing the selection. With it
        // closed, the written files become the selection.
        AppHost.Browser.Refresh(AppHost.Viewer.IsOpen ? null : paths);
        // Called whether or not the viewer is open, with every written path.
        AppHost.Viewer.Reload(paths);
    }

    /// <summary>After an undo / redo swapped files in place: the viewer re-decodes the picture it shows.</summary>
    internal static void Swapped(IReadOnlyList<(string Content, string Restored)> pairs, bool undone) =>
        Application.Current?.Dispatcher.BeginInvoke(() => AppHost.Viewer.Reload(pairs.Select(p => p.Content).ToList()));
}
