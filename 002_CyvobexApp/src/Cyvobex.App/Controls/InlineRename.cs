using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;

namespace Cyvobex.App.Controls;

/// <summary>
/// In-place rename editor, attached to browser name labels marked with
/// <see cref="IsNameTextProperty"/>.
///
/// The editor is an adorner over the label. Enter commits when the name passes
/// validation, and otherwise keeps the editor open with the reason shown. Esc
/// cancels. Losing focus, clicking outside the editor, scrolling and the view
/// being hidden all commit. When the label's container is recycled the editor
/// moves to the item's new label, or is cancelled if there is none.
/// </summary>
public static class InlineRename
{
    public static readonly DependencyProperty IsNameTextProperty =
        DependencyProperty.RegisterAttached("IsNameText", typeof(bool), typeof(InlineRename), new PropertyMetadata(false));

    public static bool GetIsNameText(DependencyObject d) => (bool)d.GetValue(IsNameTextProperty);

    public static void SetIsNameText(DependencyObject d, bool value) => d.SetValue(IsNameTextProperty, value);

    /// <summary>
    /// At most one editor exists; End clears this only when it still points at that editor.
    /// </summary>
    static Editor? current;

    /// <summary>
    /// Start editing. Ends any other edit first — at most one at a time. Returns
    /// false when the label cannot be adorned right now (view hidden, container
    /// gone); the caller then falls back to the standard dialog.
    /// </summary>
    public static bool Begin(BrowserItemsView view, BrowserItem item, string text, int selectLength,
        Func<string, string?> validate, Action<string> commit)
    {
        // The previous edit is committed, not dropped, when a new one starts.
        current?.End(commitChanges: true);

        if (!view.IsVisible)
            return Unavailable("view hidden");

        // Make sure the item's container is realized before looking for it.
        view.ScrollItemIntoView(item);
        // Forces virtualization to generate the container now, so the lookup below can find it.
        view.UpdateLayout();

        if (view.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container)
            return Unavailable("no container");
        if (FindNameText(container) is not { } label)
            return Unavailable("no name text");
        if (AdornerLayer.GetAdornerLayer(label) is not { } layer)
            return Unavailable("no adorner layer");

        current = new Editor(view, label, layer, item, text, selectLength, validate, commit);
        return true;
    }

    static bool Unavailable(string why)
    {
        AppLog.Write("rename", $"inline rename unavailable, using dialog: {why}");
        return false;
    }

    static TextBlock? FindNameText(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // Returns the first visible marked label, searching depth first.
            if (child is TextBlock tb && GetIsNameText(tb) && tb.IsVisible)
                return tb;
            // Hidden or collapsed branches are skipped; children that are not UIElements are still
            // searched.
            if (child is not UIElement ui || ui.Visibility == Visibility.Visible)
            {
                if (FindNameText(child) is { } found)
                    return found;
            }
        }
        return null;
    }

    sealed class Editor
    {
        readonly BrowserItemsView view;
        TextBlock label;
        AdornerLayer layer;
        BrowserItem item;
        readonly Window? window;
        readonly string original;
        readonly Func<string, string?> validate;
        readonly Action<string> commit;
        EditorAdorner adorner;
        readonly bool wrap;
        readonly TextBox box;
        readonly Popup hint;
        readonly TextBlock hintText;
        bool ended;
        bool armed;
        /// <summary>
        /// Set while the editor is moving to a recycled container's new label,
        /// so the focus changes caused by the move do not end the edit.
        /// </summary>
        bool reattaching;

        public Editor(BrowserItemsView view, TextBlock label, AdornerLayer layer, BrowserItem item,
            string text, int selectLength, Func<string, string?> validate, Action<string> commit)
        {
            this.view = view;
            this.label = label;
            this.layer = layer;
            this.item = item;
            original = text;
            this.validate = validate;
            this.commit = commit;
            // Wrapping labels (tiles) get a centred multi-line box; the others get a single
            // left-aligned line.
            wrap = label.TextWrapping != TextWrapping.NoWrap;

            box = new TextBox
            {
                Style = new Style(typeof(TextBox)),
                Text = text,
                FontFamily = label.FontFamily,
                FontSize = label.FontSize,
                TextAlignment = wrap ? System.Windows.TextAlignment.Center : System.Windows.TextAlignment.Left,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                AcceptsReturn = false,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(1, 0, 1, 0),
                // Centre the text vertically inside the border.
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetAutomationId(box, "InlineRenameBox");
            box.SetResourceReference(Control.BackgroundProperty, "Cyvobex.InputBackground");
            box.SetResourceReference(Control.ForegroundProperty, "Cyvobex.Text");
            box.SetResourceReference(TextBox.CaretBrushProperty, "Cyvobex.Text");
            box.SetResourceReference(Control.BorderBrushProperty, "Cyvobex.Accent");
            // Input method editors stay on, so composed text such as Chinese can be typed.
            InputMethod.SetIsInputMethodEnabled(box, true);

            hintText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 280 };
            hintText.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.Text");
            var hostBorder = new Border
            {
                Child = hintText,
                Padding = new Thickness(8, 5, 8, 5),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
            };
            hostBorder.SetResourceReference(Border.BackgroundProperty, "Cyvobex.MenuBackground");
            hostBorder.SetResourceReference(Border.BorderBrushProperty, "Cyvobex.Warning");
            // StaysOpen keeps the banner from closing on outside clicks; Focusable false keeps it
            // from taking focus, which would otherwise commit.
            hint = new Popup
            {
                Child = hostBorder,
                PlacementTarget = box,
                Placement = PlacementMode.Bottom,
                StaysOpen = true,
                AllowsTransparency = true,
                Focusable = false,
            };

            adorner = new EditorAdorner(label, box, wrap);
            layer.Add(adorner);

            box.PreviewKeyDown += OnKey;
            box.LostKeyboardFocus += OnLostFocus;
            box.TextChanged += (_, _) =>
            {
                // Editing again dismisses the reason banner, so a stale message
                // never sits over text the user has already corrected.
                hint.IsOpen = false;
                adorner.InvalidateMeasure();
            };

            HookLabel();
            view.IsVisibleChanged += OnViewHidden;
            view.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrolled));
            window = Window.GetWindow(view);
            // Registered with handledEventsToo, so clicks that controls already handled still
            // commit.
            window?.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(OnWindowMouseDown), true);
            // Delay arming by one dispatcher round — see OnScrolled.
            _ = view.Dispatcher.BeginInvoke(() => armed = true, System.Windows.Threading.DispatcherPriority.Input);

            // Focus the box once it is loaded, then select; selecting before the
            // box has focus does not keep the requested range.
            RoutedEventHandler? firstLoad = null;
            firstLoad = (_, _) =>
            {
                box.Loaded -= firstLoad;
                box.Focus();
                _ = Keyboard.Focus(box);
                // Clamped so a negative or too-long selectLength cannot select outside the text.
                box.Select(0, Math.Clamp(selectLength, 0, text.Length));
            };
            box.Loaded += firstLoad;
        }

        void HookLabel()
        {
            label.DataContextChanged += OnRecycled;
            label.Unloaded += OnRecycled;
            label.Opacity = 0; // the editor replaces the rendering — they must not overlap
        }

        void UnhookLabel()
        {
            label.DataContextChanged -= OnRecycled;
            label.Unloaded -= OnRecycled;
            label.ClearValue(UIElement.OpacityProperty);
        }

        void OnKey(object sender, KeyEventArgs e)
        {
            var key = KeyChord.From(e).Key;
            if (key == Key.Enter)
            {
                e.Handled = true;
                TryCommitFromKeyboard();
            }
            else if (key == Key.Escape)
            {
                e.Handled = true;
                End(commitChanges: false);
                // Focus returns to the view so keyboard navigation goes on from the item.
                _ = view.Focus();
            }
        }

        /// <summary>
        /// Enter stays in the editor until the name is acceptable; the reason
        /// for a rejected name is shown in-place.
        /// </summary>
        void TryCommitFromKeyboard()
        {
            var name = box.Text.Trim();
            // The name is trimmed first, and an unchanged name skips validation.
            if (name != original && validate(name) is { } reason)
            {
                hintText.Text = reason;
                hint.IsOpen = true;
                return;
            }
            End(commitChanges: true);
            _ = view.Focus();
        }

        void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (ended || reattaching) return;
            if (e.NewFocus == null && System.Windows.Window.GetWindow(view) is { IsActive: false })
                return; // app deactivated — not a commit moment
            // Focus moving into the reason banner is not a blur.
            if (e.NewFocus is DependencyObject dep && IsInside(dep, hint.Child))
                return;
            End(commitChanges: true);
        }

        /// <summary>
        /// Unloaded: the label left the tree, so the editor must move.
        /// </summary>
        void OnRecycled(object sender, EventArgs e) => ScheduleReattach();

        void OnRecycled(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext change back to the same item is not a recycle.
            if (e.NewValue is not BrowserItem bi || !ReferenceEquals(bi, item))
                ScheduleReattach();
        }

        void ScheduleReattach()
        {
            if (ended || reattaching) return;
            // Both recycle events can fire for one move; this flag schedules a single reattach.
            reattaching = true;
            // Restores the old label's opacity, since that label may now show another item.
            UnhookLabel();
            // Wait until the virtualization pass has generated the new container.
            _ = view.Dispatcher.BeginInvoke(Reattach, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        void Reattach()
        {
            if (ended) { reattaching = false; return; }
            // Looked up by path, and the object found replaces item, because the container may now
            // hold a different BrowserItem object.
            var current = AppHost.Browser.FindItem(item.Path);
            TextBlock? newLabel = null;
            if (current != null && view.IsVisible
                && view.ItemContainerGenerator.ContainerFromItem(current) is FrameworkElement c)
                newLabel = FindNameText(c);
            if (current == null || newLabel == null
                || AdornerLayer.GetAdornerLayer(newLabel) is not { } newLayer)
            {
                // Scrolled far away, removed, or the cell no longer exists.
                reattaching = false;
                // Cancel, not commit: there is no label left to rename in place.
                End(commitChanges: false);
                return;
            }

            // Remove/Add on the adorner raises a LostKeyboardFocus on the TextBox
            // that OnLostFocus would read as a blur and commit.
            var hadFocus = box.IsKeyboardFocusWithin;
            var selStart = box.SelectionStart;
            var selLength = box.SelectionLength;

            // When the label and layer are unchanged, the existing adorner is kept.
            if (!ReferenceEquals(newLabel, label) || !ReferenceEquals(newLayer, layer))
            {
                layer.Remove(adorner);
                // A visual can have only one parent, so the box must leave the old adorner before
                // the new one takes it.
                adorner.Release();
                item = current;
                label = newLabel;
                layer = newLayer;
                adorner = new EditorAdorner(label, box, wrap);
                layer.Add(adorner);
            }
            // Updated even when the label is unchanged.
            item = current;
            HookLabel();

            // After the next layout pass, restore focus and selection.
            _ = view.Dispatcher.BeginInvoke(() =>
            {
                reattaching = false;
                if (ended) return;
                // Focus comes back if the box had it, or if focus has left the view entirely.
                if (hadFocus || !view.IsKeyboardFocusWithin)
                {
                    box.Focus();
                    _ = Keyboard.Focus(box);
                }
                box.Select(selStart, selLength);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        void OnViewHidden(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!view.IsVisible) End(commitChanges: true);
        }

        void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks inside the editor keep it open; any other click commits.
            if (e.OriginalSource is DependencyObject dep && IsInside(dep, box))
                return;
            End(commitChanges: true);
        }

        void OnScrolled(object sender, ScrollChangedEventArgs e)
        {
            // Ignore the layout pass that can be in flight when the editor
            // opens: virtualization can move the scroll viewport just after the
            // initial measure, which is not a user scroll and must not
            // commit-and-close a rename the user just opened.
            if (!armed) return;
            // Only real offset changes commit; extent or viewport size changes alone do not.
            if (e.VerticalChange != 0 || e.HorizontalChange != 0)
                End(commitChanges: true);
        }

        static bool IsInside(DependencyObject d, DependencyObject? root)
        {
            // Climbs visual parents and falls back to logical parents for non-visual nodes, which
            // links popup content to its Popup.
            for (DependencyObject? c = d; c != null; c = c is Visual ? VisualTreeHelper.GetParent(c) : LogicalTreeHelper.GetParent(c))
                if (ReferenceEquals(c, root)) return true;
            return false;
        }

        public void End(bool commitChanges)
        {
            if (ended) return;
            // Set first so handlers fired during teardown, and a pending Reattach, do nothing.
            ended = true;
            if (ReferenceEquals(current, this)) current = null;

            hint.IsOpen = false;
            box.PreviewKeyDown -= OnKey;
            box.LostKeyboardFocus -= OnLostFocus;
            UnhookLabel();
            view.IsVisibleChanged -= OnViewHidden;
            // A fresh delegate removes the handler because delegates compare equal by target and
            // method.
            view.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrolled));
            window?.RemoveHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(OnWindowMouseDown));

            // Read before the adorner is removed, since removing it takes focus away from the box.
            var hadFocus = box.IsKeyboardFocusWithin;
            layer.Remove(adorner);
            if (hadFocus) _ = view.Focus();

            // The commit runs after the editor has been torn down.
            var name = box.Text.Trim();
            // Empty or unchanged names never reach commit. Commit is queued on the dispatcher, so
            // it runs after teardown has finished.
            if (commitChanges && name is not "" && name != original)
                _ = view.Dispatcher.BeginInvoke(() => commit(name));
        }
    }

    sealed class EditorAdorner : Adorner
    {
        readonly TextBox box;
        readonly bool wrap;
        readonly VisualCollection children;

        // How far the editor extends past the label on each side.
        const double Grow = 3.0;

        public EditorAdorner(UIElement adorned, TextBox box, bool wrap) : base(adorned)
        {
            this.box = box;
            this.wrap = wrap;
            children = new VisualCollection(this) { box };
        }

        /// <summary>
        /// Detaches the box so another adorner can become its parent.
        /// </summary>
        public void Release() => children.Clear();

        protected override int VisualChildrenCount => children.Count;
        protected override Visual GetVisualChild(int index) => children[index];

        Size BoxSize()
        {
            var adorned = AdornedElement.RenderSize;
            if (wrap)
            {
                // Width follows the label's own width; height measures the
                // wrapped text live, so it grows a line at a time while typing.
                double w = adorned.Width + Grow * 2;
                box.Measure(new Size(w, double.PositiveInfinity));
                // The height never drops below 20, so an empty wrapped box stays clickable.
                return new Size(w, Math.Max(box.DesiredSize.Height, 20));
            }
            box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Text width plus 12, at least the label plus Grow each side, and never under 80.
            // Example: a 50-wide label with text needing 40 gives max(52, 56) = 56, then 80.
            double minW = Math.Max(box.DesiredSize.Width + 12, adorned.Width + Grow * 2);
            return new Size(Math.Max(minW, 80), Math.Max(box.DesiredSize.Height, adorned.Height + 4));
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var size = BoxSize();
            // Measures the box at its final size before arrange.
            box.Measure(size);
            // An adorner must report the adorned element's size or its layout
            // slot would grow to cover the whole tile.
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var size = BoxSize();
            // Starts Grow to the left so the box overhangs the label evenly on both sides.
            double l = -Grow;
            // Wrapped boxes sit 2 above the label's top and grow downward; single lines are
            // centred on the label.
            double t = wrap ? -2 : (AdornedElement.RenderSize.Height - size.Height) / 2;
            box.Arrange(new Rect(new Point(l, t), size));
            return finalSize;
        }
    }
}
