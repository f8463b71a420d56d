/*
 * Declares the contracts between the compositor and its rendering backends. ICompositorBackend
 * supplies the Skia GRContext and output surfaces, frame and cleanup scopes, and two ways out of a
 * frame: a GPU texture or a CPU pixel copy. Separate optional interfaces cover CUDA frame import
 * and program-frame transfer to an encoder, DMA-BUF and IOSurface frame import, bi-planar render
 * targets, and program display export. A caller discovers each optional capability by testing
 * whether a backend implements that interface.
 */
using SkiaSharp;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Compositor;

public static class CompositorCacheBudget
{
    /// <summary>
    /// 384 × 1024 × 1024 = 402,653,184 bytes.
    /// </summary>
    public const long DefaultBytes = 384L * 1024 * 1024;
}

public enum CudaFramePreparation
{
    Unsupported,
    Pending,
    Ready,
    NativeTexture,
    DirectTexture
}

public enum FrameSourceGpuCapabilityFailure
{
    DirectGpuContextRequired,
    UnsupportedLeasedFrameFormat,
    InvalidFrameDescriptor,
    TextureUploadFailed
}

public enum GpuTextureFormat
{
    BGRA,
    NV12
}

internal interface ICheckedSkiaCompositorBackend
{
    void FlushSurface(SKSurface surface);
}

public interface ICompositorBackend : IDisposable
{
    CompositorRenderAccess RenderAccess { get; }

    /// <summary>
    /// Returns a disposable scope, so a caller can hold it in a using block around each frame's
    /// work. BeginCleanup returns the same kind of scope for teardown work.
    /// </summary>
    IDisposable BeginFrame();

    IDisposable BeginCleanup();

    SKSurface CreateOutputSurface(int width, int height, OutputColorPlan? colorPlan = null);

    bool TryGetGpuTexture(out GpuTextureHandle texture);

    /// <summary>
    /// Returns a bool instead of throwing, so a caller must check it before trusting destination.
    /// stride is given separately from width, which allows row padding.
    /// </summary>
    bool TryReadPixels(Span<byte> destination, int width, int height, int stride);

    GRContext GrContext { get; }

    /// <summary>
    /// Lets callers check for texture output before choosing between TryGetGpuTexture and
    /// TryReadPixels.
    /// </summary>
    bool SupportsGpuTextureOutput { get; }
}

internal interface ICudaEncoderPreparation : IProgramEncoderPreparation, IDisposable
{
    nint FramesContext { get; }
}

public interface ICudaFrameCompositorBackend
{
    ICudaFrameImporter CreateCudaFrameImporter(OutputColorPlan colorPlan);
}

public interface ICudaFrameImporter : IDisposable
{
    SKImage Image { get; }

    CudaFramePreparation Prepare(ICudaFrameSource source);

    bool TryRetire();
}

internal interface ICudaProgramFrameBackend
{
    bool SupportsCudaProgramFrames { get; }

    ICudaEncoderPreparation PrepareCudaEncoder(int width, int height, OutputColorPlan? colorPlan = null);

    ICudaProgramFrameTransfer CreateCudaTransfer(int width, int height, OutputColorPlan? colorPlan = null);
}

internal interface ICudaProgramFrameTransfer : IDisposable
{
    /// <summary>
    /// destination is a native handle passed as nint. On success the out completion represents the
    /// submitted copy.
    /// </summary>
    bool TrySubmit(SKImage source, nint destination, out GpuFrameCompletion completion);

    void SetCompletionWake(Action wake);

    bool TryDrain();

    /// <summary>
    /// TryDrain returns a bool. WaitForDrain has no result.
    /// </summary>
    void WaitForDrain();
}

public interface IDmaBufBiPlanarRenderTargetBackend
{
    string GetVaapiRenderNode();

    /// <summary>
    /// The in modifier passes the frame descriptor by read-only reference. The DMA-BUF and
    /// IOSurface import methods below pass their descriptors the same way.
    /// </summary>
    IGpuBiPlanarRenderTarget CreateBiPlanarRenderTarget(in DmaBufFrameDescriptor frame, OutputColorPlan? colorPlan = null);
}

public interface IDmaBufCompositorBackend
{
    bool CanImportDmaBufFrame(in DmaBufFrameDescriptor frame);

    SKImage CopyDmaBufFrame(in DmaBufFrameDescriptor frame);
}

public interface IGpuBiPlanarRenderTarget : IDisposable
{
    void Render(SKImage source);
}

public interface IIosurfaceCompositorBackend
{
    bool CanImportIosurfaceFrame(in IosurfaceFrameDescriptor frame);

    SKImage CopyIosurfaceFrame(in IosurfaceFrameDescriptor frame);
}

public interface IProgramDisplayExportBackend
{
    /// <summary>
    /// The exporter receives a stateChanged callback when it is created.
    /// </summary>
    IProgramDisplayExporter CreateProgramDisplayExporter(int width, int height, Action stateChanged);
}

public interface IProgramDisplayExporter : IDisposable
{
    /// <summary>
    /// Publishing is attempted and reported through the bool, with a presentation timestamp in
    /// nanoseconds.
    /// </summary>
    bool TryPublish(SKImage image, long presentationTimestampNs);

    void NotifyFrameAvailable();

    void CloseAdmission();

    /// <summary>
    /// CloseAdmission and IsDrained are separate members, so a caller can stop admission first and
    /// then check IsDrained before Dispose.
    /// </summary>
    bool IsDrained { get; }
}
