/*
 * Buffers RTP packets between a producer calling TryWrite and a reader awaiting ReadAsync, copying
 * each packet into one of a fixed set of preallocated slots used as a ring. A semaphore counts the
 * queued packets so the reader suspends without polling, while a lock guards the indices and
 * count. TryWrite returns false, and nothing is stored, when the ring is full, the packet is empty
 * or too large, or the queue is disposed.
 */
using global::System.Threading;
using global::System.Threading.Tasks;

namespace CallaVia.Studio.WebRtc;

/// <summary>Fixed-capacity packet queue: RTP receive order is authoritative and a full media queue drops the newest packet.</summary>
internal sealed class BoundedRtpPacketQueue : IDisposable
{
    /// <summary>
    /// Every slot is allocated at maximumPacketSize up front; _lengths records how many bytes of
    /// each slot are valid.
    /// </summary>
    private readonly byte[][] _slots;
    private readonly int[] _lengths;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _available = new(0);
    private int _read;
    private int _write;
    private int _count;
    private int _disposed;

    public BoundedRtpPacketQueue(int capacity, int maximumPacketSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumPacketSize);
        _slots = new byte[capacity][];
        _lengths = new int[capacity];
        for (int i = 0; i < capacity; i++)
        {
            _slots[i] = new byte[maximumPacketSize];
        }
    }

    public bool TryWrite(ReadOnlySpan<byte> packet)
    {
        if (packet.IsEmpty || Volatile.Read(ref _disposed) != 0)
        {
            return false;
        }

        lock (_gate)
        {
            if (_disposed != 0 || _count == _slots.Length || packet.Length > _slots[_write].Length)
            {
                return false;
            }

            packet.CopyTo(_slots[_write]);
            _lengths[_write] = packet.Length;
            // Indices wrap around the ring: with capacity 4, a write into slot 3 moves _write back
            // to 0.
            _write = (_write + 1) % _slots.Length;
            _count++;
        }

        // One release per stored packet keeps the semaphore count equal to the number of packets a
        // reader may take.
        _available.Release();
        return true;
    }

    /// <summary>Suspends until a packet is available.</summary>
    public async ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken cancellationToken)
    {
        await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            if (_count == 0)
            {
                // A zero length means no packet was taken; callers treat it as nothing to process.
                return 0;
            }

            int length = _lengths[_read];
            // This throws before _read moves, so the packet stays queued.
            if (length > destination.Length)
            {
                throw new ArgumentException("Destination is shorter than the queued RTP packet.", nameof(destination));
            }

            _slots[_read].AsMemory(0, length).CopyTo(destination);
            _read = (_read + 1) % _slots.Length;
            _count--;
            return length;
        }
    }

    public void Dispose()
    {
        // Exchange lets only the first call dispose the semaphore.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _available.Dispose();
    }
}
