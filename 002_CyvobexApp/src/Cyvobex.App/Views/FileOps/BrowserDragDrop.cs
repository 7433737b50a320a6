using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Cyvobex.App.Browser;
using Cyvobex.App.Features;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.Core.FileOps;

namespace Cyvobex.App.Views.FileOps;

/// <summary>
/// Drag and drop of files for the browser. Drags out carry the file paths plus an internal marker and
/// offer Copy only; drops decide between move and copy by modifier keys and drive, and run the file
/// operation themselves.
/// </summary>
public sealed class BrowserDragDrop : IBrowserDragDrop
{
    private const string InternalFormat = "Cyvobex.InternalDrag";

    public void StartDrag(IReadOnlyList<BrowserItem> items, DependencyObject source)
    {
        var paths = items.Select(i => i.Path).ToArray();
        if (paths.Length == 0) return;

        var data = new DataObject();
        data.SetData(DataFormats.FileDrop, paths);
        data.SetData(FileClipboard.PreferredDropEffectFormat, new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
        data.SetData(InternalFormat, "1");

        var feedback = new GiveFeedbackEventHandler(OnGiveFeedback);
        DragDrop.AddGiveFeedbackHandler(source, feedback);
        try
        {
            DragDrop.DoDragDrop(source, data, DragDropEffects.Copy);
        }
        catch (Exception ex)
        {
            AppLog.Warn("fileops", "drag failed: " + ex.Message);
        }
        finally
        {
            DragDrop.RemoveGiveFeedbackHandler(source, feedback);
            // Reset here: a drag that ends outside our windows never clears these.
            intended = DragDropEffects.None;
            overCyvobex = false;
        }
    }

    /// <summary>Decides the effect for a drag over one of our folders.</summary>
    public DragDropEffects DragOver(string targetFolder, DragEventArgs e)
    {
        // Reordering pinned items is handled before any file-operation checks.
        if (PinnedReorder.TryDragOver(targetFolder, e) is { } pinnedReorder)
            return pinnedReorder;

        var d = Decide(targetFolder, e, out _);
        intended = d;
        overCyvobex = true;
        // Fall back to Copy when the source does not allow the decided effect.
        if (d != DragDropEffects.None && (d & e.AllowedEffects) == DragDropEffects.None)
            d = (e.AllowedEffects & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : DragDropEffects.None;
        return d;
    }

    /// <summary>
    /// Performs the drop. The file operation is queued on the dispatcher so the drag returns first.
    /// </summary>
    public void Drop(string targetFolder, DragEventArgs e)
    {
        if (PinnedReorder.TryDrop(targetFolder, e))
            return;

        var d = Decide(targetFolder, e, out var sources);
        // Report Copy so the source never deletes anything; a move is carried out here.
        e.Effects = d == DragDropEffects.None ? DragDropEffects.None : DragDropEffects.Copy;
        intended = DragDropEffects.None;
        if (d == DragDropEffects.None || sources is null) return;

        bool move = d == DragDropEffects.Move;
        AppLog.Write("fileops", $"drop {sources.Count} item(s) into {targetFolder} ({(move ? "move" : "copy")}, internal={e.Data.GetDataPresent(InternalFormat)})");
        // BeginInvoke: run after the drop returns, so the drag source is not blocked.
        Application.Current.Dispatcher.BeginInvoke(() => FileOpsActions.Drop(sources, targetFolder, move));
    }

    private static DragDropEffects Decide(string targetFolder, DragEventArgs e,
        out IReadOnlyList<string>? sources)
    {
        sources = null;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return DragDropEffects.None;
        var src = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (src == null || src.Length == 0) return DragDropEffects.None;

        string target = Normalize(targetFolder);

        // Dropping a folder onto itself or into one of its own children is meaningless.
        foreach (var s in src)
        {
            string sn = Normalize(s);
            if (string.Equals(sn, target, StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(sn.EndsWith('\\') ? sn : sn + "\\", StringComparison.OrdinalIgnoreCase))
                return DragDropEffects.None;
        }

        bool ctrl = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;
        bool shift = (e.KeyStates & DragDropKeyStates.ShiftKey) != 0;
        bool move;
        if (ctrl && !shift) move = false;           // Ctrl is Copy, unconditionally
        else if (shift && !ctrl) move = true;
        else move = src.All(p => SameRoot(p, target));  // default: move on the same drive, copy across drives

        // Nothing to do when the source allows neither move nor copy.
        if ((e.AllowedEffects & (DragDropEffects.Move | DragDropEffects.Copy)) == DragDropEffects.None)
            return DragDropEffects.None;

        // A move from outside the app needs the source to allow it; our own drags only offer Copy.
        bool internalDrag = e.Data.GetDataPresent(InternalFormat);
        if (move && !internalDrag && (e.AllowedEffects & DragDropEffects.Move) == 0)
            move = false;

        // Moving items into the folder they already live in does nothing.
        if (move && src.All(p => string.Equals(Path.GetDirectoryName(Normalize(p)), target, StringComparison.OrdinalIgnoreCase)))
            return DragDropEffects.None;

        sources = src;
        if (!move) return DragDropEffects.Copy;
        return DragDropEffects.Move;
    }

    private static string Normalize(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            return full.Length > (root?.Length ?? 0) ? full.TrimEnd('\\') : full;
        }
        catch (Exception) { return path; }
    }

    private static bool SameRoot(string a, string b)
        => string.Equals(Path.GetPathRoot(Normalize(a))?.TrimEnd('\\'), Path.GetPathRoot(b)?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Last effect decided in DragOver, read by the feedback handler.</summary>
    private DragDropEffects intended = DragDropEffects.None;
    private bool overCyvobex;

    /// <summary>
    /// The drag itself only offers Copy, so while it is over one of our folders that will move the
    /// items, show the move cursor instead of the default one.
    /// </summary>
    private void OnGiveFeedback(object sender, GiveFeedbackEventArgs e)
    {
        bool ours = overCyvobex;
        overCyvobex = false;
        if (ours && intended == DragDropEffects.Move && (e.Effects & DragDropEffects.Copy) != 0
            && MoveCursor.Value is { } cur)
        {
            e.UseDefaultCursors = false;
            Mouse.SetCursor(cur);
            e.Handled = true;
        }
        else
            e.UseDefaultCursors = true;
    }

    private static System.Windows.Input.Cursor? LoadMoveCursor()
    {
        try
        {
            var ole32 = GetModuleHandle("ole32.dll");
            if (ole32 == IntPtr.Zero) return null;
            var hCursor = LoadCursor(ole32, 2);
            if (hCursor == IntPtr.Zero) return null;
            return CursorInteropHelper.Create(new CursorHandle(hCursor));
        }
        catch (Exception ex)
        {
            AppLog.Warn("fileops", "load move cursor: " + ex.Message);
            return null;
        }
    }

    // One per process; the cursor comes from ole32.dll and is shared anyway.
    private static readonly Lazy<System.Windows.Input.Cursor?> MoveCursor = new(LoadMoveCursor);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string lpModuleName);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadCursor(IntPtr hInstance, IntPtr lpCursorName);

    private sealed class CursorHandle : SafeHandle
    {
        public CursorHandle(IntPtr handle) : base(handle, false) { }
        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle() => true;   // do not release — shared cursors are owned by the system
    }
}
