/*
 * Lets a whole list be swapped in one step with controlled notifications. A caller takes a block
 * from BlockMutations, fills the list with ReplaceItemsSilently and announces the change with
 * PublishContentChange or PublishReset, then disposes the block. PublishRollbackReset announces a
 * revert. While the block is held, ordinary edits throw. Each subscription is also kept in a
 * private delegate field, so the publish methods can call handlers one at a time and collect their
 * exceptions.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Project;

/// <summary>
/// Observable collection exposing a single range notification.
/// </summary>
internal sealed class RangeObservableCollection<T> : 
    System.Collections.ObjectModel.ObservableCollection<T>
{
    /// <summary>
    /// Set from BlockMutations until its token is disposed; while set, every insert, remove,
    /// replace, move and clear throws.
    /// </summary>
    private bool _mutationBlocked;
    private NotifyCollectionChangedEventHandler? _collectionObservers;
    private PropertyChangedEventHandler? _propertyObservers;

    public override event NotifyCollectionChangedEventHandler? CollectionChanged
    {
        add
        {
            base.CollectionChanged += value;
            _collectionObservers += value;
        }
        remove
        {
            base.CollectionChanged -= value;
            _collectionObservers -= value;
        }
    }

    protected override event PropertyChangedEventHandler? PropertyChanged
    {
        add
        {
            base.PropertyChanged += value;
            _propertyObservers += value;
        }
        remove
        {
            base.PropertyChanged -= value;
            _propertyObservers -= value;
        }
    }

    internal bool IsMutationBlocked => _mutationBlocked;

    internal void ThrowIfMutationBlocked()
    {
        if (_mutationBlocked)
        {
            throw new InvalidOperationException(
                "The slide collection cannot be changed during publication of a replacement.");
        }
    }

    /// <summary>
    /// Only one block can be held at a time, because a second call throws before the flag is
    /// touched. CheckReentrancy lets the base collection refuse the block while one of its own
    /// change notifications is running.
    /// </summary>
    internal IDisposable BlockMutations()
    {
        ThrowIfMutationBlocked();
        CheckReentrancy();
        _mutationBlocked = true;
        return new MutationBlock(this);
    }

    /// <summary>
    /// Writes straight to the inner Items list, which skips both the guarded overrides (they would
    /// throw under the block) and all notifications. For example, [A,B,C] with items [D] becomes
    /// [D] with no event until a publish call.
    /// </summary>
    internal void ReplaceItemsSilently(IReadOnlyList<T> items)
    {
        if (!_mutationBlocked)
        {
            throw new InvalidOperationException("A collection mutation block is required.");
        }

        Items.Clear();
        for (int index = 0; index < items.Count; index++)
        {
            Items.Add(items[index]);
        }
    }

    /// <summary>
    /// Raises events through the base notifiers and needs no block; a handler that throws here
    /// stops the handlers after it.
    /// </summary>
    internal void PublishReset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Order is Count (only when the size changed), then Item[], then the caller's args to each
    /// collection handler. Collection-handler exceptions are recorded in dispatch rather than
    /// ending the loop, so every handler still runs.
    /// </summary>
    internal void PublishContentChange(
        NotifyCollectionChangedEventArgs args,
        bool countChanged,
        ref ContentNotificationDispatch dispatch)
    {
        if (!_mutationBlocked)
        {
            throw new InvalidOperationException("A collection mutation block is required.");
        }

        if (countChanged)
        {
            dispatch.Invoke(
                _propertyObservers,
                this,
                new PropertyChangedEventArgs(nameof(Count)));
        }

        dispatch.Invoke(
            _propertyObservers,
            this,
            new PropertyChangedEventArgs("Item[]"));

        foreach (var handler in Delegate.EnumerateInvocationList(_collectionObservers))
        {
            try
            {
                handler(this, args);
            }
            catch (Exception exception)
            {
                dispatch.Record(exception);
            }
        }
    }

    /// <summary>
    /// Sends Count and Item[] to each property handler, then a Reset to each collection handler.
    /// Every exception is added to errors and the loop continues.
    /// </summary>
    internal void PublishRollbackReset(List<Exception> errors)
    {
        foreach (string propertyName in new[] { nameof(Count), "Item[]" })
        {
            foreach (PropertyChangedEventHandler handler in _propertyObservers?.GetInvocationList() ??
                                                          Array.Empty<Delegate>())
            {
                try
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
                catch (Exception exception)
                {
                    errors.Add(exception);
                }
            }
        }

        foreach (NotifyCollectionChangedEventHandler handler in _collectionObservers?.GetInvocationList() ??
                                                                 Array.Empty<Delegate>())
        {
            try
            {
                handler(
                    this,
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            catch (Exception exception)
            {
                errors.Add(exception);
            }
        }
    }

    protected override void ClearItems()
    {
        ThrowIfMutationBlocked();
        base.ClearItems();
    }

    protected override void InsertItem(int index, T item)
    {
        ThrowIfMutationBlocked();
        base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        ThrowIfMutationBlocked();
        base.RemoveItem(index);
    }

    protected override void SetItem(int index, T item)
    {
        ThrowIfMutationBlocked();
        base.SetItem(index, item);
    }

    protected override void MoveItem(int oldIndex, int newIndex)
    {
        ThrowIfMutationBlocked();
        base.MoveItem(oldIndex, newIndex);
    }

    private sealed class MutationBlock : IDisposable
    {
        private RangeObservableCollection<T>? _owner;
        private bool _disposed;

        public MutationBlock(RangeObservableCollection<T> owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Only the first Dispose clears the owner's flag, so disposing the same token twice cannot
        /// end a later block.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _owner!._mutationBlocked = false;
        }
    }
}
