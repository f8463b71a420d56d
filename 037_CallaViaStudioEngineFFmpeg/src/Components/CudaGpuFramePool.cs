/*
 * Keeps ten CUDA encoder surfaces allocated from one retained FFmpeg frames context and lends them
 * out one lease per surface, taking slots in turn. The constructor takes its own reference on the
 * context, then allocates, checks and color-tags each surface. If any step fails, it releases
 * everything it built. TryRent, ValidateDisposal and Dispose must run on the constructing thread.
 * Disposal is refused while any lease or native reference remains. The first failure of rollback
 * or release is stored and rethrown by later calls, and the pool is handed to the compositor
 * quarantine instead of being freed.
 */
using System.Runtime.ExceptionServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>
/// Fixed surface pool bound to one exact FFmpeg CUDA device and frames context.
/// Capacity, format, dimensions and allocation never mutate after construction.
/// </summary>
internal sealed unsafe class CudaGpuFramePool : IDisposable
{
    /// <summary>
    /// The rent search and the release loop both walk exactly this many slots.
    /// </summary>
    internal const int Capacity = 10;

    /// <summary>
    /// The pool's own reference on the frames context, dropped last in ReleaseResources. Every
    /// surface is allocated from it and must report the same data pointer.
    /// </summary>
    private AVBufferRef* _frames;
    private readonly Slot[] _slots = new Slot[Capacity];
    /// <summary>
    /// The slot where the next rent search begins. It moves one past the slot just rented, so
    /// leases rotate across all surfaces instead of always starting at slot 0.
    /// </summary>
    private int _nextSlot;
    private bool _disposed;
    /// <summary>
    /// Captured at construction; CheckAccess compares every guarded call against it.
    /// </summary>
    private readonly int _ownerThread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Once set by RetainFailure, TryRent and ValidateDisposal rethrow it, so a pool whose rollback
    /// or release failed cannot be used again.
    /// </summary>
    private ExceptionDispatchInfo? _failure;
    private readonly FfmpegHdr10ColorContract? _hdrContract;
    /// <summary>
    /// The minimum line size required of both planes. For width 1920, SDR needs at least 1920 bytes
    /// per row and HDR needs 3840.
    /// </summary>
    private readonly int _rowBytes;

    internal CudaGpuFramePool(
        AVBufferRef* frames,
        int width,
        int height,
        Hdr10OutputSettings? hdr10Output = null)
    {
        OutputColorPlan colorPlan = OutputColorPlan.Resolve(hdr10Output);
        // Runs before any reference is taken, so an exception here leaves nothing to roll back.
        HardwareFrameUpload.ValidateCudaContext(frames, width, height, colorPlan.EncoderSurface);
        // The checked multiply throws OverflowException instead of wrapping for an extreme width.
        _rowBytes = checked(width * (colorPlan.IsHdr ? 2 : 1));
        // The HDR contract exists only when HDR settings are given; otherwise InitializeSlot
        // writes BT.709 limited-range tags instead.
        if (hdr10Output is not null)
        {
            _hdrContract = FfmpegHdr10ColorContract.Create(
                colorPlan.EncoderSurface,
                hdr10Output.Metadata);
        }

        try
        {
            // The caller keeps its own reference; this one keeps the context alive for as long as
            // the pool holds surfaces.
            _frames = ffmpeg.av_buffer_ref(frames);
            if (_frames is null) throw new OutOfMemoryException("Could not retain the encoder CUDA frames context.");

            for (int index = 0; index < Capacity; index++)
            {
                Slot slot = new();
                // The slot is stored before InitializeSlot, so a half-built slot is still freed by
                // ReleaseResources if initialization throws.
                _slots[index] = slot;
                InitializeSlot(slot, width, height);
                // Two slots reporting the same first-plane pointer would mean one surface is
                // leased twice, so a duplicate aborts construction.
                for (int prior = 0; prior < index; prior++)
                {
                    if (_slots[prior].Frame->data[0] == slot.Frame->data[0])
                        throw new InvalidOperationException("The CUDA allocator returned an already occupied surface.");
                }
            }
        }
        catch (Exception failure)
        {
            // If rollback itself throws, both exceptions are aggregated, retained as the pool's
            // failure, and the pool is quarantined.
            try
            {
                ReleaseResources();
            }
            catch (Exception cleanupFailure)
            {
                throw RetainFailure(new AggregateException(
                    "CUDA pool initialization and rollback failed.",
                    failure,
                    cleanupFailure));
            }
            // Rollback succeeded, so the original exception is rethrown with its stack intact.
            throw;
        }
    }

    /// <summary>
    /// Returns false rather than throwing when every slot is already leased.
    /// </summary>
    internal bool TryRent(out OwnedAvFrame frame)
    {
        frame = default;
        CheckAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        _failure?.Throw();

        for (int offset = 0; offset < Capacity; offset++)
        {
            // The search wraps around the array. For _nextSlot 8 it tries slots 8, 9, 0, 1 and so
            // on up to 7.
            int index = (_nextSlot + offset) % Capacity;
            Slot slot = _slots[index];
            if (slot.Leases.TryRentExclusive(slot.Frame, 1, out frame))
            {
                _nextSlot = (index + 1) % Capacity;
                return true;
            }
        }
        return false;
    }

    private void InitializeSlot(Slot slot, int width, int height)
    {
        slot.Frame = ffmpeg.av_frame_alloc();
        if (slot.Frame is null) throw new OutOfMemoryException("Could not allocate a CUDA surface header.");

        // Allocates from the pool's retained context, not the caller's pointer.
        int result = ffmpeg.av_hwframe_get_buffer(_frames, slot.Frame, 0);
        if (result < 0)
            throw new InvalidOperationException($"av_hwframe_get_buffer(CUDA pool) failed: {result}.");

        AVFrame* frame = slot.Frame;
        // Rejects any surface that is not a CUDA frame of the requested size from this exact
        // context, lacks either plane, has a row shorter than _rowBytes, or whose reference
        // baseline is not 1.
        if (frame->format != (int)AVPixelFormat.AV_PIX_FMT_CUDA ||
            frame->width != width ||
            frame->height != height ||
            frame->hw_frames_ctx is null ||
            frame->hw_frames_ctx->data != _frames->data ||
            frame->data[0] is null ||
            frame->data[1] is null ||
            frame->linesize[0] < _rowBytes ||
            frame->linesize[1] < _rowBytes ||
            AvFrameSurfaceReferences.CaptureReferenceBaseline(frame) != 1)
        {
            throw new InvalidOperationException(
                "The CUDA allocator did not return an exclusive bi-planar surface from the exact encoder context.");
        }

        if (_hdrContract is not null)
        {
            _hdrContract.Apply(frame);
        }
        else
        {
            frame->color_primaries = AVColorPrimaries.AVCOL_PRI_BT709;
            frame->color_trc = AVColorTransferCharacteristic.AVCOL_TRC_BT709;
            frame->colorspace = AVColorSpace.AVCOL_SPC_BT709;
            frame->color_range = AVColorRange.AVCOL_RANGE_MPEG;
            frame->chroma_location = AVChromaLocation.AVCHROMA_LOC_LEFT;
        }
        // Leases is created last, so a slot that failed validation has null Leases, which
        // Slot.Dispose tolerates.
        slot.Leases = new OwnedAvFrame.LeaseSource();
    }

    /// <summary>
    /// ValidateDisposal throws while references remain, leaving the pool intact so Dispose can be
    /// called again. _disposed is set only after a successful release, and a release failure is
    /// retained and quarantined.
    /// </summary>
    public void Dispose()
    {
        CheckAccess();
        if (_disposed) return;
        ValidateDisposal();
        try
        {
            ReleaseResources();
            _disposed = true;
        }
        catch (Exception failure) { throw RetainFailure(failure); }
    }

    /// <summary>
    /// Internal so Input can confirm that every lease and native reference has drained before it
    /// disposes the transfer. Null slots are skipped.
    /// </summary>
    internal void ValidateDisposal()
    {
        CheckAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        _failure?.Throw();
        foreach (Slot? slot in _slots)
        {
            if (slot is null) continue;
            if (!slot.Leases.IsIdle ||
                !AvFrameSurfaceReferences.HasOnlyPoolReferences(slot.Frame, 1))
            {
                throw new InvalidOperationException(
                    "CUDA pool disposal requires all transfer, submission and native encoder references to drain.");
            }
        }
    }

    private void ReleaseResources()
    {
        // Slots are freed in reverse allocation order, and the context reference is dropped only
        // afterwards. Nulling each entry makes a repeated call skip it.
        for (int index = Capacity - 1; index >= 0; index--)
        {
            _slots[index]?.Dispose();
            _slots[index] = null!;
        }
        // av_buffer_unref takes a pointer to the pointer and clears it, so a local copy is passed
        // and the field is cleared explicitly.
        AVBufferRef* frames = _frames;
        ffmpeg.av_buffer_unref(&frames);
        _frames = null;
    }

    private void CheckAccess()
    {
        if (Environment.CurrentManagedThreadId != _ownerThread)
        {
            throw new InvalidOperationException(
                "CUDA pool admission and cleanup require the creating thread.");
        }
    }

    /// <summary>
    /// Keeps only the first failure. Later calls return that first exception, not the one passed
    /// in, after registering the pool with the quarantine.
    /// </summary>
    private Exception RetainFailure(Exception failure)
    {
        _failure ??= ExceptionDispatchInfo.Capture(failure);
        CompositorResourceQuarantine.Retain(this, _failure.SourceException);
        return _failure.SourceException;
    }

    private sealed class Slot : IDisposable
    {
        internal AVFrame* Frame;
        internal OwnedAvFrame.LeaseSource Leases = null!;

        public void Dispose()
        {
            // Leases is disposed before the frame header is freed; the null-conditional covers a
            // slot whose initialization threw.
            Leases?.Dispose();
            Leases = null!;
            AVFrame* frame = Frame;
            ffmpeg.av_frame_free(&frame);
            Frame = null;
        }
    }
}
