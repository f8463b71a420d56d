using System.Diagnostics;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera;

/// <summary>
/// Runs optional AI inference away from the route publisher and replaces any not-yet-started
/// snapshot with the newest offer, preventing an unbounded (or permanently stale) backlog.
/// </summary>
public sealed class CameraAiWorker : IDisposable
{
    /// <summary>
    /// Inference runs on one dedicated background thread so a slow model never blocks the publisher
    /// that calls Offer.
    /// </summary>
    private readonly ICameraMaskProcessor _processor;
    private readonly ICameraD3D11FrameReader? _gpuReader;
    private readonly Lock _gate = new();
    // Auto-reset, no timed wait: Offer sets it under the gate and Dispose sets it after
    // flagging _stopping, so a stop can never be missed.
    private readonly AutoResetEvent _signal = new(false);
    private readonly Thread _thread;

    // _gate guards _pending/_hasPending/_offers/_stopping and the disposal of _signal.
    private Job _pending;
    private bool _hasPending;
    private long _offers;
    private volatile bool _stopping;
    private int _disposed;

    /// <summary>Lease + snapshot + offer metadata; <see cref="Gpu"/> selects the input domain.</summary>
    // Lease is the CPU lease; GpuLease is the retained D3D11 lease released via its owner.
    private readonly record struct Job(
        CameraFrameReadAccess Lease, CameraD3D11FrameReadAccess GpuLease,
        CameraD3D11DeviceBinding Binding, bool Gpu, long FrameVersion,
        long OfferedTimestamp, long OfferSequence, CameraGpuPathTelemetry Telemetry);

    /// <summary>
    /// The thread starts here, so it is already waiting on the signal before the first Offer can
    /// arrive.
    /// </summary>
    public CameraAiWorker(
        string name, ICameraMaskProcessor processor, ICameraD3D11FrameReader? gpuReader = null)
    {
        ArgumentNullException.ThrowIfNull(processor);
        _processor = processor;
        _gpuReader = gpuReader;
        _thread = new Thread(Run) { IsBackground = true, Name = "Camera-AI-" + name };
        _thread.Start();
    }

    /// <summary>True when GPU-only hardware can still feed AI on its own worker.</summary>
    public bool ReadsGpuFrames => _gpuReader is not null;

    /// <summary>Cheap gate checked before leasing a CPU frame: the model's input range must contain the display-orientation long side, and the worker must still be running (a frame offered after Dispose would otherwise pin a pool buffer with no dispatch left to release it).</summary>
    public bool WantsFrame(int width, int height, VideoRotation rotation)
    {
        // A volatile read with no lock: a frame can still pass just before Dispose, and Enqueue
        // then rejects and releases it.
        if (_stopping)
        {
            return false;
        }

        (int visibleWidth, int visibleHeight) = VideoRotations.VisibleSize(rotation, width, height); // gate on the tall long side for 90/270
        return _processor.WantsCpuFrame(visibleWidth, visibleHeight);
    }

    /// <summary>Publisher hand-off: takes the lease unconditionally and releases it when nothing can consume it.</summary>
    public void Offer(in CameraFrameReadAccess lease, long frameVersion, CameraGpuPathTelemetry telemetry)
        => Enqueue(new Job(lease, default, default, false, frameVersion, 0, 0, telemetry));

    /// <summary>Owns the supplied GPU-only lease even when the worker is shutting down.</summary>
    public void Offer(in CameraD3D11FrameReadAccess lease, in CameraD3D11DeviceBinding binding, long frameVersion, CameraGpuPathTelemetry telemetry)
    {
        // Without a reader the GPU lease can never be consumed, so it is handed back at once.
        if (_gpuReader is null)
        {
            ReleaseGpu(lease);
            return;
        }
        Enqueue(new Job(default, lease, binding, true, frameVersion, 0, 0, telemetry));
    }

    /// <summary>Single replace-newest offer path for both residencies. Releases the displaced older job, or a rejected new one, with its retained lease.</summary>
    private void Enqueue(Job job)
    {
        ArgumentNullException.ThrowIfNull(job.Telemetry);
        // Taken before the lock so that queue latency includes any wait on the gate.
        long offered = Stopwatch.GetTimestamp();
        Job displaced = default;
        bool dropped = false;
        bool rejected;
        using (_gate.EnterScope())
        {
            // _stopping is checked under the gate, so Dispose either sees this job as pending or
            // this call sees the stop; it can never be both or neither.
            rejected = _stopping;
            if (!rejected)
            {
                dropped = _hasPending;
                if (dropped)
                {
                    displaced = _pending;
                }

                // _offers only grows, so each accepted job gets a unique sequence, for example 1,
                // 2, 3, and the later gap measures how many offers overtook it.
                _pending = job with { OfferedTimestamp = offered, OfferSequence = ++_offers };
                _hasPending = true;
                // An input is counted only when the job is accepted; a rejected offer records
                // nothing.
                job.Telemetry.RecordAiInput();
                // Several Sets before one wait collapse into a single wake-up, which is fine
                // because only one job is ever pending.
                _signal.Set();
            }
        }

        // A late offer after disposal must not pin a native buffer with no worker left to release it.
        if (rejected)
        {
            Release(job);
            return;
        }
        if (dropped)
        {
            // Release happens outside the gate, so a lease owner's exit path never runs while the
            // worker lock is held.
            displaced.Telemetry.RecordAiDrop();
            Release(displaced);
        }
    }

    private void Run()
    {
        do
        {
            // This wait has no timeout; a wake-up comes only from Offer or Dispose.
            _signal.WaitOne();

            while (TryTake(out Job job))
            {
                Process(job); // the job's CPU lease holds the pinned data/stride alive for the call
            }
        }
        while (!_stopping); // a Set that raced Dispose is answered here, never stranded
    }

    private bool TryTake(out Job job)
    {
        using (_gate.EnterScope())
        {
            // Once stopping, nothing more is handed out; Dispose takes any job left behind and
            // releases it.
            if (!_hasPending || _stopping)
            {
                job = default;
                return false;
            }

            job = _pending;
            _pending = default;
            _hasPending = false;
            return true;
        }
    }

    private void Process(in Job job)
    {
        long start = Stopwatch.GetTimestamp();
        // The decode/native rotation travels with its pixels.
        CameraFrameReadAccess lease = job.Lease;
        // The rotation is read before the finally block releases the CPU lease.
        VideoRotation rotation = job.Gpu ? job.GpuLease.Rotation : lease.Rotation;
        bool inferred;
        try
        {
            CameraCpuReadback pixels;
            if (job.Gpu)
            {
                if (!TryReadGpu(job, start, out pixels))
                {
                    return; // TryReadGpu already released the GPU lease
                }
                // The clock is restarted so the inference time excludes the GPU read, which is
                // recorded separately.
                start = Stopwatch.GetTimestamp();
            }
            else
            {
                pixels = new CameraCpuReadback(lease.Data, lease.Width, lease.Height, lease.Stride, lease.SurfaceDescriptor);
            }

            inferred = _processor.ProcessMask(
                pixels.Data, pixels.Width, pixels.Height, pixels.Stride, pixels.Surface, rotation, job.FrameVersion);
        }
        catch (Exception exception) // a model failure must not kill the worker or leak the lease
        {
            job.Telemetry.RecordAiFailure(exception);
            Trace.TraceWarning($"[CameraAiWorker] Inference failed: {exception.GetType().Name}: {exception.Message}");
            return;
        }
        finally
        {
            // GPU leases are skipped here because TryReadGpu has already released them on every
            // path.
            if (!job.Gpu)
            {
                lease = job.Lease;
                Release(lease);
            }
        }

        if (!inferred)
        {
            job.Telemetry.RecordAiSkipped();
            return;
        }

        long completed = Stopwatch.GetTimestamp();
        long newerOffers;
        using (_gate.EnterScope())
        {
            // If the job had sequence 5 and _offers is now 8, three newer offers arrived while it
            // waited or ran.
            newerOffers = _offers - job.OfferSequence; // read under the gate that guards _offers
        }

        job.Telemetry.RecordAiInference(completed - start, completed - job.OfferedTimestamp, newerOffers);
    }

    /// <summary>Always releases the GPU lease; a failed read is recorded on the telemetry.</summary>
    private bool TryReadGpu(in Job job, long start, out CameraCpuReadback pixels)
    {
        CameraD3D11FrameReadAccess lease = job.GpuLease;
        CameraD3D11DeviceBinding binding = job.Binding;
        string? detail = null;
        bool read;
        try
        {
            // The reader may rewrite the lease, so the updated copy is the one released.
            read = _gpuReader!.TryRead(ref lease, in binding, out pixels, out detail);
        }
        finally
        {
            ReleaseGpu(lease);
        }

        if (!read)
        {
            job.Telemetry.RecordAiGpuReadFailure(detail ?? "the frame could not be read");
            Trace.TraceWarning($"[CameraAiWorker] GPU frame not read for AI: {detail}");
            return false;
        }

        job.Telemetry.RecordAiGpuRead(Stopwatch.GetTimestamp() - start);
        return true;
    }

    private static void Release(in Job job)
    {
        if (job.Gpu)
        {
            ReleaseGpu(job.GpuLease);
        }
        else
        {
            Release(job.Lease);
        }
    }

    private static void Release(in CameraFrameReadAccess lease)
    {
        CameraFrameLeaseIdentity identity = lease.Identity;
        // A default lease has no owner or valid identity, so releasing it does nothing.
        if (lease.Owner is not null && identity.IsValid)
        {
            lease.Owner.ExitFrameRead(identity);
        }
    }

    private static void ReleaseGpu(in CameraD3D11FrameReadAccess lease)
    {
        CameraD3D11FrameLeaseIdentity identity = lease.Identity;
        if (lease.Owner is not null && identity.IsValid)
        {
            lease.Owner.ExitD3D11FrameRead(ref identity);
        }
    }

    public void Dispose()
    {
        // Only the first call goes on; repeated Dispose calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Job pending;
        bool hadPending;
        using (_gate.EnterScope())
        {
            // Set before reading _pending: once TryTake sees _stopping it stops hand-off,
            // so the job left here is the only leased reference that remains.
            _stopping = true;
            pending = _pending;
            hadPending = _hasPending;
            _pending = default;
            _hasPending = false;
        }

        if (hadPending)
        {
            pending.Telemetry.RecordAiDrop(); // no worker left to account for it
            Release(pending);
        }

        _signal.Set(); // wakes the worker so it sees _stopping and exits
        // The join returns after Run exits; any job it was processing has already released its own
        // lease.
        _thread.Join();
        // Dispose only once no thread can Set it again: an Offer that reaches the gate
        // after this point sees _stopping and never touches _signal.
        using (_gate.EnterScope())
        {
            _signal.Dispose();
        }

        // The reader is disposed last, after the worker thread that uses it has finished.
        _gpuReader?.Dispose();
    }
}
