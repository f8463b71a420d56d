/*
 * Keeps a fixed ring of VAAPI encoder surfaces for the compositor thread. Each surface is mapped
 * writable as DRM PRIME and wrapped in a bi-planar GPU render target from the backend. TryRender
 * draws an SKImage into the next slot that can be exclusively leased and hands the lease out as an
 * OwnedAvFrame. Any exception quarantines the pool: its native objects are handed to
 * NativeResourceQuarantine, and further rendering or disposal throws. VaapiProgramGpuInputFactory
 * chooses between building or claiming a pool and returning null so the caller uses CPU readback.
 * Its Input pairs a sink reservation with a render and commit.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Shared;
using CallaVia.Studio.Shared.FFmpeg;
using FFmpeg.AutoGen;
using SkiaSharp;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

internal sealed class VaapiGpuFramePool : IDisposable
{
    /// <summary>
    /// Ten surfaces, so at most ten frames can be leased out to the sink or encoder at once.
    /// </summary>
    internal const int Capacity = 10;

    private readonly IDmaBufBiPlanarRenderTargetBackend _backend;
    private readonly Slot[] _slots = new Slot[Capacity];
    /// <summary>
    /// Captured at construction, so the constructing thread is the only one allowed to use or
    /// dispose the pool.
    /// </summary>
    private readonly int _ownerThread = Environment.CurrentManagedThreadId;
    private readonly OutputColorPlan _colorPlan;
    private readonly FfmpegHdr10ColorContract? _hdrContract;
    private unsafe AVBufferRef* _framesContext;
    private int _nextSlot;
    private bool _disposed;
    private Exception? _failure;

    // Not thread-safe: use and dispose on the compositor/graphics thread.
    internal unsafe VaapiGpuFramePool(
        AVBufferRef* framesContext, int width, int height,
        IDmaBufBiPlanarRenderTargetBackend backend,
        OutputColorPlan? colorPlan = null)
    {
        ArgumentNullException.ThrowIfNull(backend);
        _backend = backend;
        _colorPlan = colorPlan ?? OutputColorPlan.Resolve(null);
        HardwareFrameUpload.ValidateVaapiContext(
            framesContext, width, height, _colorPlan.EncoderSurface);
        Hdr10OutputSettings? hdr = _colorPlan.Hdr10Output;
        if (hdr is not null)
            _hdrContract = FfmpegHdr10ColorContract
                .Create(_colorPlan.EncoderSurface, hdr.Metadata);
        try
        {
            // The pool holds its own reference. The caller's frames reference is neither consumed
            // nor released here.
            _framesContext = ffmpeg.av_buffer_ref(framesContext);
            if (_framesContext is null)
                throw new OutOfMemoryException(
                    "Could not retain the VAAPI frames context.");

            for (int slotIndex = 0; slotIndex < Capacity; slotIndex++)
            {
                var slot = new Slot();
                _slots[slotIndex] = slot;
                InitializeSlot(slot, width, height);
                for (int prior = 0; prior < slotIndex; prior++)
                {
                    // For VAAPI frames data[3] holds the surface ID. Each new slot is compared
                    // with all earlier ones, 45 comparisons for ten slots, so no surface is
                    // shared.
                    if (_slots[prior].Frame->data[3] == slot.Frame->data[3])
                        throw new InvalidOperationException(
                            "The VAAPI allocator returned an already occupied surface.");
                }
            }
        }
        catch (DmaBufGpuCompletionException ex)
        {
            // A GPU completion failure is quarantined instead of rolled back, so the native
            // objects are not released.
            Quarantine(ex);
            throw;
        }
        catch (Exception first)
        {
            try
            {
                // Other failures release whatever slots were built. Null slots from a partial loop
                // are skipped in ReleaseResources.
                ReleaseResources();
            }
            catch (Exception rollback)
            {
                // When rollback also fails, both exceptions are kept and the pool is quarantined,
                // so the native objects are left retained rather than partly freed.
                var aggregate = new AggregateException(
                    "VAAPI pool initialization and rollback both failed.",
                    first,
                    rollback);
                Quarantine(aggregate);
                throw aggregate;
            }
            throw;
        }
    }

    internal bool TryRender(SKImage source, out OwnedAvFrame? frame)
    {
        frame = null;
        ArgumentNullException.ThrowIfNull(source);
        VerifyOwner();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Once quarantined, the pool refuses all further rendering and reports the first failure
        // as the inner exception.
        if (_failure is not null)
            throw new InvalidOperationException(
                "The VAAPI pool is quarantined.", _failure);
        try { return RenderAvailableSlot(source, out frame); }
        catch (Exception ex)
        {
            Quarantine(ex);
            throw;
        }
    }

    private unsafe bool RenderAvailableSlot(
        SKImage source, out OwnedAvFrame? frame)
    {
        frame = null;
        for (int offset = 0; offset < Capacity; offset++)
        {
            // The search starts after the last slot used. For example, if _nextSlot is 8 and slots
            // 8 and 9 are leased, slot 0 is used and _nextSlot becomes 1.
            int index = (_nextSlot + offset) % Capacity;
            Slot slot = _slots[index];
            // Slots whose lease cannot be taken exclusively against their reference baseline are
            // skipped. If all ten are skipped, the method returns false and frame stays null.
            if (!slot.Leases.TryRentExclusive(
                    slot.Frame, slot.ReferenceBaseline, out OwnedAvFrame owned))
                continue;
            try
            {
                slot.Target.Render(source);
                frame = owned;
                _nextSlot = (index + 1) % Capacity;
                return true;
            }
            catch (Exception render)
            {
                // The pool is quarantined before the lease is released, so a failing release still
                // leaves it marked.
                Quarantine(render);
                try { owned.Dispose(); }
                catch (Exception release)
                {
                    throw new AggregateException(
                        "VAAPI rendering and submission release both failed.",
                        render, release);
                }
                throw;
            }
        }
        return false;
    }

    private unsafe void InitializeSlot(
        Slot slot, int width, int height)
    {
        slot.Frame = ffmpeg.av_frame_alloc();
        slot.Mapped = ffmpeg.av_frame_alloc();
        if (slot.Frame is null || slot.Mapped is null)
            throw new OutOfMemoryException(
                "Could not allocate VAAPI surface mapping headers.");

        int result = ffmpeg.av_hwframe_get_buffer(
            _framesContext, slot.Frame, 0);
        if (result < 0)
            throw new InvalidOperationException(
                $"av_hwframe_get_buffer(VAAPI output) failed: {result}.");
        // The allocated surface must match the encoder pool exactly: VAAPI format, requested size
        // and the same frames context data.
        if (slot.Frame->format != (int)AVPixelFormat.AV_PIX_FMT_VAAPI
            || slot.Frame->width != width
            || slot.Frame->height != height
            || slot.Frame->hw_frames_ctx is null
            || slot.Frame->hw_frames_ctx->data != _framesContext->data)
            throw new InvalidOperationException(
                "The VAAPI allocator changed the exact encoder pool or visible geometry.");

        // Color metadata is applied before mapping, so the exported frame and render target see
        // the final values.
        ApplyFrameColor(slot.Frame);
        // References held by the bare frame before mapping, used to check the mapping's effect
        // below.
        int frameOnly = AvFrameSurfaceReferences.CaptureReferenceBaseline(slot.Frame);
        slot.Mapped->format = (int)AVPixelFormat.AV_PIX_FMT_DRM_PRIME;
        result = ffmpeg.av_hwframe_map(
            slot.Mapped, slot.Frame, HwFrameMapWrite | HwFrameMapDirect);
        CheckMapResult(result);
        if (!VaapiDrmInterop.TryDescribeMappedForOutput(
                slot.Mapped, width, height, _colorPlan.EncoderSurface,
                0, out DmaBufFrameDescriptor descriptor, out VaapiFrameRejection rejection))
            throw new NotSupportedException(
                $"The VAAPI exporter returned an unsupported {_colorPlan.EncoderSurface.PixelFormat} layout: {rejection}.");
        slot.ReferenceBaseline = AvFrameSurfaceReferences.CaptureReferenceBaseline(slot.Frame);
        // The mapping must add exactly one surface reference. If the frame alone holds 1, the
        // baseline must be 2. Leases and disposal later compare against this baseline.
        if (slot.ReferenceBaseline != frameOnly + 1)
            throw new NotSupportedException(
                "The direct DRM mapping did not retain exactly one VAAPI surface reference.");
        slot.Target = _backend.CreateBiPlanarRenderTarget(descriptor, _colorPlan);
    }

    // libavutil's AV_HWFRAME_MAP_WRITE and AV_HWFRAME_MAP_DIRECT, which the bindings do not name.
    private const int HwFrameMapWrite = 1 << 1;
    private const int HwFrameMapDirect = 1 << 3;

    private unsafe void ApplyFrameColor(AVFrame* frame)
    {
        if (_hdrContract is not null)
        {
            _hdrContract.Apply(frame);
            return;
        }
        SoftwareYuvColorContract.SdrBt709Limited.Apply(frame);
    }

    internal static void CheckMapResult(int result)
    {
        if (result >= 0) return;
        // Errno 38 and invalid-argument results throw NotSupportedException. The factory treats
        // that as a fallback to CPU upload when GPU input is not required.
        if (result == FfmpegErrorCodes.FromErrno(38)
            || result == FfmpegErrorCodes.InvalidArgument)
            throw new NotSupportedException(
                $"Direct writable VAAPI DRM PRIME export is unavailable: {result}.");
        if (result == FfmpegErrorCodes.OutOfMemory)
            throw new OutOfMemoryException(
                "The VAAPI DRM PRIME exporter could not allocate its mapping.");
        throw new InvalidOperationException(
            $"Direct writable VAAPI DRM PRIME export failed: {result}.");
    }

    public unsafe void Dispose()
    {
        VerifyOwner();
        if (_disposed) return;
        // A quarantined pool is never released here. Disposal throws and the native objects stay
        // retained.
        if (_failure is not null)
            throw new InvalidOperationException(
                "The VAAPI pool is retained after a GPU failure.", _failure);
        foreach (Slot? slot in _slots)
        {
            // Every slot must be idle with only pool references. Otherwise disposal throws without
            // releasing anything, so it can be retried after the references drain.
            if (slot is not null && (!slot.Leases.IsIdle
                || !AvFrameSurfaceReferences.HasOnlyPoolReferences(
                    slot.Frame, slot.ReferenceBaseline)))
                throw new InvalidOperationException(
                    "VAAPI pool disposal requires all submission and native encoder references to drain.");
        }
        try
        {
            ReleaseResources();
            _disposed = true;
        }
        catch (Exception ex)
        {
            Quarantine(ex);
            throw;
        }
    }

    private void VerifyOwner()
    {
        // Access from the wrong thread quarantines the pool as well as throwing, so it is unusable
        // afterwards.
        if (Environment.CurrentManagedThreadId != _ownerThread)
        {
            var error = new InvalidOperationException(
                "VAAPI render targets must be accessed on their graphics owner thread.");
            Quarantine(error);
            throw error;
        }
    }

    private unsafe void ReleaseResources()
    {
        // Slots are released last to first, and the frames context only after them, since every
        // slot's surfaces come from it.
        for (int slotIndex = _slots.Length - 1; slotIndex >= 0; slotIndex--)
        {
            _slots[slotIndex]?.Dispose();
            _slots[slotIndex] = null!;
        }
        if (_framesContext is not null)
        {
            AVBufferRef* context = _framesContext;
            ffmpeg.av_buffer_unref(&context);
            _framesContext = null;
        }
    }

    private void Quarantine(Exception failure)
    {
        Interlocked.CompareExchange(ref _failure, failure, null);
        // The error is logged only when Retain reports that it took the pool. The first failure is
        // kept either way.
        if (NativeResourceQuarantine.Retain(
                this, failure, "VaapiFramePool"))
            DiagnosticsLogger.Error(
                nameof(VaapiGpuFramePool),
                $"FATAL: VAAPI native surface/map/render target owners retained until process exit: {failure}");
    }

    private sealed class Slot : IDisposable
    {
        internal unsafe AVFrame* Frame;
        internal unsafe AVFrame* Mapped;
        internal IGpuBiPlanarRenderTarget? Target;
        internal readonly OwnedAvFrame.LeaseSource Leases = new();
        internal int ReferenceBaseline;

        public unsafe void Dispose()
        {
            // The render target goes first, then the DRM mapping, then the VAAPI frame it
            // references, and the lease source last.
            Target?.Dispose();
            Target = null;
            fixed (AVFrame** pointer = &Mapped)
                ffmpeg.av_frame_free(pointer);
            Mapped = null;
            fixed (AVFrame** pointer = &Frame)
                ffmpeg.av_frame_free(pointer);
            Frame = null;
            Leases.Dispose();
        }
    }
}

internal sealed class VaapiProgramGpuInputFactory : ProgramGpuInputFactory
{
    private readonly VaapiEncoderPreparation? _prepared;
    private readonly OutputColorPlan _colorPlan;

    internal unsafe VaapiProgramGpuInputFactory(
        AVBufferRef* frames, int width, int height,
        VaapiEncoderPreparation? prepared = null,
        OutputColorPlan? colorPlan = null)
        : base(ValidatePreparation(frames, prepared, colorPlan), width, height)
    {
        _prepared = prepared;
        _colorPlan = colorPlan ?? OutputColorPlan.Resolve(null);
    }

    /// <summary>
    /// GPU input is mandatory with a prepared pool or an HDR plan. Those paths throw instead of
    /// falling back to CPU.
    /// </summary>
    internal override bool RequiresGpuInput => _prepared is not null || _colorPlan.IsHdr;

    private static unsafe AVBufferRef* ValidatePreparation(
        AVBufferRef* frames,
        VaapiEncoderPreparation? prepared,
        OutputColorPlan? colorPlan)
    {
        OutputColorPlan plan = colorPlan ?? OutputColorPlan.Resolve(null);
        // HDR10 can only use a prepared pool, and a prepared pool must carry the same color plan
        // as this factory.
        if (plan.IsHdr && prepared is null)
            throw new NotSupportedException("VAAPI HDR10 requires the exact preflight render pool.");
        if (prepared is not null && prepared.ColorPlan != plan)
            throw new InvalidOperationException("The VAAPI input factory cannot change its prepared color identity.");
        return frames;
    }

    internal override unsafe IProgramFrameGpuInput? TryCreateInput(
        ICompositorBackend backend, IProgramGpuFrameSink sink)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(sink);
        if (backend is not IDmaBufBiPlanarRenderTargetBackend targetBackend)
        {
            // A backend without DMA-BUF bi-planar targets gives null, meaning CPU readback, unless
            // GPU input is mandatory.
            if (_prepared is not null || _colorPlan.IsHdr)
                throw new NotSupportedException(
                    "The prepared VAAPI backend lost its bi-planar target capability.");
            DiagnosticsLogger.Warn(nameof(VaapiProgramGpuInputFactory),
                "VAAPI GPU input is unavailable on this compositor backend; using explicit CPU readback/upload.");
            return null;
        }

        // A null result throws when GPU input is mandatory and otherwise gives the CPU path.
        AVBufferRef* frames = RetainFrames();
        if (frames is null)
        {
            if (RequiresGpuInput) throw new ObjectDisposedException(
                nameof(VaapiProgramGpuInputFactory));
            return null;
        }

        try
        {
            VaapiGpuFramePool pool = _prepared is null
                ? new VaapiGpuFramePool(
                    frames, Width, Height, targetBackend, _colorPlan)
                : _prepared.ClaimPool(
                    backend, frames, Width, Height, _colorPlan);
            try
            {
                return new Input(this, pool, sink);
            }
            catch
            {
                // If wrapping fails, the pool just created or claimed is disposed, so it is not
                // left without an owner.
                pool.Dispose();
                throw;
            }
        }
        catch (NotSupportedException ex) when (_prepared is null && !_colorPlan.IsHdr)
        {
            DiagnosticsLogger.Warn(
                nameof(VaapiProgramGpuInputFactory),
                $"VAAPI surface export/import is unavailable; using explicit CPU readback/upload: {ex}");
            return null;
        }
        finally { ffmpeg.av_buffer_unref(&frames); }
    }

    private sealed class Input : IProgramFrameGpuInput
    {
        private readonly VaapiProgramGpuInputFactory _epoch;
        private readonly VaapiGpuFramePool _pool;
        private readonly IProgramGpuFrameSink _sink;
        private bool _disposed;
        private readonly int _ownerThread = Environment.CurrentManagedThreadId;

        internal Input(
            VaapiProgramGpuInputFactory epoch, VaapiGpuFramePool pool,
            IProgramGpuFrameSink sink)
        {
            _epoch = epoch;
            _pool = pool;
            _sink = sink;
        }

        public ProgramFrameReservation TryReserveProgramFrame(
            long captureTimestampNs, ProgramFrameSpan programSpan)
        {
            CheckAccess();
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Once the factory epoch is no longer alive, a default reservation is returned instead
            // of asking the sink.
            if (!_epoch.IsAlive()) return default;
            ProgramFrameAdmission.ValidateClosedSpan(captureTimestampNs, programSpan);
            return _sink.TryReserveProgramGpuFrame(_epoch, captureTimestampNs, programSpan);
        }

        public bool TryEncodeProgramFrame(
            SKImage source, ProgramFrameReservation reservation)
        {
            // An invalid reservation returns false without being cancelled.
            if (!reservation.IsValid) return false;
            OwnedAvFrame? frame = null;
            bool submitted = false;
            try
            {
                CheckAccess();
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (!_pool.TryRender(source, out frame)) return false;
                submitted = true;
                // Once rendering succeeds, the sink decides what happens to the reservation. frame
                // is passed by ref so the sink can take it, and whatever is left in it is disposed
                // in the finally, which returns the slot lease.
                return _sink.CommitReservedProgramGpuFrame(reservation, ref frame);
            }
            finally
            {
                // A reservation is cancelled when rendering is not reached, finds no free slot or
                // throws.
                if (!submitted) reservation.Cancel();
                frame?.Dispose();
            }
        }

        public void Dispose()
        {
            CheckAccess();
            if (_disposed) return;
            // If pool disposal throws, for example while references are still draining, _disposed
            // stays false and Dispose can be retried.
            _pool.Dispose();
            _disposed = true;
        }

        private void CheckAccess()
        {
            if (Environment.CurrentManagedThreadId != _ownerThread)
                throw new InvalidOperationException(
                    "GPU input requires its render owner thread.");
        }
    }
}
