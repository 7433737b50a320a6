using System.Windows;
using System.Windows.Input;
using Cyvobex.App.Browser;
using Cyvobex.App.Controls;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Viewer;
using Cyvobex.Core.Localization;
using SkiaSharp;

namespace Cyvobex.App.Features;

/// <summary>
/// A viewer editing mode (crop / annotate): shared lifecycle and save wiring. Each tool
/// supplies its own overlay and panel.
/// </summary>
public abstract class EditingModeBase : IViewerMode
{
    /// <summary>Stable id of the mode.</summary>
    public abstract string Id { get; }

    /// <summary>License feature and save flow this mode belongs to.</summary>
    protected abstract EditKind Kind { get; }

    /// <summary>Builds tool state for the displayed image.</summary>
    protected abstract void OnEnter(ZoomImageView view);

    /// <summary>Discards tool state once the mode has been left.</summary>
    protected abstract void OnExit();

    /// <summary>Whether the current geometry has anything to export.</summary>
    protected abstract bool CanSave { get; }

    /// <summary>Builds the geometry renderer; called only after CanSave.</summary>
    protected abstract Func<SKBitmap, (SKBitmap Surface, string Parameters)> CreateRenderer();

    /// <summary>Lets the tool consume a key.</summary>
    public abstract bool HandleKey(KeyEventArgs e);

    protected ViewerModeContext? Context { get; private set; }
    protected ZoomImageView? View { get; private set; }
    protected BrowserItem? Item { get; private set; }

    protected bool IsSaving { get; private set; }
    protected bool IsActive => Context is not null;

    public FrameworkElement? Overlay { get; protected set; }
    public FrameworkElement? Panel { get; protected set; }

    public virtual bool CanEnter(BrowserItem item, IViewerContentView content)
        => EditingImages.CanEdit(item)
            && content.ImageView is { Source: not null, ImagePixelWidth: > 0, ImagePixelHeight: > 0 };

    public bool Enter(ViewerModeContext context)
    {
        var view = context.ImageView;
        if (view is null)
        {
            return false;
        }
        if (!LicenseService.RequirePro(EditKinds.Feature(Kind), AppHost.MainWindow))
        {
            return false;
        }
        Context = context;
        View = view;
        Item = context.Item;
        OnEnter(view);
        AppHost.Viewer.ModeChanged += OnModeChanged;
        AppLog.Write("editing", $"enter {Id}: {context.Item.Path}");
        return true;
    }

    private void OnModeChanged()
    {
        // Still the active mode: nothing to tear down.
        if (AppHost.Viewer.ActiveMode == this)
        {
            return;
        }
        // We left: discard tool state and unsubscribe.
        AppHost.Viewer.ModeChanged -= OnModeChanged;
        try
        {
            OnExit();
        }
        catch (Exception ex)
        {
            AppLog.Error("editing", $"exit {Id} cleanup failed: {ex}");
        }
        Context = null;
        View = null;
        Item = null;
        Overlay = null;
        Panel = null;
    }

    // Leaving is refused while a save is still writing.
    public bool TryExit() => !IsSaving;

    /// <summary>Saves per behavior setting; falls back to a one-shot choice dialog.</summary>
    protected async void Save()
    {
        if (IsSaving || Item is not { } item || !CanSave)
        {
            return;
        }
        IsSaving = true;
        OnSavingChanged();
        try
        {
            if (await EditingSaver.SaveAsync(Kind, item, CreateRenderer()))
            {
                Context?.Exit();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("editing", $"save {Id} crashed: {ex}");
        }
        finally
        {
            IsSaving = false;
            if (IsActive)
            {
                OnSavingChanged();
            }
        }
    }

    /// <summary>Re-checks command gates when the saving state changes.</summary>
    protected virtual void OnSavingChanged() => CommandManager.InvalidateRequerySuggested();

    /// <summary>Cancel (Esc): back to showing the original. No confirm.</summary>
    protected void Cancel()
    {
        if (IsSaving)
        {
            return;
        }
        Context?.Exit();
    }

    /// <summary>Whether the key is a plain Enter (no modifiers).</summary>
    protected static bool IsEnter(KeyEventArgs e)
    {
        var chord = KeyChord.From(e);
        return chord is { Key: Key.Enter, Modifiers: ModifierKeys.None };
    }
}
