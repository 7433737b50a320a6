/*
 * Keeps a single registry of UI commands and turns it into WPF menus, context menus and bar
 * buttons, and it also dispatches key chords. The registration methods append entries to separate
 * lists for each surface. AddMenu, AddCommandBar and AddViewerToolbar also pass the command to
 * AddKeys, and the two bar methods raise BarsChanged so listeners can rebuild. Submenus are filled
 * only when they open, through Fill and CreateMenuItem. Context menus are rebuilt from factories
 * on every request, and any factory exception is logged and skipped. Buttons follow language and
 * requery changes; the checked-state and language handlers reach their element only through weak
 * references.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Cyvobex.App.Services;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Shell;

/// <summary>Collects every <see cref="UiCommand"/>. Menus, context menus and the command bar are projections of this; the keyboard looks commands up here.</summary>
public sealed class CommandRegistry
{
    /// <summary>
    /// Entries are keyed by top-level menu id and sorted by group, then by order, only when a
    /// submenu opens.
    /// </summary>
    private readonly List<MenuEntry> menus = [];
    private readonly List<ContextEntry> contexts = [];
    private readonly List<BarEntry> commandBar = [];
    private readonly List<BarEntry> viewerToolbar = [];
    /// <summary>
    /// Holds commands that have at least one key chord, in registration order, so TryHandleKey lets
    /// the earliest registered match win.
    /// </summary>
    private readonly List<UiCommand> keyCommands = [];

    public event Action? BarsChanged;

    public void AddMenu(string menuId, int group, int order, UiCommand command)
    {
        this.menus.Add(new MenuEntry(menuId, group, order, command));
        this.AddKeys(command);
    }

    /// <summary>
    /// A factory is stored instead of a command so the command can depend on the MenuContext.
    /// Because the command does not exist until build time, no key chords are registered here.
    /// </summary>
    public void AddContext(ContextTarget target, int group, int order, Func<MenuContext, UiCommand?> factory)
        => this.contexts.Add(new ContextEntry(target, group, order, factory));

    public void AddCommandBar(int order, UiCommand command)
    {
        this.commandBar.Add(new BarEntry(order, command));
        this.AddKeys(command);
        this.BarsChanged?.Invoke();
    }

    public void AddViewerToolbar(int order, UiCommand command)
    {
        this.viewerToolbar.Add(new BarEntry(order, command));
        this.AddKeys(command);
        this.BarsChanged?.Invoke();
    }

    /// <summary>Commands that have key chords are kept for the window's key handler, even when they are on no menu.</summary>
    public void AddKeys(UiCommand command)
    {
        // A command placed on both a menu and the command bar is kept only once, because an equal
        // command already in the list is skipped.
        if (command.Keys.Count == 0 || this.keyCommands.Contains(command)) return;
        this.keyCommands.Add(command);
    }

    /// <summary>
    /// Sources are searched in the order menus, command bar, viewer toolbar, key list, so with a
    /// duplicate id the menu entry wins. Context commands are never found here because they exist
    /// only while a menu is built.
    /// </summary>
    public UiCommand? Find(string id)
        => this.menus.Select(m => m.Command)
            .Concat(this.commandBar.Select(b => b.Command))
            .Concat(this.viewerToolbar.Select(b => b.Command))
            .Concat(this.keyCommands)
            .FirstOrDefault(c => c.Id == id);

    public IEnumerable<UiCommand> CommandBarCommands => this.commandBar.OrderBy(e => e.Order).Select(e => e.Command);

    /// <summary>
    /// An order of 1000 or more marks the right side, so order 1000 is right and 999 is left. The
    /// match is by reference, not by id.
    /// </summary>
    public bool IsRightSide(UiCommand command) => this.commandBar.Any(e => ReferenceEquals(e.Command, command) && e.Order >= 1000);

    public IEnumerable<(int Order, UiCommand Command)> ViewerToolbarCommands
        => this.viewerToolbar.OrderBy(e => e.Order).Select(e => (e.Order, e.Command));

    /// <summary>
    /// Returns false when no command accepts the chord, so the caller can pass the key on. For
    /// example, with the viewer open a Browser-scoped command is skipped and the loop moves on to
    /// the next command with the same chord.
    /// </summary>
    public bool TryHandleKey(KeyChord chord, bool viewerOpen, bool inTextInput)
    {
        foreach (var command in this.keyCommands)
        {
            if (!command.Keys.Contains(chord)) continue;
            if (inTextInput && !command.AllowInTextInput) continue;

            // Unknown scope values never match.
            bool scoped = command.Scope switch
            {
                KeyScope.Window => true,
                KeyScope.Browser => !viewerOpen,
                KeyScope.Viewer => viewerOpen,
                _ => false,
            };
            if (!scoped || !command.IsEnabled) continue;

            // The key counts as handled even when Execute is null.
            command.Execute?.Invoke();
            return true;
        }
        return false;
    }

    /// <summary>Rebuilds the main menu lazily: a submenu's children are created when it opens.</summary>
    public void PopulateMainMenu(ItemsControl menu)
    {
        menu.Items.Clear();
        foreach (var (id, text) in MenuIds.TopLevel)
        {
            var top = new MenuItem { Header = text(), Tag = id };
            AutomationIdFor(top, $"Menu.{id}");
            top.Items.Add(new MenuItem()); // placeholder so the sub-arrow is shown
            top.SubmenuOpened += (_, e) =>
            {
                // SubmenuOpened bubbles up from nested items. Without this check, opening a child
                // submenu would refill the top menu and clear the open child.
                if (!ReferenceEquals(e.OriginalSource, top)) return;
                // The refill on every open lets IsShown, IsEnabled and the checkmarks reflect the
                // current state.
                Fill(top.Items, this.menus.Where(m => m.MenuId == id).OrderBy(m => m.Group).ThenBy(m => m.Order).Select(m => (m.Group, m.Command)));
            };
            menu.Items.Add(top);
        }

        // On a language change, each top-level header is looked up again by the id stored in Tag,
        // on the menu's dispatcher.
        Loc.Changed += () => menu.Dispatcher.BeginInvoke(() =>
        {
            foreach (MenuItem top in menu.Items)
                top.Header = MenuIds.TopLevel.First(t => t.Id == (string)top.Tag).Header();
        });
    }

    /// <summary>Builds fresh each time.</summary>
    public ContextMenu? BuildContextMenu(MenuContext context)
    {
        var entries = this.contexts
            .Where(c => c.Target == context.Target)
            .OrderBy(c => c.Group).ThenBy(c => c.Order)
            .Select(c => (c.Group, Command: SafeFactory(c.Factory, context)))
            .Where(t => t.Command != null)
            .ToList();
        // A null return tells the caller there is no menu to show.
        if (entries.Count == 0) return null;

        var menu = new ContextMenu();
        Fill(menu.Items, entries);
        return menu;
    }

    private static UiCommand? SafeFactory(Func<MenuContext, UiCommand?> factory, MenuContext ctx)
    {
        try { return factory(ctx); }
        catch (Exception ex) { AppLog.Error("commands", $"context menu factory failed: {ex}"); return null; }
    }

    /// <summary>Inserts a separator between groups and drops a trailing one.</summary>
    private static void Fill(ItemCollection target, IEnumerable<(int Group, UiCommand? Command)> entries)
    {
        target.Clear();
        // Groups 1, 1, 2 give A, B, separator, C. A separator is added only when items already
        // exist, so none can lead the list. Hidden commands are skipped without changing
        // currentGroup.
        int? currentGroup = null;
        foreach (var (group, cmd) in entries)
        {
            if (cmd == null || !cmd.IsShown) continue;
            if (currentGroup is { } g && g != group && target.Count > 0)
                target.Add(new Separator());
            currentGroup = group;
            target.Add(CreateMenuItem(cmd));
        }
        if (target.Count > 0 && target[target.Count - 1] is Separator) target.RemoveAt(target.Count - 1);
    }

    /// <summary>Menu item from a command. Submenu children are resolved on open; checkmark state is read when created.</summary>
    public static MenuItem CreateMenuItem(UiCommand cmd)
    {
        // Only the first key chord is shown as gesture text.
        var item = new MenuItem
        {
            Header = cmd.Label(),
            InputGestureText = cmd.Keys.Count > 0 ? cmd.Keys[0].DisplayText : "",
            IsEnabled = cmd.IsEnabled,
        };
        AutomationIdFor(item, $"Cmd.{cmd.Id}");

        if (cmd.IsChecked is { } check)
        {
            // IsCheckable stays false so a click does not toggle WPF's own state. The check is
            // read once, when the item is created.
            item.IsCheckable = false;
            item.IsChecked = check();
        }

        // An item with children gets no Click handler. The children function runs again on every
        // open, and a null child becomes a separator.
        if (cmd.Children is { } children)
        {
            item.Items.Add(new MenuItem()); // placeholder
            item.SubmenuOpened += (_, e) =>
            {
                if (!ReferenceEquals(e.OriginalSource, item)) return;
                item.Items.Clear();
                foreach (var child in children())
                {
                    if (child == null) item.Items.Add(new Separator());
                    else if (child.IsShown) item.Items.Add(CreateMenuItem(child));
                }
            };
        }
        else
        {
            item.Click += (_, _) => cmd.TryExecute();
        }
        return item;
    }

    private static void AutomationIdFor(FrameworkElement e, string id) => AutomationProperties.SetAutomationId(e, id);

    /// <summary>Command-bar style button.</summary>
    public static ButtonBase CreateButton(UiCommand cmd, Style? style = null, bool showLabel = false)
    {
        // Enabling and execution come from the wrapped WPF command.
        var button = new Button { Command = cmd.AsWpfCommand() };
        if (style != null) button.Style = style;
        else button.SetResourceReference(FrameworkElement.StyleProperty, "Cyvobex.ToolButton");

        // Glyph and (optionally) a label live in one panel. The visible label exists when requested or when
        // there is no glyph, so a command never ends up with neither.
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        if (cmd.Icon != null)
        {
            var icon = new TextBlock { Text = cmd.Icon, VerticalAlignment = VerticalAlignment.Center };
            icon.SetResourceReference(FrameworkElement.StyleProperty, "Cyvobex.IconGlyph");
            content.Children.Add(icon);
        }
        if (showLabel || cmd.Icon == null)
        {
            // The 6-unit left margin applies only when a glyph precedes the label.
            var label = new TextBlock { Text = cmd.PlainLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(cmd.Icon == null ? 0 : 6, 0, 0, 0) };
            content.Children.Add(label);
            FollowLanguage(label, l => l.Text = cmd.PlainLabel);
        }
        button.Content = content;
        button.ToolTip = cmd.ToolTipText;
        button.ToolTipOpening += (_, _) => button.ToolTip = cmd.ToolTipText; // a ToolTip that changes is read when shown
        // The automation name repeats the tooltip, and the language handler below keeps the two in
        // step.
        AutomationProperties.SetName(button, cmd.ToolTipText);
        AutomationIdFor(button, $"Cmd.{cmd.Id}");

        if (cmd.IsVisible is { } isVisible)
        {
            // A hidden command leaves the bar; shown again when the commands are re-queried.
            EventHandler update = (_, _) => button.Visibility = isVisible() ? Visibility.Visible : Visibility.Collapsed;
            update(null, EventArgs.Empty);
            // CommandManager.RequerySuggested holds its handlers weakly. Storing the handler in
            // Resources keeps it alive exactly as long as the button.
            button.Resources["Cyvobex.VisibilityHandler"] = update;
            CommandManager.RequerySuggested += update;
        }

        if (cmd.IsChecked is { } isChecked)
        {
            // Tag is "checked" or null. It is set at creation, after each click and on each
            // requery.
            button.Tag = isChecked() ? "checked" : null;
            button.Click += (_, _) => button.Tag = isChecked() ? "checked" : null;
            var weak = Weak(button, isChecked);
            button.Resources["Cyvobex.RequeryHandler"] = weak; // keep the weak handler alive with the button
            CommandManager.RequerySuggested += weak;
        }

        FollowLanguage(button, b =>
        {
            b.ToolTip = cmd.ToolTipText;
            AutomationProperties.SetName(b, cmd.ToolTipText);
        });

        return button;
    }

    /// <summary>Loc.Changed is static: it holds the element weakly, and lets go once the element is gone,
    /// so a bar that is rebuilt does not keep its old buttons alive.</summary>
    private static void FollowLanguage<T>(T element, Action<T> update) where T : FrameworkElement
    {
        // The handler removes itself at the first language change after the element has been
        // collected.
        var weak = new WeakReference<T>(element);
        Action? handler = null;
        handler = () =>
        {
            if (weak.TryGetTarget(out var e)) e.Dispatcher.BeginInvoke(() => update(e));
            else Loc.Changed -= handler;
        };
        Loc.Changed += handler;
    }

    private static EventHandler Weak(Button button, Func<bool> isChecked)
    {
        // There is no unsubscribe. Once the button is collected, the handler does nothing.
        var weak = new WeakReference<Button>(button);
        return (_, _) =>
        {
            if (weak.TryGetTarget(out var b)) b.Tag = isChecked() ? "checked" : null;
        };
    }

    /// <summary>
    /// Position of a command within a top-level menu.
    /// </summary>
    private sealed record MenuEntry(string MenuId, int Group, int Order, UiCommand Command);

    /// <summary>
    /// Factory entry for one context target. Group and order decide separators and sorting.
    /// </summary>
    private sealed record ContextEntry(ContextTarget Target, int Group, int Order, Func<MenuContext, UiCommand?> Factory);

    /// <summary>
    /// Order decides sorting on a bar. On the command bar, 1000 and above also marks the right
    /// side.
    /// </summary>
    private sealed record BarEntry(int Order, UiCommand Command);
}
