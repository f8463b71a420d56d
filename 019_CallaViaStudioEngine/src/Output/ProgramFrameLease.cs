namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Owns one immutable span of immediate packed BGRA/BGR frame payloads.
/// </summary>
public sealed class ProgramFrameLease
{
    private readonly ProgramFrameLeasePool _pool;
    private int _length;
    private int _references;
    private byte[] _buffer = [];

    internal ProgramFrameLease(ProgramFrameLeasePool pool) => _pool = pool;

    /// <summary>Gets the exact pooled array; valid only until <see cref="Release"/> matches every retain.</summary>
    public byte[] Buffer => _buffer;
    /// <summary>Gets the active byte count inside <see cref="Buffer"/>.</summary>
    public int Length => _length;
    /// <summary>Gets a read-only view of the active packed frame bytes.</summary>
    public ReadOnlySpan<byte> Pixels => _buffer.AsSpan(0, _length);

    /// <summary>Adds one owner inside a currently referenced interop call.</summary>
    public void AddRef()
    {
        // Compare-and-swap loop so that a count already at zero can never be raised back, which a
        // plain increment could not prevent.
        var observed = Volatile.Read(ref _references);
        while (true)
        {
            if (observed <= 0) throw new InvalidOperationException("A released program frame cannot gain a reference.");
            var exchanged = Interlocked.CompareExchange(ref _references, observed + 1, observed);
            if (exchanged == observed) return;
            observed = exchanged;
        }
    }

    /// <summary>Drops one owner and recycles on the final release.</summary>
    public void Release()
    {
        // The thread whose decrement reaches exactly zero is the only one that recycles the
        // buffer.
        var remaining = Interlocked.Decrement(ref _references);
        if (remaining > 0) return;
        if (remaining < 0) throw new InvalidOperationException("A program frame was released more often than it was referenced.");
        var pixelStorage = _buffer;
        // The buffer field is reset before returning the array, so this lease no longer hands out
        // an array the shared pool may reuse.
        _buffer = [];
        _length = 0;
        // The empty placeholder array never came from the shared pool, so it is not returned
        // there.
        if (pixelStorage.Length != 0) System.Buffers.ArrayPool<byte>.Shared.Return(pixelStorage);
        _pool.Return(this);
    }

    internal Span<byte> Destination => _buffer.AsSpan(0, _length);
    internal int ReferenceCount => Volatile.Read(ref _references);

    internal void Open(int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        // Reopening needs a count of zero, meaning fresh or fully released; a live lease cannot be
        // given new storage.
        if (Volatile.Read(ref _references) != 0) throw new InvalidOperationException("A referenced program frame cannot be reopened.");
        // The rented array may be larger than length; Pixels and Destination expose only the first
        // length bytes.
        _buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(length);
        _length = length;
        Volatile.Write(ref _references, 1);
    }
}

/// <summary>
/// Bounds recycling for immediate frame carriers in the already fixed native path.
/// </summary>
internal sealed class ProgramFrameLeasePool
{
    internal const int MaxIdle = 16;
    private readonly Lock _gate = new();
    private readonly ProgramFrameLease?[] _idle = new ProgramFrameLease?[MaxIdle];
    private int _idleCount;
    private int _outstanding;

    internal int IdleCount
    {
        get { using var scope = _gate.EnterScope(); return _idleCount; }
    }

    internal int Outstanding => Volatile.Read(ref _outstanding);

    internal ProgramFrameLease Rent(int length)
    {
        ProgramFrameLease? lease = null;
        using (var scope = _gate.EnterScope())
        {
            if (_idleCount > 0)
            {
                // Pops from the end of the idle stack and clears the slot so the pool keeps no
                // reference to a rented lease.
                lease = _idle[--_idleCount]!;
                _idle[_idleCount] = null;
            }
        }
        // Creating and opening happen outside the lock; only the idle stack is guarded.
        lease ??= new ProgramFrameLease(this);
        lease.Open(length);
        Interlocked.Increment(ref _outstanding);
        return lease;
    }

    internal void Return(ProgramFrameLease lease)
    {
        Interlocked.Decrement(ref _outstanding);
        using var scope = _gate.EnterScope();
        // Beyond MaxIdle idle leases the lease is simply not kept, so idle memory stays bounded at
        // 16 carriers.
        if (_idleCount < MaxIdle) _idle[_idleCount++] = lease;
    }
}
