namespace CallaVia.Studio.Engine.Windows.Components.Platform;

/// <summary>A cloned AVPacket owned by the queue until the writer takes it.</summary>
internal readonly record struct SharedRecordingPacketQueueItem(nint Packet, long PresentationIdentity);

/// <summary>
/// Unbounded hand-off from the shared encoder callback to the recording mux thread. Nothing is
/// dropped: an item counts as outstanding from enqueue until the writer calls CompleteItem.
/// </summary>
internal sealed class SharedRecordingPacketQueue : IDisposable
{
    private readonly Action<nint> _release;
    private readonly Queue<SharedRecordingPacketQueueItem> _items = new();
    private readonly object _gate = new();
    private int _outstanding;
    private bool _addingCompleted;
    private bool _disposed;

    internal SharedRecordingPacketQueue(Action<nint> release) =>
        _release = release ?? throw new ArgumentNullException(nameof(release));

    internal int OutstandingCount => Volatile.Read(ref _outstanding);

    internal bool TryEnqueue(SharedRecordingPacketQueueItem item)
    {
        lock (_gate)
        {
            if (_addingCompleted || _disposed)
                return false;
            _items.Enqueue(item);
            _outstanding++;
            Monitor.PulseAll(_gate);
            return true;
        }
    }

    /// <summary>Blocks until an item arrives; false once adding is complete and the queue is empty.</summary>
    internal bool Take(out SharedRecordingPacketQueueItem item)
    {
        lock (_gate)
        {
            while (_items.Count == 0)
            {
                if (_addingCompleted || _disposed)
                {
                    item = default;
                    return false;
                }
                Monitor.Wait(_gate);
            }
            item = _items.Dequeue();
            return true;
        }
    }

    internal void CompleteItem()
    {
        lock (_gate)
        {
            _outstanding--;
            Monitor.PulseAll(_gate);
        }
    }

    internal void CompleteAdding()
    {
        lock (_gate)
        {
            _addingCompleted = true;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Waits until every enqueued item has been written or freed.</summary>
    internal void WaitForDrain()
    {
        lock (_gate)
        {
            while (_outstanding > 0 && !_disposed)
                Monitor.Wait(_gate);
        }
    }

    public void Dispose()
    {
        SharedRecordingPacketQueueItem[] left;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _addingCompleted = true;
            left = _items.ToArray();
            _items.Clear();
            _outstanding -= left.Length;
            Monitor.PulseAll(_gate);
        }

        foreach (var item in left)
            _release(item.Packet);
    }
}
