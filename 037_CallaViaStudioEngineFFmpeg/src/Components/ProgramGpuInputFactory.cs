/*
 * Base for Program encoder GPU inputs. It keeps its own reference to the encoder's hardware frames
 * pool, and subclasses build one input per job from further references that RetainFrames hands
 * out. Create chooses a subclass: a prepared VAAPI pool, an HDR CUDA pool, or, on Linux with NV12
 * pools, one chosen by the hardware format; null means no GPU input. The static helpers use the
 * preferred encoder name to decide, before the encoder exists, whether a CUDA or VAAPI preparation
 * is made. Dispose drops the pool reference, after which RetainFrames returns null.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>
/// A job-independent capability retained by the exact Program encoder pool. It
/// creates a fresh GPU input for each job, including a replacement after its
/// first ownership transfer fails.
/// </summary>
internal abstract unsafe class ProgramGpuInputFactory : IDisposable
{
    /// <summary>
    /// Owned reference to the pool, set to null by Dispose.
    /// </summary>
    private AVBufferRef* _frames;
    protected readonly int Width;
    protected readonly int Height;
    internal abstract IProgramFrameGpuInput? TryCreateInput(
        ICompositorBackend backend, IProgramGpuFrameSink? sink);

    internal virtual bool RequiresGpuInput => false;
    private readonly Lock _gate = new();

    protected ProgramGpuInputFactory(AVBufferRef* frames, int width, int height)
    {
        // Takes a separate reference, so the caller still owns the one it passed in.
        _frames = ffmpeg.av_buffer_ref(frames);
        if (_frames is null) throw new OutOfMemoryException("Cannot retain the encoder hardware pool.");
        Width = width;
        Height = height;
    }

    internal static ProgramGpuInputFactory? Create(
        AVBufferRef* frames, int width, int height, bool requireCudaInput = false,
        OutputColorPlan? colorPlan = null, VaapiEncoderPreparation? preparedVaapi = null)
    {
        // Without an explicit plan, the plan resolved from null is used.
        var plan = colorPlan ?? OutputColorPlan.Resolve(null);
        if (preparedVaapi is not null)
        {
            // A prepared VAAPI pool cannot be combined with a CUDA requirement or a different
            // color plan.
            if (requireCudaInput || preparedVaapi.ColorPlan != plan)
                throw new InvalidOperationException(
                    "A prepared VAAPI pool cannot change transport or color identity.");
            HardwareFrameUpload.ValidateVaapiContext(frames, width, height, plan.EncoderSurface);
            return new VaapiProgramGpuInputFactory(frames, width, height, preparedVaapi, plan);
        }
        // HDR is produced only through a Linux CUDA input that the caller requires. Every other
        // HDR combination throws.
        if (plan.IsHdr)
        {
            if (!OperatingSystem.IsLinux() || !requireCudaInput)
                throw new NotSupportedException(
                    "Portable HDR10 requires a prepared Linux CUDA input; CPU fallback is forbidden.");
            HardwareFrameUpload.ValidateCudaContext(frames, width, height, plan.EncoderSurface);
            return new CudaProgramGpuInputFactory(frames, width, height, true, plan);
        }
        // A required CUDA input is checked against the CUDA contract before the generic selection
        // below.
        if (requireCudaInput)
            HardwareFrameUpload.ValidateCudaContext(frames, width, height, plan.EncoderSurface);
        // No GPU input is offered off Linux, without a pool, or when the software format is not
        // NV12.
        if (!OperatingSystem.IsLinux() || frames is null || frames->data is null) return null;
        var context = (AVHWFramesContext*)frames->data;
        if (context->sw_format != AVPixelFormat.AV_PIX_FMT_NV12) return null;
        return context->format switch
        {
            AVPixelFormat.AV_PIX_FMT_VAAPI => new VaapiProgramGpuInputFactory(frames, width, height, null, null),
            AVPixelFormat.AV_PIX_FMT_CUDA => new CudaProgramGpuInputFactory(
                frames, width, height, requireCudaInput, plan),
            _ => null
        };
    }

    /// <summary>
    /// An explicit encoder name decides: "hevc_nvenc" gives true and "h264_vaapi" gives false.
    /// Without a name, automaticHardware decides.
    /// </summary>
    internal static bool WantsCudaPreparation(string? preferredEncoder,
        bool automaticHardware = true)
    {
        if (!string.IsNullOrWhiteSpace(preferredEncoder))
            return preferredEncoder.EndsWith("_nvenc", StringComparison.Ordinal);
        return automaticHardware;
    }

    /// <summary>
    /// With allowH264 false, an explicit H.264 hardware encoder gets no GPU preparation.
    /// </summary>
    internal static bool WantsGpuPreparation(string? preferredEncoder,
        bool automaticHardware = true, bool allowH264 = true) =>
        (allowH264 || preferredEncoder?.StartsWith("h264_", StringComparison.Ordinal) != true) &&
        (WantsCudaPreparation(preferredEncoder, automaticHardware) ||
        preferredEncoder?.EndsWith("_vaapi", StringComparison.Ordinal) == true);

    /// <summary>
    /// Prepares GPU render-target ownership for the preferred encoder before the
    /// encoder exists, or returns null when no preparation applies.
    /// </summary>
    internal static IProgramEncoderPreparation? PrepareGpuInput(ICompositorBackend backend,
        int width, int height, OutputColorPlan colorPlan, string? preferredEncoder,
        bool automaticHardware = true, bool allowH264 = true)
    {
        ArgumentNullException.ThrowIfNull(colorPlan);
        // With allowH264 false, "h264_nvenc" is not prepared, while "hevc_vaapi" or "hevc_nvenc"
        // still is. An unprepared HDR plan throws, and SDR returns null.
        if (!WantsGpuPreparation(preferredEncoder, automaticHardware, allowH264))
        {
            if (colorPlan.IsHdr)
                throw new NotSupportedException("HDR10 requires an explicitly supported prepared hardware encoder.");
            return null;
        }
        var prepareVaapi = preferredEncoder?.EndsWith("_vaapi", StringComparison.Ordinal) == true;
        // CUDA is chosen for every name not ending in "_vaapi", including automatic selection, but
        // only when the backend supports CUDA program frames.
        if (!prepareVaapi && backend is ICudaProgramFrameBackend { SupportsCudaProgramFrames: true } cuda)
            return cuda.PrepareCudaEncoder(width, height, colorPlan);
        // VAAPI needs a DMA-BUF backend that reports a render node.
        if (prepareVaapi && backend is IDmaBufBiPlanarRenderTargetBackend dma &&
            dma.GetVaapiRenderNode() is not null)
        {
            try
            {
                return new VaapiEncoderPreparation(backend, width, height, colorPlan);
            }
            catch (NotSupportedException ex) when (!colorPlan.IsHdr)
            {
                DiagnosticsLogger.Warn(nameof(ProgramGpuInputFactory),
                    $"VAAPI GPU preflight unavailable; SDR CPU fallback remains explicit: {ex}");
                return null;
            }
        }
        // Reached when the backend cannot serve the wanted transport, for example an "_nvenc" name
        // on a non-CUDA backend.
        if (colorPlan.IsHdr)
            throw new NotSupportedException("HDR10 requires a prepared matching CUDA or VAAPI compositor device; CPU fallback is forbidden.");
        return null;
    }

    /// <summary>
    /// The caller owns the returned reference and must unref it. After Dispose, the result is null.
    /// </summary>
    protected AVBufferRef* RetainFrames()
    {
        using var scope = _gate.EnterScope();
        if (_frames is null) return null;
        var frames = ffmpeg.av_buffer_ref(_frames);
        if (frames is null) throw new OutOfMemoryException(
            "Cannot retain the encoder hardware pool for its GPU input.");
        return frames;
    }

    internal bool IsAlive()
    {
        using var scope = _gate.EnterScope();
        return _frames is not null;
    }

    public void Dispose()
    {
        // Under the gate, a concurrent RetainFrames gets its reference either before disposal or
        // null after it.
        using var scope = _gate.EnterScope();
        if (_frames is null) return;
        var frames = _frames;
        _frames = null;
        ffmpeg.av_buffer_unref(&frames);
    }
}
