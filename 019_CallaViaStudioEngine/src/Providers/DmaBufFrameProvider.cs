/*
 * Wraps a CPU leased-frame provider and a DMA-BUF frame source behind one object. Frame version,
 * timing, CPU frames and readback-demand members forward to the CPU provider, and the DMA-BUF
 * version, event and leases forward to the native source. A single disposed flag gates acquisition
 * on both paths: after it is set, the try-acquire calls return false, and adding a handler or
 * taking a readback lease throws. The wrapped objects themselves are never disposed here.
 */
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>
/// Composes one common frame stream with optional DMA-BUF transport.  Callers select the
/// explicit native lease or the explicit CPU leases; this wrapper never converts hidden GPU
/// frames into CPU pixels.
/// </summary>
public sealed class DmaBufFrameProvider
    : ILeasedFrameProvider, ICpuReadbackDemandProvider, IDmaBufFrameSource
{
    private readonly ILeasedFrameProvider _cpu;
    private readonly ICpuReadbackDemandProvider _cpuDemand;
    private readonly IDmaBufFrameSource _native;
    private int _disposed;

    public DmaBufFrameProvider(ILeasedFrameProvider cpu, IDmaBufFrameSource native)
    {
        _cpu = cpu ?? throw new ArgumentNullException(nameof(cpu));
        // The CPU provider must also implement the readback-demand interface. The same instance is
        // kept under both types, so demand leases and CPU frames come from one object.
        _cpuDemand = cpu as ICpuReadbackDemandProvider
            ?? throw new ArgumentException("CPU frame provider must expose explicit readback demand.", nameof(cpu));
        _native = native ?? throw new ArgumentNullException(nameof(native));
    }

    public long FrameVersion => _cpu.FrameVersion;
    /// <summary>
    /// Reports 0 after disposal, so a caller polling for a newer native version sees none.
    /// </summary>
    public long DmaBufFrameVersion => Volatile.Read(ref _disposed) == 0 ? _native.DmaBufFrameVersion : 0L;
    public long PresentationTimestampNs => _cpu.PresentationTimestampNs;
    public FrameTimingMode TimingMode => _cpu.TimingMode;
    public int ActiveCpuReadbackLeaseCount => _cpuDemand.ActiveCpuReadbackLeaseCount;

    public event Action DmaBufFrameAvailable
    {
        add
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            _native.DmaBufFrameAvailable += value;
        }
        // Removal is not gated on disposal, so handlers added earlier can still be detached
        // afterwards.
        remove => _native.DmaBufFrameAvailable -= value;
    }

    public System.IDisposable AcquireCpuReadbackLease()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return _cpuDemand.AcquireCpuReadbackLease();
    }

    public bool TryAcquireDmaBufFrame(out DmaBufFrameReadLease lease)
    {
        if (Volatile.Read(ref _disposed) != 0) { lease = default; return false; }
        return _native.TryAcquireDmaBufFrame(out lease);
    }

    public bool TryAcquireFrame(out FrameReadLease lease)
    {
        if (Volatile.Read(ref _disposed) != 0) { lease = default; return false; }
        return _cpu.TryAcquireFrame(out lease);
    }

    /// <summary>
    /// The exchange makes repeated calls harmless; only the flag changes.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _disposed, 1);
}
