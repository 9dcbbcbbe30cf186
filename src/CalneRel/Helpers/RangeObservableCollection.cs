using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CalneRel.Helpers;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> whose whole content can be replaced with one Reset
/// notification instead of one notification per item.
/// </summary>
public class RangeObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        CheckReentrancy();
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
