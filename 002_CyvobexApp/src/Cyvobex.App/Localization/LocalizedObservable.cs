using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Localization;

/// <summary>
/// An observable object whose texts follow the UI language: when <see cref="Loc.Changed"/>
/// fires it refreshes every property on the UI thread and calls <see cref="OnLanguageChanged"/>.
/// </summary>
public abstract class LocalizedObservable : ObservableObject
{
    protected LocalizedObservable()
    {
        // Weak: a view model that is dropped must not be kept alive by the static event.
        var weak = new WeakReference<LocalizedObservable>(this);
        Action? handler = null;
        handler = () =>
        {
            if (!weak.TryGetTarget(out var target)) { Loc.Changed -= handler; return; }
            if (Application.Current?.Dispatcher is { } d && !d.CheckAccess()) d.BeginInvoke(target.Refresh);
            else target.Refresh();
        };
        Loc.Changed += handler;
    }

    private void Refresh()
    {
        OnPropertyChanged(string.Empty);
        OnLanguageChanged();
    }

    /// <summary>Re-reads texts kept outside properties (after the general refresh).</summary>
    protected virtual void OnLanguageChanged() { }
}
