/*
 * Holds NV12 camera frames in native memory and hands out fenced read leases over them. A
 * RawVideoFrame owns one buffer: a write copies into it only while it has no writer and no lease,
 * and each committed write advances a generation that readers must present to enter. Each lease is
 * recorded by token and generation in one of a fixed set of slots, and ExitFrameRead clears it by
 * the same identity. Dispose only marks the frame, and the buffer is freed once the last writer or
 * lease leaves. RawVideoFrameRing rotates writes over several frames, skipping the last published
 * one, and returns each written frame pinned inside a RawVideoFrameProducerLease until that lease
 * is disposed.
 */
using System.Diagnostics;
using System.Threading;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera;

/// <summary>
/// Thread-safe camera frame allocation. Multiple reader leases may be held
/// concurrently. A new geometry is a new allocation; tokens fence reader borrows.
/// </summary>
public sealed class RawVideoFrame : IDisposable,
    ICameraFrameOwnerLeaseSource,
    ICameraFrameLeaseSource,
    ICameraFrameLeaseOwner,
    ICameraPathTelemetrySource
{
    /// <summary>
    /// Caps leases of both kinds together; when every slot holds a token, TryEnterCore refuses the
    /// next lease.
    /// </summary>
    private const int MaxConcurrentReaders = 8;

    /// <summary>
    /// Shared by all instances, so each frame gets a distinct nonzero owner generation and
    /// ExitFrameRead can ignore identities issued by another frame.
    /// </summary>
    private static long s_nextOwnerGeneration;

    // Writes remain outside the lease lock so decode cannot block CPU/GPU or
    // preview release. Slot-owned frames and live owner pins prevent any
    // reallocation or final release while a writer can be active.
    private NativeFrameBuffer? _buffer;
    private readonly CameraGpuPathTelemetry _telemetry;
    /// <summary>
    /// Set by each committed write; later subtracted from Stopwatch.GetTimestamp, and a value of 0
    /// skips the capture-to-acquire record.
    /// </summary>
    private long _arrivalTimestamp;
    /// <summary>
    /// Reset by every committed write and set by the first consumer lease after it, so the ring can
    /// tell when a frame is overwritten unread.
    /// </summary>
    private bool _readObserved;
    private readonly Lock _leaseGate = new();
    /// <summary>
    /// These four arrays are parallel and indexed by lease slot; a token of 0 marks a free slot.
    /// </summary>
    private readonly long[] _activeLeaseTokens = new long[MaxConcurrentReaders];
    private readonly long[] _activeLeaseGenerations = new long[MaxConcurrentReaders];
    private readonly long[] _activeLeaseEnteredAt = new long[MaxConcurrentReaders];
    private readonly bool[] _activeLeaseIsProducer = new bool[MaxConcurrentReaders];
    private readonly long _ownerGeneration = NextNonZero(ref s_nextOwnerGeneration);
    private long _nextLeaseToken;
    /// <summary>
    /// Stays 0 until the first committed write, and TryEnterCore rejects versions of 0 or less, so
    /// no lease exists before data does.
    /// </summary>
    private long _bufferGeneration;
    private int _activeReadLeaseCount;
    private bool _writeInProgress;
    private bool _disposeRequested;
    private bool _buffersReleased;
    public volatile bool HasData;
    public volatile int FrameNumber;
    public volatile bool IsFullRange;
    public volatile bool IsBt709;
    public long PtsNs;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int BufferSize { get; private set; }

    /// <summary>
    /// Native NV12 frame buffer pointer for zero-copy access.
    /// Layout: Y plane (Width × Height) followed by UV interleaved plane.
    /// </summary>
    internal IntPtr Data
    {
        // Reads the field once, so a concurrent release yields either the old pointer or
        // IntPtr.Zero, never a torn value.
        get
        {
            NativeFrameBuffer? buffer = Volatile.Read(ref _buffer);
            return buffer?.Pointer ?? IntPtr.Zero;
        }
    }

    /// <summary>
    /// Callers pass this value to TryEnterFrameRead; it changes only on a committed write.
    /// </summary>
    public long FrameVersion
    {
        get
        {
            using Lock.Scope scope = _leaseGate.EnterScope();
            return _bufferGeneration;
        }
    }

    internal int ActiveReadLeaseCount
    {
        get
        {
            using Lock.Scope scope = _leaseGate.EnterScope();
            return _activeReadLeaseCount;
        }
    }

    internal bool BuffersReleased
    {
        get
        {
            using Lock.Scope scope = _leaseGate.EnterScope();
            return _buffersReleased;
        }
    }

    internal bool WasConsumed
    {
        get
        {
            using Lock.Scope scope = _leaseGate.EnterScope();
            return _readObserved;
        }
    }

    public CameraGpuPathTelemetry GpuTelemetry => _telemetry;

    /// <summary>
    /// Create a frame buffer with the specified dimensions.
    /// </summary>
    /// <param name="width">Frame width in pixels (must be positive)</param>
    /// <param name="height">Frame height in pixels (must be positive)</param>
    public RawVideoFrame(int width, int height, CameraGpuPathTelemetry? telemetry = null)
    {
        _telemetry = telemetry ?? new CameraGpuPathTelemetry();
        Resize(width, height);
    }

    /// <summary>
    /// Re-allocate the buffer for a new resolution. No-op if dimensions unchanged.
    /// </summary>
    public void Resize(int width, int height)
    {
        // Arguments are checked before taking the lock, so bad sizes throw even on a disposed
        // frame.
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));

        using Lock.Scope scope = _leaseGate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposeRequested, this);

        // The first call from the constructor never matches, because Width and Height start at 0.
        if (Width == width && Height == height && _buffer is not null)
            return;

        // New geometry is a new allocation generation. Readers from the old
        // generation are exhausted before the old native buffer may be freed.
        if (_activeReadLeaseCount != 0 || _writeInProgress)
            throw new InvalidOperationException(
                "Cannot resize a camera frame while its buffer is leased.");

        // Frees the old buffer at once, which is only allowed because the check above proved it
        // has no writer or lease; the flag is cleared because a new buffer follows.
        ReleaseBufferUnderLock();
        _buffersReleased = false;

        Width = width;
        Height = height;
        // For 1920×1080 this gives 1920*1080*3 = 6,220,800, halved to 3,110,400 bytes: a
        // 2,073,600-byte Y plane plus a 1,036,800-byte UV plane. checked throws before the
        // division if the product overflows int.
        BufferSize = checked(width * height * 3) / 2; // YUV420 bi-planar

        Volatile.Write(ref _buffer, new NativeFrameBuffer(BufferSize));
        // Readers are refused until a write fills the new buffer.
        HasData = false;
    }

    /// <summary>
    /// Copy NV12 frame data from native pointers. Handles linesize > width (padding).
    /// </summary>
    /// <param name="yData">Native pointer to Y plane data</param>
    /// <param name="yLinesize">Y plane stride in bytes (may be greater than Width)</param>
    /// <param name="uvData">Native pointer to interleaved UV plane data</param>
    /// <param name="uvLinesize">UV plane stride in bytes (may be greater than Width)</param>
    public unsafe bool TryCopyFromNV12(byte* yData, int yLinesize, byte* uvData, int uvLinesize, long arrivalTimestamp = 0)
    {
        NativeFrameBuffer? buffer;
        // Claims the single writer role under the lock and captures the buffer so the copy itself
        // runs unlocked. It is refused while any lease, including a producer pin, is held, so
        // readers never see a half-written frame.
        using (Lock.Scope scope = _leaseGate.EnterScope())
        {
            if (_buffer is null || _disposeRequested || _writeInProgress ||
                _activeReadLeaseCount != 0)
            {
                return false;
            }

            _writeInProgress = true;
            buffer = _buffer;
        }

        bool committed = false;
        try
        {
            byte* dstPtr = (byte*)buffer.Pointer;
            // Destination rows are exactly Width bytes, so source padding beyond Width is dropped.
            int dstStride = Width;
            int h = Height;

            // Copy Y plane row by row (linesize may be > width due to alignment)
            if (yLinesize == dstStride)
            {
                // No padding, single memcpy
                Buffer.MemoryCopy(yData, dstPtr, dstStride * h, dstStride * h);
            }
            else
            {
                // Row-by-row copy to handle padding
                for (int row = 0; row < h; row++)
                {
                    // Copies Width bytes from each padded source row into the packed destination
                    // row.
                    Buffer.MemoryCopy(
                        yData + row * yLinesize,
                        dstPtr + row * dstStride,
                        dstStride,
                        dstStride);
                }
            }

            // Copy UV plane (half height, interleaved U&V) row by row
            byte* dstUvPtr = dstPtr + dstStride * h;
            // The UV plane has half the rows, each still Width bytes of interleaved U and V pairs;
            // for 1080 rows that is 540 rows.
            int uvH = h / 2;

            if (uvLinesize == dstStride)
            {
                // No padding, single memcpy
                Buffer.MemoryCopy(uvData, dstUvPtr, dstStride * uvH, dstStride * uvH);
            }
            else
            {
                // Row-by-row copy to handle padding
                for (int row = 0; row < uvH; row++)
                {
                    Buffer.MemoryCopy(
                        uvData + row * uvLinesize,
                        dstUvPtr + row * dstStride,
                        dstStride,
                        dstStride);
                }
            }
            // Set only after both planes are copied, so an exception during the copy commits
            // nothing.
            committed = true;
            return true;
        }
        finally
        {
            using Lock.Scope scope = _leaseGate.EnterScope();
            // Always clears the writer flag, even when the copy throws.
            _writeInProgress = false;
            if (committed)
            {
                // A new generation makes any lease request still holding the previous FrameVersion
                // fail, instead of reading the newer pixels.
                _bufferGeneration = NextNonZero(ref _bufferGeneration);
                _arrivalTimestamp = arrivalTimestamp;
                _readObserved = false;
                HasData = true;
                FrameNumber++;
            }
            // If Dispose was requested while the copy ran, the buffer is freed here, once the
            // writer has left.
            TryReleaseBufferUnderLock();
        }
    }

    /// <summary>
    /// Admit a reader lease. Multiple readers may run concurrently.
    /// </summary>
    public bool TryEnterFrameRead(
        long expectedFrameVersion,
        out CameraFrameReadAccess access)
    {
        // Consumer lease: counts toward reader telemetry and marks the frame as consumed.
        return TryEnterCore(expectedFrameVersion, producerPin: false,
            out access);
    }

    public bool TryEnterOwnerFrameRead(
        long expectedFrameVersion,
        out CameraFrameReadAccess access)
    {
        // Producer pin: blocks writes and release like any lease, but records no telemetry.
        return TryEnterCore(expectedFrameVersion, producerPin: true, out access);
    }

    private bool TryEnterCore(
        long expectedFrameVersion,
        bool producerPin,
        out CameraFrameReadAccess access)
    {
        using var scope = _leaseGate.EnterScope();
        // The expected version must equal the current generation, so a reader that read
        // FrameVersion before a newer write is refused. Requests are also refused during a write,
        // after Dispose, and before any data.
        if (expectedFrameVersion <= 0 ||
            expectedFrameVersion != _bufferGeneration || _disposeRequested ||
            _buffersReleased || _writeInProgress || !HasData ||
            _buffer is null)
        {
            access = default;
            return false;
        }

        int slot = FindFreeAdmissionUnderLock();
        if (slot < 0)
        {
            access = default;
            return false;
        }

        // Tokens are never 0, because 0 marks a free slot.
        long token = NextNonZero(ref _nextLeaseToken);
        long now = Stopwatch.GetTimestamp();
        _activeLeaseTokens[slot] = token;
        // Stored so ExitFrameRead matches both token and generation before freeing the slot.
        _activeLeaseGenerations[slot] = _bufferGeneration;
        _activeLeaseEnteredAt[slot] = now;
        _activeLeaseIsProducer[slot] = producerPin;
        _activeReadLeaseCount++;

        // Producer pins gate resource lifetime only; telemetry is recorded for
        // consumer leases only.
        if (!producerPin && _telemetry is { } telemetry)
        {
            telemetry.ObserveConcurrentReaders(
                CountConsumerLeasesUnderLock());
            // Only the first consumer lease after a write records capture-to-acquire time.
            if (!_readObserved)
            {
                _readObserved = true;
                if (_arrivalTimestamp > 0)
                {
                    telemetry.RecordCaptureToAcquire(
                        now - _arrivalTimestamp);
                }
            }
        }
        // ResourceSlot is always 0 for this type, and ExitFrameRead rejects any other value.
        var identity = new CameraFrameLeaseIdentity(
            token, _ownerGeneration, ResourceSlot: 0, _bufferGeneration);
        // Stride equals Width because the buffer rows are packed by TryCopyFromNV12.
        access = new CameraFrameReadAccess(
            _buffer.Pointer, Width, Height, Width, PtsNs,
            _bufferGeneration,
            VideoSurfaceDescriptor.CreateNv12Srgb(IsFullRange, IsBt709),
            this, identity)
        {
            Timing = CameraFrameTiming.ArrivalOnly(
                PtsNs, _arrivalTimestamp, _ownerGeneration)
        };
        return true;
    }

    public void ExitFrameRead(in CameraFrameLeaseIdentity identity)
    {
        using var scope = _leaseGate.EnterScope();
        // An identity from another frame is ignored without error.
        if (identity.OwnerGeneration != _ownerGeneration ||
            identity.ResourceSlot != 0)
        {
            return;
        }

        // An unknown or already-cleared token matches no slot, so a second exit with the same
        // identity changes nothing.
        for (int i = 0; i < _activeLeaseTokens.Length; i++)
        {
            if (_activeLeaseTokens[i] == identity.LeaseToken &&
                _activeLeaseGenerations[i] == identity.ResourceGeneration)
            {
                if (!_activeLeaseIsProducer[i])
                {
                    // Hold time is recorded for consumer leases only, measured from admission to
                    // exit.
                    long heldTicks = Stopwatch.GetTimestamp() -
                        _activeLeaseEnteredAt[i];
                    _telemetry?.RecordLeaseHold(heldTicks);
                }

                _activeLeaseTokens[i] = 0;
                _activeLeaseGenerations[i] = 0;
                _activeLeaseEnteredAt[i] = 0;
                _activeLeaseIsProducer[i] = false;
                _activeReadLeaseCount--;

                // The last lease to leave a disposed frame frees its buffer.
                TryReleaseBufferUnderLock();
                return;
            }
        }
    }

    public void Dispose()
    {
        using var scope = _leaseGate.EnterScope();
        // Disposal is idempotent and only marks the frame, so a leased buffer stays valid until
        // its leases exit.
        if (_disposeRequested)
            return;

        _disposeRequested = true;
        HasData = false;
        TryReleaseBufferUnderLock();
    }

    // Counts consumer leases only; producer pins are excluded. Caller must
    // hold _leaseGate.
    private int CountConsumerLeasesUnderLock()
    {
        int count = 0;
        for (int i = 0; i < _activeLeaseTokens.Length; i++)
        {
            if (_activeLeaseTokens[i] != 0 && !_activeLeaseIsProducer[i])
                count++;
        }
        return count;
    }

    internal bool IsUnleased
    {
        get
        {
            using Lock.Scope scope = _leaseGate.EnterScope();
            return !_writeInProgress && _activeReadLeaseCount == 0;
        }
    }

    /// <summary>
    /// Durably retire an idle allocation so its ring slot can be reused for a
    /// new generation. Returns false while a writer or reader borrow remains.
    /// </summary>
    internal bool TryRetireIfUnleased()
    {
        using Lock.Scope scope = _leaseGate.EnterScope();
        // A frame already disposed counts as retired, so the ring can replace it.
        if (_disposeRequested) return true;
        if (_writeInProgress || _activeReadLeaseCount != 0) return false;
        _disposeRequested = true;
        HasData = false;
        TryReleaseBufferUnderLock();
        return true;
    }

    // Caller must hold _leaseGate. Returns a free lease slot, or -1 when all
    // MaxConcurrentReaders slots are in use.
    private int FindFreeAdmissionUnderLock()
    {
        for (int i = 0; i < _activeLeaseTokens.Length; i++)
        {
            if (_activeLeaseTokens[i] == 0)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Frees only after disposal was requested and no writer or lease remains. Every path that ends
    /// a borrow calls this, so the last one out performs the release.
    /// </summary>
    private void TryReleaseBufferUnderLock()
    {
        if (!_disposeRequested || _writeInProgress || _activeReadLeaseCount != 0)
            return;

        ReleaseBufferUnderLock();
        _buffersReleased = true;
    }

    private void ReleaseBufferUnderLock()
    {
        NativeFrameBuffer? buffer = _buffer;
        // The field is cleared before the buffer is disposed, so Data returns IntPtr.Zero rather
        // than a freed pointer.
        Volatile.Write(ref _buffer, null);
        buffer?.Dispose();
    }

    /// <summary>
    /// Skips 0 so it can keep marking free or absent values; only an increment from -1 reaches 0,
    /// and that case takes a second step to 1.
    /// </summary>
    private static long NextNonZero(ref long value)
    {
        long current = Interlocked.Increment(ref value);
        if (current == 0)
            current = Interlocked.Increment(ref value);
        return current;
    }

    /// <summary>
    /// The explicit interface member forwards to the public method, so both paths share one lock
    /// and the same checks.
    /// </summary>
    void ICameraFrameLeaseOwner.ExitFrameRead(in CameraFrameLeaseIdentity identity)
    {
        ExitFrameRead(identity);
    }
}

/// <summary>
/// Pairs a written frame with the owner pin that keeps its buffer alive. Dispose returns the pin
/// through its owner; a default instance has no owner and does nothing, and repeated disposal finds
/// no matching slot.
/// </summary>
internal readonly struct RawVideoFrameProducerLease : IDisposable
{
    private readonly CameraFrameReadAccess _bufferPin;

    internal RawVideoFrameProducerLease(
        RawVideoFrame frame,
        in CameraFrameReadAccess bufferPin)
    {
        Frame = frame;
        _bufferPin = bufferPin;
    }

    internal RawVideoFrame Frame { get; }

    public void Dispose()
    {
        CameraFrameLeaseIdentity identity = _bufferPin.Identity;
        if (_bufferPin.Owner is not null && identity.IsValid)
            _bufferPin.Owner.ExitFrameRead(identity);
    }
}

/// <summary>
/// Holds at least two frames and picks a writable one per write. Pass 0 reuses a slot whose frame
/// already has the requested size; pass 1 retires an idle mismatched frame, or fills an empty slot,
/// with a new allocation.
/// </summary>
internal sealed class RawVideoFrameRing : IDisposable
{
    private readonly RawVideoFrame?[] _slots;
    private readonly bool[] _slotWrites;
    private readonly CameraGpuPathTelemetry _telemetry;
    private int _nextWriteSlot;
    private bool _disposed;
    private readonly Lock _gate = new();
    // Slot of the most recently published frame (-1 = none); it is skipped by
    // the next writes.
    private int _publishedSlot = -1;

    internal RawVideoFrameRing(
        int slotCount = 4,
        CameraGpuPathTelemetry? telemetry = null)
    {
        // At least one slot besides the published one is required, or no write could ever be
        // admitted.
        if (slotCount < 2)
            throw new ArgumentOutOfRangeException(nameof(slotCount));
        _slots = new RawVideoFrame?[slotCount];
        _slotWrites = new bool[slotCount];
        _telemetry = telemetry ?? new CameraGpuPathTelemetry();
    }

    /// <summary>
    /// Read from the shared telemetry, which also collects drops recorded by frames that use the
    /// same instance.
    /// </summary>
    internal long DroppedWrites => _telemetry.Snapshot().Ledger.AdmissionDrops;

    internal int AllocatedSlotCount
    {
        get
        {
            using Lock.Scope scope = _gate.EnterScope();
            int count = 0;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] is not null) count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Uses the same skip rules as TryWriteNv12, but only tests without reserving, so a later write
    /// may still be dropped.
    /// </summary>
    internal bool HasWritableSlot()
    {
        using Lock.Scope scope = _gate.EnterScope();
        if (_disposed) return false;
        for (int i = 0; i < _slots.Length; i++)
        {
            if (i == _publishedSlot || _slotWrites[i]) continue;
            RawVideoFrame? frame = _slots[i];
            // Unallocated slots count as writable, matching TryWriteNv12's
            // dimension search (any mismatched slot can be replaced).
            if (frame is null || frame.IsUnleased) return true;
        }
        return false;
    }

    internal unsafe bool TryWriteNv12(
        byte* yData,
        int yStride,
        byte* uvData,
        int uvStride,
        int width,
        int height,
        long ptsNs,
        bool isFullRange,
        bool isBt709,
        long arrivalTimestamp,
        out RawVideoFrameProducerLease producerLease)
    {
        producerLease = default;
        // Even sizes are required for 4:2:0 chroma, and each stride must cover a full row of Width
        // bytes.
        if (yData == null || uvData == null || width <= 0 || height <= 0 ||
            (width & 1) != 0 || (height & 1) != 0 ||
            yStride < width || uvStride < width)
        {
            return false;
        }

        int firstSlot;
        using (Lock.Scope scope = _gate.EnterScope())
        {
            if (_disposed) return false;
            // The start slot is read once; the lock is then taken per slot, so other threads can
            // change slots between checks.
            firstSlot = _nextWriteSlot;
        }
        for (int pass = 0; pass < 2; pass++)
        {
            for (int offset = 0; offset < _slots.Length; offset++)
            {
                // With 4 slots and firstSlot 3, slots are tried in the order 3, 0, 1, 2.
                int index = (firstSlot + offset) % _slots.Length;
                RawVideoFrame target;
                using (Lock.Scope scope = _gate.EnterScope())
                {
                    if (_disposed) return false;
                    // Skips the slot most recently handed out and any slot another writer has
                    // reserved.
                    if (index == _publishedSlot || _slotWrites[index])
                    {
                        continue;
                    }

                    RawVideoFrame? existing = _slots[index];
                    bool dimensionsMatch = existing is not null
                        && existing.Width == width
                        && existing.Height == height;
                    // Pass 0 consumes only the next ready slot of the current
                    // topology. Pass 1 may reshape or replace an idle slot.
                    if ((pass == 0) != dimensionsMatch) continue;

                    if (!dimensionsMatch)
                    {
                        // A frame still being read or written is left alone. A retired frame keeps
                        // its buffer until its outstanding leases exit.
                        if (existing is not null && !existing.TryRetireIfUnleased())
                        {
                            continue;
                        }
                        existing = new RawVideoFrame(width, height, _telemetry);
                        _slots[index] = existing;
                        _telemetry.RecordRingAllocation(ResidentBytesUnderLock());
                    }
                    else if (existing!.HasData && !existing.WasConsumed)
                    {
                        _telemetry.RecordUnconsumedFrame();
                    }
                    // Reserves the slot so concurrent writers skip it; the finally below clears
                    // the reservation on every path.
                    _slotWrites[index] = true;
                    target = existing;
                }

                try
                {
                    // The copy runs outside the ring lock; it fails when readers still hold this
                    // frame, and the loop moves on to the next slot.
                    if (!target.TryCopyFromNV12(yData, yStride, uvData,
                            uvStride, arrivalTimestamp))
                    {
                        continue;
                    }
                    // Metadata is set after the copy and before the pin is taken, so the first
                    // lease already carries it.
                    target.PtsNs = ptsNs;
                    target.IsFullRange = isFullRange;
                    target.IsBt709 = isBt709;
                    // The owner pin blocks further writes and release of this frame until the
                    // producer lease is disposed. It fails if another write changed the version in
                    // between.
                    if (!target.TryEnterOwnerFrameRead(target.FrameVersion,
                            out CameraFrameReadAccess bufferPin))
                    {
                        continue;
                    }

                    using Lock.Scope scope = _gate.EnterScope();
                    // If the ring was disposed or the slot replaced during the unlocked copy, the
                    // pin is handed back and the write reports failure.
                    if (_disposed || !ReferenceEquals(_slots[index], target))
                    {
                        CameraFrameLeaseIdentity abandonedIdentity =
                            bufferPin.Identity;
                        bufferPin.Owner.ExitFrameRead(abandonedIdentity);
                        return false;
                    }
                    _publishedSlot = index;
                    // The next write starts after the slot just published.
                    _nextWriteSlot = (index + 1) % _slots.Length;
                    CameraFrameTiming timing = bufferPin.Timing;
                    _telemetry.RecordFrameTiming(ref timing);
                    producerLease = new RawVideoFrameProducerLease(target,
                        in bufferPin);
                    return true;
                }
                finally
                {
                    using Lock.Scope scope = _gate.EnterScope();
                    _slotWrites[index] = false;
                }
            }
        }

        // Reached only when neither pass admitted a write, for example when every slot is
        // published, reserved or still leased.
        _telemetry.RecordAdmissionDrop();
        return false;
    }

    private long ResidentBytesUnderLock()
    {
        long total = 0;
        foreach (RawVideoFrame? frame in _slots)
        {
            if (frame is not null) total += frame.BufferSize;
        }
        return total;
    }

    public void Dispose()
    {
        using var scope = _gate.EnterScope();
        if (_disposed) return;
        _disposed = true;
        // Each frame is disposed, but any frame still under lease keeps its buffer until those
        // leases exit.
        _publishedSlot = -1;
        for (int i = 0; i < _slots.Length; i++)
        {
            _slots[i]?.Dispose();
            _slots[i] = null;
        }
        _telemetry.RecordRingReleased();
    }
}
