using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Cyvobex.App.Browser;

/// <summary>An observable collection whose whole content can be swapped with one
/// Reset instead of one notification per item.</summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Throws if a CollectionChanged handler is still running and others are subscribed, so a
        // swap cannot start from inside another change.
        CheckReentrancy();
        // Copy the input before clearing, so a lazy query over this same collection still sees the
        // old items.
        List<T> next = items.ToList();
        Items.Clear();
        foreach (T item in next) Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the indexer's property name, which bindings to indexed items listen for.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
