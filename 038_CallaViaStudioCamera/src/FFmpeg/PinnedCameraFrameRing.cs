/*
 * Passes a fixed ring of native CPU frame buffers between one camera producer and several readers,
 * all under one lock. Open sizes the buffers and stamps a new owner generation. The producer
 * claims a slot with TryBeginWrite, fills it, and calls Publish or AbortWrite. Readers lease a
 * published frame by its version through TryEnterRead or TryEnterProducerRead and must return the
 * lease identity to ExitRead. CloseAdmission and Dispose stop new work, and after Dispose the
 * buffers are freed only when the last write and lease have ended. Telemetry receives drops,
 * latencies and memory figures.
 */
using System.Threading;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// Publish and AbortWrite accept this only while its token, slot and owner generation all match the
/// ring's current write.
/// </summary>
internal readonly record struct PinnedCameraWriteAccess(
    nint Data,
    int Capacity,
    int ResourceSlot,
    long LeaseToken,
    long OwnerGeneration);

internal sealed class PinnedCameraFrameRing : IDisposable, ICameraFrameLifetimeDiagnosticsSource
{
    /// <summary>
    /// These are static, so owner generations and frame versions are unique across all rings. Zero
    /// is reserved to mean none.
    /// </summary>
    private static long s_nextOwnerGeneration;
    private static long s_nextFrameVersion;

    private readonly NativeFrameBuffer?[] _buffers;
    /// <summary>
    /// A nonzero count keeps the slot from being chosen for writing.
    /// </summary>
    private readonly int[] _slotReaderCounts;
    private readonly long[] _slotGenerations;
    /// <summary>
    /// This holds the storage generation in force when the slot was last sized or stamped. A
    /// mismatch with _storageGeneration marks stale memory in the diagnostics.
    /// </summary>
    private readonly long[] _slotStorageGenerations;
    private readonly int[] _widths;
    private readonly int[] _heights;
    private readonly int[] _strides;
    private readonly long[] _ptsNs;
    private readonly long[] _frameVersions;
    private readonly VideoSurfaceDescriptor[] _surfaces;
    private readonly long[] _arrivalTimestamps;
    private readonly CameraFrameTiming[] _timings;
    private readonly bool[] _slotRead;
    /// <summary>
    /// These lease arrays run in parallel and are indexed by admission. A token of 0 marks a free
    /// admission, so maxConcurrentReaders caps how many leases can be open at once.
    /// </summary>
    private readonly long[] _activeLeaseTokens;
    private readonly int[] _activeLeaseSlots;
    private readonly long[] _activeLeaseGenerations;
    private readonly long[] _activeLeaseEnteredAt;
    private readonly bool[] _activeLeaseIsProducer;
    private readonly CameraGpuPathTelemetry _telemetry;
    private readonly Lock _gate = new();
    private int _bufferSize;
    private long _storageGeneration;
    /// <summary>
    /// A value of -1 means there is no readable front frame.
    /// </summary>
    private int _frontSlot = -1;
    private int _activeWriteSlot = -1;
    private int _nextWriteSlot;
    private int _activeReadLeaseCount;
    private long _ownerGeneration;
    private long _nextResourceGeneration;
    private long _nextReadLeaseToken;
    private long _nextWriteToken;
    private long _activeWriteToken;
    private bool _admissionOpen;
    private bool _disposeRequested;
    /// <summary>
    /// This starts true because no buffers exist until Open.
    /// </summary>
    private bool _buffersReleased = true;

    public PinnedCameraFrameRing(
        int slotCount = 4,
        int maxConcurrentReaders = 8,
        CameraGpuPathTelemetry? telemetry = null)
    {
        // At least two slots are needed so one can be written while another stays the front frame.
        if (slotCount < 2) throw new ArgumentOutOfRangeException(nameof(slotCount));
        if (maxConcurrentReaders <= 0) throw new ArgumentOutOfRangeException(nameof(maxConcurrentReaders));
        _buffers = new NativeFrameBuffer[slotCount];
        _slotReaderCounts = new int[slotCount];
        _slotGenerations = new long[slotCount];
        _slotStorageGenerations = new long[slotCount];
        _widths = new int[slotCount];
        _heights = new int[slotCount];
        _strides = new int[slotCount];
        _ptsNs = new long[slotCount];
        _frameVersions = new long[slotCount];
        _surfaces = new VideoSurfaceDescriptor[slotCount];
        _arrivalTimestamps = new long[slotCount];
        _timings = new CameraFrameTiming[slotCount];
        _slotRead = new bool[slotCount];
        _activeLeaseTokens = new long[maxConcurrentReaders];
        _activeLeaseSlots = new int[maxConcurrentReaders];
        _activeLeaseGenerations = new long[maxConcurrentReaders];
        _activeLeaseEnteredAt = new long[maxConcurrentReaders];
        _activeLeaseIsProducer = new bool[maxConcurrentReaders];
        // A value of -1 marks that a free admission refers to no slot.
        Array.Fill(_activeLeaseSlots, -1);
        _telemetry = telemetry ?? new CameraGpuPathTelemetry();
        _telemetry.RegisterFrameLifetimeSource(this);
    }

    bool ICameraFrameLifetimeDiagnosticsSource.LifetimeDiagnosticsComplete
    {
        get
        {
            lock (_gate) return _disposeRequested && _buffersReleased;
        }
    }

    /// <summary>
    /// Retained counts all resident buffer bytes. Blocked counts bytes from an older storage
    /// generation, or all bytes once disposal is requested. For example, after Dispose with 4 slots
    /// of 1,000 bytes and one slot leased, the result is retained 4,000, blocked 4,000 and one
    /// blocked resource.
    /// </summary>
    CameraFrameLifetimeSnapshot ICameraFrameLifetimeDiagnosticsSource.CaptureFrameLifetime(long now)
    {
        lock (_gate)
        {
            long retained = 0;
            long blocked = 0;
            var blockedResources = 0;
            for (var slot = 0; slot < _buffers.Length; slot++)
            {
                var bytes = _buffers[slot]?.Length ?? 0;
                retained += bytes;
                if (bytes == 0 || (!_disposeRequested && _slotStorageGenerations[slot] == _storageGeneration)) continue;
                blocked += bytes;
                if (_slotReaderCounts[slot] != 0 || _activeWriteSlot == slot) blockedResources++;
            }
            var oldestLeaseMs = 0.0;
            for (var lease = 0; lease < _activeLeaseTokens.Length; lease++)
            {
                if (_activeLeaseTokens[lease] == 0) continue;
                // Reports the age of the oldest open lease, clamped at zero.
                oldestLeaseMs = Math.Max(oldestLeaseMs, Math.Max(
                    0,
                    System.Diagnostics.Stopwatch.GetElapsedTime(_activeLeaseEnteredAt[lease], now).TotalMilliseconds));
            }

            return new CameraFrameLifetimeSnapshot(
                retained,
                blocked,
                OldGenerationGpuFrameSlots: 0,
                blockedResources,
                _activeReadLeaseCount,
                oldestLeaseMs,
                !_buffersReleased ? 1 : 0,
                !_buffersReleased && _disposeRequested ? 1 : 0);
        }
    }

    internal CameraGpuPathTelemetry Telemetry => _telemetry;

    internal long FrameVersion
    {
        get
        {
            // Returns 0 when no frame is readable. Readers pass the returned value to
            // TryEnterRead.
            lock (_gate) return _frontSlot >= 0 ? _frameVersions[_frontSlot] : 0;
        }
    }

    internal int ActiveReadLeaseCount
    {
        get
        {
            lock (_gate) return _activeReadLeaseCount;
        }
    }

    internal bool BuffersReleased
    {
        get
        {
            lock (_gate) return _buffersReleased;
        }
    }

    /// <summary>
    /// Requires that no lease or write is still open from a previous session. The new storage
    /// generation and cleared versions hide old frames. The new owner generation makes older write
    /// accesses and lease identities fail their checks.
    /// </summary>
    internal void Open(int bufferSize)
    {
        if (bufferSize <= 0) throw new ArgumentOutOfRangeException(nameof(bufferSize));
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            if (_activeReadLeaseCount != 0 || _activeWriteToken != 0) throw new InvalidOperationException("Cannot open a camera ring before the previous session drains.");
            NextNonZero(ref _storageGeneration);
            // The buffers are reallocated when the size changed, when they were released, or when
            // a single slot was resized to another size.
            if (_bufferSize != bufferSize || _buffersReleased || !AllSlotsSizedUnderLock(bufferSize))
                AllocateBuffersUnderLock(bufferSize);
            _ownerGeneration = NextNonZero(ref s_nextOwnerGeneration);
            _nextResourceGeneration = 0;
            Array.Fill(_slotStorageGenerations, _storageGeneration);
            Array.Clear(_frameVersions);
            Array.Clear(_slotGenerations);
            _frontSlot = -1;
            _nextWriteSlot = 0;
            _admissionOpen = true;
        }
    }

    /// <summary>
    /// Returns false and records an admission drop when admission is closed, disposal is requested,
    /// a write is already active, or every slot is either the front frame or leased.
    /// </summary>
    internal bool TryBeginWrite(int requiredBytes, out PinnedCameraWriteAccess access)
    {
        using var scope = _gate.EnterScope();
        if (!_admissionOpen || _disposeRequested || _activeWriteToken != 0)
        {
            access = default;
            _telemetry.RecordAdmissionDrop();
            return false;
        }
        // With no readers, every buffer is reallocated at once, and the front frame is dropped
        // because its memory is gone. With readers, only the target size changes, and each slot is
        // resized when it is next chosen for writing, so leased buffers of the old size stay
        // valid.
        if (_bufferSize != requiredBytes)
        {
            NextNonZero(ref _storageGeneration);
            if (_activeReadLeaseCount == 0)
            {
                AllocateBuffersUnderLock(requiredBytes);
                _frontSlot = -1;
            }
            else
            {
                _bufferSize = requiredBytes;
            }
        }
        var slot = FindWritableSlotUnderLock();
        if (slot < 0)
        {
            access = default;
            _telemetry.RecordAdmissionDrop();
            return false;
        }
        // Overwriting a published frame that no consumer read is counted as unconsumed.
        if (_frameVersions[slot] != 0 && !_slotRead[slot]) _telemetry.RecordUnconsumedFrame();
        if (_buffers[slot]?.Length != _bufferSize) ResizeSlotUnderLock(slot);
        _slotStorageGenerations[slot] = _storageGeneration;
        var token = NextNonZero(ref _nextWriteToken);
        // Zeroing the version keeps readers from finding this slot while it is being written.
        _frameVersions[slot] = 0;
        _slotGenerations[slot] = 0;
        _activeWriteToken = token;
        _activeWriteSlot = slot;
        access = new(_buffers[slot]!.Pointer, _bufferSize, slot, token, _ownerGeneration);
        return true;
    }

    internal bool Publish(
        in PinnedCameraWriteAccess write,
        int width,
        int height,
        int stride,
        long ptsNs,
        VideoSurfaceDescriptor surfaceDescriptor,
        long arrivalTimestamp,
        CameraFrameTiming timing = default)
    {
        using var scope = _gate.EnterScope();
        // The bytes required by the width, height, stride and descriptor must fit in the capacity
        // of the write access.
        if (!IsActiveWriteUnderLock(write) ||
            !CpuVideoFrameLayout.TryGetRequiredBytes(width, height, stride, surfaceDescriptor, out var required) ||
            required > write.Capacity)
        {
            _telemetry.RecordRejectedFrame(CameraFrameRejection.PublishRejected);
            return false;
        }

        var slot = write.ResourceSlot;
        var generation = NextNonZero(ref _nextResourceGeneration);
        var version = NextNonZero(ref s_nextFrameVersion);
        _slotGenerations[slot] = generation;
        _widths[slot] = width;
        _heights[slot] = height;
        _strides[slot] = stride;
        _ptsNs[slot] = ptsNs;
        _frameVersions[slot] = version;
        _surfaces[slot] = surfaceDescriptor;
        _arrivalTimestamps[slot] = arrivalTimestamp;
        // Timing that is not valid is replaced with arrival-only timing. In both cases the publish
        // time is stamped.
        _timings[slot] = (timing.IsValid
            ? timing
            : CameraFrameTiming.ArrivalOnly(ptsNs, arrivalTimestamp, _ownerGeneration)).PublishedAt(
            System.Diagnostics.Stopwatch.GetTimestamp());
        _slotRead[slot] = false;
        // The write is ended before the admission check, so a write that finishes after
        // CloseAdmission or Dispose still frees its slot and can let the buffers be released. Such
        // a frame never becomes the front.
        _activeWriteToken = 0;
        _activeWriteSlot = -1;
        // The next search starts after this slot, so with 4 slots, slot 3 wraps to 0.
        _nextWriteSlot = (slot + 1) % _buffers.Length;
        if (!_admissionOpen || _disposeRequested)
        {
            _telemetry.RecordAdmissionDrop();
            TryReleaseBuffersUnderLock();
            return false;
        }
        _frontSlot = slot;
        _telemetry.RecordFrameTiming(_timings[slot]);
        return true;
    }

    internal void AbortWrite(in PinnedCameraWriteAccess write)
    {
        lock (_gate)
        {
            // Stale or repeated aborts are ignored. The aborted slot keeps version 0 and so stays
            // unreadable.
            if (!IsActiveWriteUnderLock(write)) return;
            _activeWriteToken = 0;
            _activeWriteSlot = -1;
            TryReleaseBuffersUnderLock();
        }
    }

    internal bool TryEnterRead(long expectedFrameVersion, out PinnedCameraFrameReadAccess access) =>
        TryEnterReadCore(expectedFrameVersion, producerRead: false, out access);

    internal bool TryEnterProducerRead(long expectedFrameVersion, out PinnedCameraFrameReadAccess access) =>
        TryEnterReadCore(expectedFrameVersion, producerRead: true, out access);

    /// <summary>
    /// Producer reads share the lease accounting, but they skip the consumer telemetry and do not
    /// mark the frame as read.
    /// </summary>
    private bool TryEnterReadCore(
        long expectedFrameVersion,
        bool producerRead,
        out PinnedCameraFrameReadAccess access)
    {
        using var scope = _gate.EnterScope();
        if (expectedFrameVersion <= 0 || !_admissionOpen || _disposeRequested || _frontSlot < 0)
        {
            access = default;
            return false;
        }
        // The version is searched across all slots, so an older frame can still be leased until
        // its slot is overwritten.
        var slot = FindFrameSlotUnderLock(expectedFrameVersion);
        if (slot < 0 || _activeWriteSlot == slot || _buffers[slot] is null) { access = default; return false; }
        var admission = FindFreeReadAdmissionUnderLock();
        if (admission < 0) { access = default; return false; }
        var token = NextNonZero(ref _nextReadLeaseToken);
        var generation = _slotGenerations[slot];
        var enteredAt = System.Diagnostics.Stopwatch.GetTimestamp();
        _activeLeaseTokens[admission] = token;
        _activeLeaseSlots[admission] = slot;
        _activeLeaseGenerations[admission] = generation;
        _activeLeaseEnteredAt[admission] = enteredAt;
        _activeLeaseIsProducer[admission] = producerRead;
        // This count keeps FindWritableSlotUnderLock away from the slot until ExitRead.
        _slotReaderCounts[slot]++;
        _activeReadLeaseCount++;
        if (!producerRead)
        {
            _telemetry.ObserveConcurrentReaders(CountConsumerLeasesUnderLock());
            // Capture-to-acquire latency is recorded only for the first consumer read of each
            // frame.
            if (!_slotRead[slot])
            {
                _slotRead[slot] = true;
                if (_arrivalTimestamps[slot] > 0)
                    _telemetry.RecordCaptureToAcquire(enteredAt - _arrivalTimestamps[slot]);
            }
        }
        // ExitRead requires the token, slot and resource generation of this identity to match, and
        // the owner generation to match the current session.
        var identity = new PinnedCameraFrameLeaseIdentity(token, _ownerGeneration, slot, generation);
        access = new(
            _buffers[slot]!.Pointer,
            _widths[slot],
            _heights[slot],
            _strides[slot],
            _ptsNs[slot],
            _frameVersions[slot],
            _surfaces[slot],
            identity) { Timing = _timings[slot] };
        return true;
    }

    internal void ExitRead(in PinnedCameraFrameLeaseIdentity identity)
    {
        lock (_gate)
        {
            // Identities from an earlier session, or tokens no longer active, are ignored, so a
            // repeated ExitRead cannot decrement the counts twice.
            if (identity.OwnerGeneration != _ownerGeneration ||
                identity.ResourceSlot < 0 ||
                identity.ResourceSlot >= _buffers.Length) return;
            for (var admission = 0; admission < _activeLeaseTokens.Length; admission++)
            {
                if (_activeLeaseTokens[admission] != identity.LeaseToken ||
                    _activeLeaseSlots[admission] != identity.ResourceSlot ||
                    _activeLeaseGenerations[admission] != identity.ResourceGeneration) continue;
                if (!_activeLeaseIsProducer[admission])
                    _telemetry.RecordLeaseHold(System.Diagnostics.Stopwatch.GetTimestamp() - _activeLeaseEnteredAt[admission]);
                _activeLeaseTokens[admission] = 0;
                _activeLeaseSlots[admission] = -1;
                _activeLeaseGenerations[admission] = 0;
                _activeLeaseEnteredAt[admission] = 0;
                _activeLeaseIsProducer[admission] = false;
                _slotReaderCounts[identity.ResourceSlot]--;
                _activeReadLeaseCount--;
                // If disposal is pending and this was the last lease, the buffers are freed here.
                TryReleaseBuffersUnderLock();
                return;
            }
        }
    }

    /// <summary>
    /// Stops new writes and reads but keeps the buffers and open leases, so a later Open can reuse
    /// the memory.
    /// </summary>
    internal void CloseAdmission()
    {
        lock (_gate)
        {
            _admissionOpen = false;
            _frontSlot = -1;
        }
    }

    /// <summary>
    /// Repeated calls do nothing. If a lease or write is still open, the buffers are freed later by
    /// ExitRead, Publish or AbortWrite.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposeRequested) return;
            _disposeRequested = true;
            _admissionOpen = false;
            _frontSlot = -1;
            TryReleaseBuffersUnderLock();
        }
    }

    private int CountConsumerLeasesUnderLock()
    {
        var count = 0;
        for (var lease = 0; lease < _activeLeaseTokens.Length; lease++)
            if (_activeLeaseTokens[lease] != 0 && !_activeLeaseIsProducer[lease]) count++;
        return count;
    }

    /// <summary>
    /// Scans from _nextWriteSlot and skips the front slot and any leased slot. For example, with 4
    /// slots, next slot 2, front slot 2 and slot 3 leased, slot 0 is returned.
    /// </summary>
    private int FindWritableSlotUnderLock()
    {
        for (var offset = 0; offset < _buffers.Length; offset++)
        {
            var slot = (_nextWriteSlot + offset) % _buffers.Length;
            if (slot != _frontSlot && _slotReaderCounts[slot] == 0) return slot;
        }
        return -1;
    }

    /// <summary>
    /// The scan starts at the front slot, so the newest frame is checked first. Callers guarantee
    /// that _frontSlot is not negative.
    /// </summary>
    private int FindFrameSlotUnderLock(long expectedFrameVersion)
    {
        for (var offset = 0; offset < _frameVersions.Length; offset++)
        {
            var slot = (_frontSlot + offset) % _frameVersions.Length;
            if (_frameVersions[slot] == expectedFrameVersion) return slot;
        }
        return -1;
    }

    private int FindFreeReadAdmissionUnderLock()
    {
        for (var index = 0; index < _activeLeaseTokens.Length; index++)
            if (_activeLeaseTokens[index] == 0) return index;
        return -1;
    }

    private bool IsActiveWriteUnderLock(in PinnedCameraWriteAccess write) =>
        write.OwnerGeneration == _ownerGeneration &&
        write.LeaseToken == _activeWriteToken &&
        write.ResourceSlot == _activeWriteSlot;

    /// <summary>
    /// If any allocation throws, the partial set is freed, so the ring is left released rather than
    /// half-sized.
    /// </summary>
    private void AllocateBuffersUnderLock(int bufferSize)
    {
        if (bufferSize <= 0) throw new ArgumentOutOfRangeException(nameof(bufferSize));
        if (_activeReadLeaseCount != 0 || _activeWriteToken != 0) throw new InvalidOperationException("Cannot resize a camera ring while its buffers are leased.");
        ReleaseBuffersUnderLock();
        try
        {
            for (var slot = 0; slot < _buffers.Length; slot++)
            {
                _buffers[slot] = new(bufferSize);
                _slotStorageGenerations[slot] = _storageGeneration;
            }
            _bufferSize = bufferSize;
            _buffersReleased = false;
            // The long cast keeps the total from overflowing. For example, 4 slots of 1,000,000
            // bytes records 4,000,000.
            _telemetry.RecordRingAllocation((long)bufferSize * _buffers.Length);
        }
        catch
        {
            ReleaseBuffersUnderLock();
            throw;
        }
    }

    /// <summary>
    /// Clears the slot's frame metadata and replaces its buffer at the current target size. The
    /// recorded total is the bytes actually resident, which may mix sizes.
    /// </summary>
    private void ResizeSlotUnderLock(int slot)
    {
        _buffers[slot]?.Dispose();
        _buffers[slot] = null;
        _frameVersions[slot] = 0;
        _slotGenerations[slot] = 0;
        _arrivalTimestamps[slot] = 0;
        _slotRead[slot] = false;
        _buffers[slot] = new(_bufferSize);
        _slotStorageGenerations[slot] = _storageGeneration;
        _buffersReleased = false;
        _telemetry.RecordRingAllocation(
            ResidentBytesUnderLock());
    }

    private bool AllSlotsSizedUnderLock(int bufferSize)
    {
        foreach (var buffer in _buffers)
            if (buffer?.Length != bufferSize) return false;
        return true;
    }

    private long ResidentBytesUnderLock()
    {
        long total = 0;
        foreach (var buffer in _buffers) total += buffer?.Length ?? 0;
        return total;
    }

    private void TryReleaseBuffersUnderLock()
    {
        if (!_disposeRequested || _activeReadLeaseCount != 0 || _activeWriteToken != 0) return;
        ReleaseBuffersUnderLock();
    }

    /// <summary>
    /// Reader counts are also reset here. The release is recorded only if buffers were allocated,
    /// so repeated calls record it once.
    /// </summary>
    private void ReleaseBuffersUnderLock()
    {
        for (var slot = 0; slot < _buffers.Length; slot++)
        {
            _buffers[slot]?.Dispose();
            _buffers[slot] = null;
            _slotReaderCounts[slot] = 0;
            _slotGenerations[slot] = 0;
            _slotStorageGenerations[slot] = 0;
            _frameVersions[slot] = 0;
            _arrivalTimestamps[slot] = 0;
            _slotRead[slot] = false;
        }
        var wasAllocated = !_buffersReleased;
        _bufferSize = 0;
        _buffersReleased = true;
        if (wasAllocated) _telemetry.RecordRingReleased();
    }

    /// <summary>
    /// Zero is skipped so that it can keep meaning none, even after a counter wraps around.
    /// </summary>
    private static long NextNonZero(ref long value)
    {
        var next = Interlocked.Increment(ref value);
        if (next == 0) next = Interlocked.Increment(ref value);
        return next;
    }
}
