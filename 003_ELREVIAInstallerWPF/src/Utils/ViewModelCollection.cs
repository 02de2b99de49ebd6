/*
 * Keeps a read-only observable list for views to bind to. It is filled either at once from a
 * sequence or over time from an IObservable, with the collection acting as the observer through
 * OnNext, OnError and OnCompleted. Every insert, remove, replace and clear of the inner list runs
 * through the dispatcher's Invoke. Selection, Error, IsCompleted and Count notifications are
 * raised on the calling thread. Each Initialize first calls Clear, which disposes the previous
 * subscription and drops its completion callback, so only the latest source feeds the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging.Messages;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// Bindable list filled from a sequence or an observable source. Items change on the UI thread
/// only; with a Comparison set, each item is inserted at its sorted place.
/// </summary>
public class ViewModelCollection<T> : ObservableObject, IViewModelCollection<T>
{
    /// <summary>
    /// The only mutable store. Items wraps it read-only, so outside code changes the list only
    /// through the methods here.
    /// </summary>
    private readonly ObservableCollection<T> _items = new();
    private IDisposable _subscription;
    /// <summary>
    /// One-shot callback for the current observable source. OnCompleted and Clear reset it.
    /// </summary>
    private Action _onCompleted;
    private T _selectedItem;
    private bool _isCompleted;
    private string _error;

    public ViewModelCollection(IDispatcher dispatcher, IEnumerable<T> initial = null)
    {
        Dispatcher = dispatcher;
        Items = new ReadOnlyObservableCollection<T>(_items);
        if (initial != null)
        {
            Initialize(initial);
        }
    }

    public event Action<PropertyChangedMessage<T>> SelectedItemChanged;

    public IDispatcher Dispatcher { get; }

    public ReadOnlyObservableCollection<T> Items { get; }

    public int Count => _items.Count;

    public Comparison<T> Comparison { get; set; }

    public T SelectedItem
    {
        get => _selectedItem;
        set
        {
            var oldValue = _selectedItem;
            if (SetProperty(ref _selectedItem, value))
            {
                SelectedItemChanged?.Invoke(new PropertyChangedMessage<T>(this, nameof(SelectedItem), oldValue, value));
            }
        }
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        private set => SetProperty(ref _isCompleted, value);
    }

    public string Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public void Initialize(IObservable<T> source, Action onCompleted = null)
    {
        Clear();
        _onCompleted = onCompleted;
        // The collection itself is the observer, so values arrive through OnNext and Add. The
        // returned handle is kept so that Clear or Cleanup can stop the source.
        _subscription = source.Subscribe(this);
    }

    public void Initialize(IEnumerable<T> source = null)
    {
        Clear();
        // A null source gives an empty list that is still marked completed.
        foreach (var item in source ?? [])
        {
            Add(item);
        }

        IsCompleted = true;
    }

    public virtual void OnNext(T value) => Add(value);

    public virtual void OnError(Exception error)
    {
        // Only the message is kept. The list keeps whatever items arrived before the error, and
        // loading is reported as finished.
        Error = error.Message;
        IsCompleted = true;
    }

    public virtual void OnCompleted()
    {
        IsCompleted = true;
        // The callback is taken and the field cleared before invoking it, so it runs at most once,
        // even if OnCompleted fires again or the callback re-initializes the collection.
        var onCompleted = _onCompleted;
        _onCompleted = null;
        onCompleted?.Invoke();
    }

    public void Add(T item)
    {
        Dispatcher.Invoke(() =>
        {
            // Without a Comparison, the item is appended.
            var index = _items.Count;
            if (Comparison != null)
            {
                index = 0;
                // Linear scan to the first existing item that sorts after the new one. Because of
                // `<=`, an equal item lands after its equals. Example: for items 1, 3, 3, 5 and a
                // new 3, the scan passes 1, 3 and 3 and stops at index 3 (the 5), so the new 3 is
                // inserted after both existing 3s.
                while (index < _items.Count && Comparison(_items[index], item) <= 0)
                {
                    index++;
                }
            }

            _items.Insert(index, item);
        });
        // Count is raised after the dispatcher call returns, on the caller's thread.
        OnPropertyChanged(nameof(Count));
    }

    public bool Remove(T item)
    {
        var removed = Dispatcher.Invoke(() => _items.Remove(item));
        // The selection is cleared only if the removed item was the selected one and the removal
        // actually happened.
        if (removed && Equals(item, SelectedItem))
        {
            SelectedItem = default;
        }

        OnPropertyChanged(nameof(Count));
        return removed;
    }

    public void Replace(T oldValue, T value)
    {
        var replaced = Dispatcher.Invoke(() =>
        {
            var index = _items.IndexOf(oldValue);
            if (index >= 0)
            {
                _items[index] = value;
            }

            return index >= 0;
        });

        // If oldValue is not in the list, the new value is added (at its sorted place when a
        // Comparison is set) instead of being dropped.
        if (!replaced)
        {
            Add(value);
        }
        else if (Equals(oldValue, SelectedItem))
        {
            // The selection follows the replaced item, which raises SelectedItemChanged.
            SelectedItem = value;
        }
    }

    /// <summary>
    /// Stops listening to the source and empties the list, its selection and error.
    /// </summary>
    public virtual void Clear()
    {
        // The old subscription is disposed before the list is emptied, and its completion callback
        // is dropped, so a finished old source can't mark the new load as complete.
        Cleanup();
        _onCompleted = null;
        Dispatcher.Invoke(_items.Clear);
        // If something was selected, resetting it raises SelectedItemChanged with default as the
        // new value.
        SelectedItem = default;
        Error = null;
        IsCompleted = false;
        OnPropertyChanged(nameof(Count));
    }

    public void Cleanup()
    {
        // Only stops the source. Items, selection and error stay as they are.
        _subscription?.Dispose();
        _subscription = null;
    }
}
