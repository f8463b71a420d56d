/*
 * Composites a recorded scene onto one Skia output surface, which is either supplied by a backend
 * or allocated as a CPU raster, and keeps the frames that encoders and displays read afterwards.
 * Each composite captures a presentation snapshot and prepares CUDA imports and camera
 * backgrounds. It then draws background, content or a transition, and overlay items as cached
 * pictures, native imports, materialized raw frames or filtered camera images. Draws mark the
 * sources, filters and demand leases they use, and frame scopes release the unused ones when the
 * frame completes. Optional operator-preview and projection variants render from the same snapshot
 * after the Program.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using SkiaSharp;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Providers;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// GPU-accelerated compositor using Skia.
/// Falls back to CPU raster if no compositor backend is supplied.
/// </summary>
public sealed class SkiaGpuCompositor : IDisposable
{
    /// <summary>
    /// Shared paint for item draws. RenderItems sets its color alpha per item, so RenderItem,
    /// DrawStretchedImage and the filtered draws all inherit the item's opacity through it.
    /// </summary>
    private readonly SkiaSharp.SKPaint _defaultPaint;
    /// <summary>
    /// Frame count and summed composite milliseconds, both updated with Interlocked after each
    /// composite; every 300th frame is logged.
    /// </summary>
    private long _frameCount;
    private long _totalCompositeTimeMs;
    private readonly RecordingScene _scene;
    /// <summary>
    /// Mutable because CanvasExchange.Swap trades them with a prepared replacement; every item draw
    /// scales scene units to these output pixels.
    /// </summary>
    private int _width, _height;
    /// <summary>
    /// Scene size used when a presentation, or the outgoing side of a transition, carries no size
    /// of its own; it is validated once in the constructor.
    /// </summary>
    private readonly Size2D _initialSceneSize;
    private readonly ICompositorBackend _backend;
    private readonly CompositorRenderAccess _renderAccess;
    /// <summary>
    /// The canvas is taken from this surface in InitializeSurface and again after each Swap, and
    /// Dispose nulls both, so the two stay paired.
    /// </summary>
    private SKSurface _surface;
    private SKCanvas _canvas;
    /// <summary>
    /// Element being edited in the operator preview, and the callout anchor its line or arrow
    /// geometry is drawn with; a null id means no element, and then the anchor is None.
    /// </summary>
    private string _previewEditingElementId;
    private GeometricCalloutAnchor _previewEditingCalloutAnchor;
    /// <summary>
    /// Operator-preview variant: a lazily created surface, the snapshot of the latest variant
    /// render, and a flag that the variant was rendered or found identical to the Program this
    /// frame.
    /// </summary>
    private SKSurface _operatorPreviewSurface;
    private SKImage _operatorPreviewFrame;
    private bool _operatorPreviewAvailable;
    private SKSurface _projectionSurface;
    private SKImage _projectionFrame;
    private bool _projectionAvailable;
    /// <summary>
    /// HDR10 display converters, one per kind of readable frame, each created on first use and
    /// invalidated when its source frame changes. _currentDisplaySource is the per-composite
    /// snapshot of _surface and may be the same image as _retainedProgramFrame.
    /// </summary>
    private SkiaHdrDisplayConverter _programDisplayConverter;
    private SkiaHdrDisplayConverter _operatorDisplayConverter;
    private SkiaHdrDisplayConverter _projectionDisplayConverter;
    private SkiaHdrDisplayConverter _currentDisplayConverter;
    private SKImage _currentDisplaySource;
    /// <summary>
    /// Set once in Dispose; later calls either return quietly or throw ObjectDisposedException,
    /// depending on the entry point.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Failure captured from a failed disposal or a failed native scope close; later calls that
    /// check it rethrow it first, keeping the compositor unusable after such a failure.
    /// </summary>
    private ExceptionDispatchInfo _cleanupFailure;
    /// <summary>
    /// At most one pending canvas exchange. PrepareCanvas refuses a second one and Dispose refuses
    /// to run while one is set, until the exchange disposes itself.
    /// </summary>
    private CanvasExchange _canvasExchange;
    /// <summary>
    /// Delegates bound on first use with ??= and reused by every later transition render, so each
    /// frame passes the same instances to the transition.
    /// </summary>
    private Action<SKCanvas> _renderTransitionFrom;
    private Action<SKCanvas> _renderTransitionTo;
    private Action<SKCanvas> _renderBackdropFrom;
    private Action<SKCanvas> _renderBackdropTo;
    /// <summary>
    /// Transition state read by the four callbacks above; it is set before a transition renders and
    /// restored to its previous value afterwards.
    /// </summary>
    private TransitionPass _transitionPass;
    private SkiaRawFrameMaterializer _rawFrameMaterializer;
    /// <summary>
    /// One recorder shared by every picture recording; RenderItem records one picture at a time and
    /// ends the recording even when drawing fails.
    /// </summary>
    private readonly SKPictureRecorder _pictureRecorder;
    private long _pictureCacheMissCount;
    private CompositorCacheGauge _cacheGauge;
    private SkiaFilterChain _filterChain;
    /// <summary>
    /// Snapshot of _surface taken by RetainProgramFrame. The encoder, the NV12 channel, the Program
    /// display converter and Program readback all read this image rather than the live surface.
    /// </summary>
    private SKImage _retainedProgramFrame;
    private SkiaProgramFrameChannel _programFrameChannel;
    /// <summary>
    /// Program output processing: a channel transform or an output scale filter. The Configure
    /// methods set it at most once, and it is then used when the NV12 channel is created lazily.
    /// </summary>
    private ProgramFrameTransform _programTransform;
    private bool _allowLiveProgramGeometry;
    private ProgramFrameTransform _retainedProgramTransform;
    private OutputScaleFilter? _programOutputScale;
    private SkiaOutputScaleSource _outputScaleSource;

    /// <summary>
    /// Per-source camera images keyed by object identity rather than Equals, so two distinct source
    /// objects never share a cache entry.
    /// </summary>
    private readonly Dictionary<object, CameraSourceImage> _cameraImages = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Used-sets are cleared at frame start and filled by draws; CompleteCameraDemandFrame releases
    /// entries missing from them. The two lists are scratch buffers, so a dictionary is never
    /// modified while its keys are enumerated.
    /// </summary>
    private readonly HashSet<object> _cameraSourcesUsed = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// CPU readback leases per camera provider, acquired on the first CPU-path draw and held across
    /// frames until the provider goes a whole frame without reaching the CPU path.
    /// </summary>
    private readonly Dictionary<CameraFrameProvider, IDisposable> _cameraCpuDemand = new();
    private readonly HashSet<CameraFrameProvider> _cameraCpuUsed = new();
    private readonly List<object> _unusedCameraSources = [];
    private readonly List<CameraFrameProvider> _unusedCameraDemand = [];
    /// <summary>
    /// Cached image of one camera frame source, with the version and generation it was made from,
    /// plus its AI mask; MaterializerId names this source's slot in the camera raw-frame
    /// materializer.
    /// </summary>
    private sealed class CameraSourceImage
    {
        public readonly int MaterializerId;
        public SKImage Image;
        public long Version;
        public long Generation;
        public VideoRotation Rotation;
        public CameraImageKind Kind;
        public readonly CameraMaskImage Mask = new();

        public CameraSourceImage(int materializerId) => MaterializerId = materializerId;
    }

    /// <summary>
    /// Records which path produced Image. GetCameraSourceImage resets the entry when a source
    /// switches path, so a cached Image from one path is never compared against another path's
    /// versions.
    /// </summary>
    private enum CameraImageKind : byte { Cpu, Iosurface, DmaBuf }

    /// <summary>
    /// Uploaded AI mask plus the cache identity (store, generation and publication epoch), the mask
    /// version and the source frame version it was built from. Dispose resets every field instead
    /// of retiring the object, so the same instance is reused for the next mask.
    /// </summary>
    private sealed class CameraMaskImage : IDisposable
    {
        public object Owner;
        public long Generation;
        public long Epoch;
        public long Version;
        public long SourceVersion;
        public SKImage Image;
        public float Threshold;
        public float EdgeSharpness;
        public VideoRotation Rotation;

        public void Dispose()
        {
            Image?.Dispose();
            Image = null;
            Owner = null;
            Generation = Epoch = Version = SourceVersion = 0;
            Threshold = EdgeSharpness = 0;
            Rotation = VideoRotation.None;
        }
    }

    /// <summary>Cumulative upload counters for completed GPU-normalized camera frames.</summary>
    public CameraGpuTransferSnapshot GetCameraGpuTransferSnapshot()
        => new(
            Interlocked.Read(ref _cameraUploadCount),
            Interlocked.Read(ref _cameraUploadBytes),
            Interlocked.Read(ref _cameraNativeImportCount));

    /// <summary>
    /// Draws a camera item by trying the IOSurface import, then the DMA-BUF import, then the CPU
    /// path. The CPU path reuses the cached image while the shared source's FrameVersion is
    /// unchanged; otherwise it leases and materializes a new frame. Whichever path wins,
    /// DrawFilteredCameraImage applies the camera filter pipeline.
    /// </summary>
    private void DrawCameraFrame(SKCanvas canvas, SceneItem item, CameraFrameProvider provider, RectF bounds,
        float sourceRotation, Size2D sceneSize)
    {
        // A camera with no content on the current frame keeps its last leased demand; release it only
        // at the end of the complete composite so GPU and device lifetimes cover the entire frame.
        _cameraFilterItemsUsed.Add(item);
        // Each native path returns false without drawing when its source, backend interface, frame
        // or import support is unavailable, letting the next path try.
        if (TryDrawIosurfaceCamera(canvas, item, provider, bounds, sourceRotation, sceneSize)) return;
        if (TryDrawDmaBufCamera(canvas, item, provider, bounds, sourceRotation, sceneSize)) return;
        // The CPU demand lease is marked used before checking for a shared source, so a provider
        // with no frame this time keeps its lease instead of losing it at frame end.
        _cameraCpuUsed.Add(provider);
        if (!_cameraCpuDemand.ContainsKey(provider)) _cameraCpuDemand.Add(provider, provider.AcquireCpuReadbackLease());
        var nativeSource = provider.SharedFrameSourceIdentity;
        // Without a shared source identity nothing is drawn and no camera image entry is marked
        // used, so the cached image of a former source is released at frame end unless another
        // draw used it.
        if (nativeSource == null) return;
        _cameraSourcesUsed.Add(nativeSource);
        var source = GetCameraSourceImage(nativeSource, CameraImageKind.Cpu);
        // Fast path: the image built for this frame version is drawn again without leasing a
        // frame.
        if (source.Image != null && source.Version == nativeSource.FrameVersion)
        {
            DrawFilteredCameraImage(canvas, item, provider, nativeSource, source, bounds, sourceRotation, sceneSize);
            return;
        }
        CameraFrameReadLease provided = default;
        try
        {
            // The shared source may be replaced while the frame is leased. If the identity
            // changed, the leased frame belongs to another source and is dropped rather than
            // stored under this entry.
            if (!provider.TryAcquireCameraFrame(out provided)) return;
            if (!ReferenceEquals(nativeSource, provider.SharedFrameSourceIdentity)) return;
            var frame = provided.Frame;
            // The old image is disposed and cleared before materializing, so if Materialize throws
            // the entry holds no stale image and the next draw materializes again.
            source.Image?.Dispose();
            source.Image = null;
            // Created lazily with no color plan and addressed by MaterializerId, separately from
            // _rawFrameMaterializer, whose slots are keyed by item ids instead.
            _cameraRawMaterializer ??= new SkiaRawFrameMaterializer(_backend?.GrContext, null);
            source.Image = _cameraRawMaterializer.Materialize(source.MaterializerId, in frame);
            source.Version = provided.FrameVersion;
            source.Rotation = provided.Rotation;
            if (_backend?.GrContext != null)
            {
                // Both planar layouts carry a full luma plane and a half-height interleaved chroma plane.
                Interlocked.Increment(ref _cameraUploadCount);
                // Bytes are counted only for GPU uploads: width × (height + height/2) samples, at
                // two bytes each for P010. A 1920×1080 NV12 frame adds 1920 × 1620 = 3,110,400
                // bytes, and the same frame in P010 adds 6,220,800. checked makes an overflowing
                // size throw instead of wrapping.
                Interlocked.Add(ref _cameraUploadBytes,
                    checked((long)frame.Width * (frame.Height + frame.Height / 2) * (frame.Format == FrameFormat.P010 ? 2 : 1)));
            }
        }
        catch (CameraFrameDescriptorException exception)
             when (exception.SurfaceDescriptor.PixelFormat is VideoPixelFormat.Nv12OrP010
                                                     or VideoPixelFormat.CvPixelBuffer)
        {
            // Descriptor errors for NV12/P010 or CVPixelBuffer surfaces are reported as a GPU
            // capability failure for this materializer slot, with the format mapped to
            // AppleSurface or Nv12; descriptor errors for other pixel formats propagate unchanged.
            throw new FrameSourceGpuCapabilityException(
                source.MaterializerId,
                exception.SurfaceDescriptor.PixelFormat == VideoPixelFormat.CvPixelBuffer
                    ? FrameFormat.AppleSurface
                    : FrameFormat.Nv12,
                FrameSourceGpuCapabilityFailure.InvalidFrameDescriptor,
                exception);
        }
        finally
        {
            // Releases the frame lease on every exit, including the early returns; the filtered
            // draw below needs only the materialized image.
            provided.Dispose();
        }
        DrawFilteredCameraImage(canvas, item, provider, nativeSource, source, bounds, sourceRotation, sceneSize);
    }

    /// <summary>
    /// Imports the leased IOSurface frame through the backend when it can, reusing the cached
    /// import while the frame version and owner generation match. Returns true once the item was
    /// drawn and false to let the caller fall back. Imports carry rotation None; the item's own
    /// sourceRotation still applies when drawing.
    /// </summary>
    private bool TryDrawIosurfaceCamera(SKCanvas canvas, SceneItem item, CameraFrameProvider provider, RectF bounds,
        float sourceRotation, Size2D sceneSize)
    {
        var native = provider.IosurfaceFrameSource;
        var lease = default(IosurfaceFrameReadLease);
        // The lease is taken only when the source exists and the backend can import IOSurfaces;
        // otherwise it stays default and false is returned before the try.
        if (native == null ||
            _backend is not IIosurfaceCompositorBackend importer ||
            !native.TryAcquireIosurfaceFrame(out lease))
            return false;
        try
        {
            var frame = lease.Frame;
            // An unimportable frame, or a source replaced during the lease, falls back without
            // marking this source used.
            if (!importer.CanImportIosurfaceFrame(in frame) ||
                !ReferenceEquals(native, provider.IosurfaceFrameSource)) return false;
            _cameraSourcesUsed.Add(native);
            var source = GetCameraSourceImage(native, CameraImageKind.Iosurface);
            // A new version or a new owner generation forces a fresh copy; the generation check
            // catches a different owner whose version happens to equal the cached one.
            if (source.Image == null || source.Version != lease.FrameVersion ||
                source.Generation != lease.Identity.OwnerGeneration)
            {
                source.Image?.Dispose();
                source.Image = null;
                source.Image = importer.CopyIosurfaceFrame(lease.Frame);
                source.Version = lease.FrameVersion;
                source.Rotation = VideoRotation.None;
                source.Generation = lease.Identity.OwnerGeneration;
                Interlocked.Increment(ref _cameraNativeImportCount);
            }
            DrawFilteredCameraImage(canvas, item, provider, native, source, bounds, sourceRotation, sceneSize);
            return true;
        }
        catch (IosurfaceGpuCompletionException exception)
        {
            // A GPU completion failure is attached to the lease through Quarantine before
            // rethrowing; the finally block still disposes the lease.
            lease.Quarantine(exception);
            throw;
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Same flow as the IOSurface path, for DMA-BUF frames, with the cache keyed by frame version
    /// and the lease's resource generation instead of an owner generation.
    /// </summary>
    private bool TryDrawDmaBufCamera(SKCanvas canvas, SceneItem item, CameraFrameProvider provider, RectF bounds,
        float sourceRotation, Size2D sceneSize)
    {
        var native = provider.DmaBufFrameSource;
        if (native == null ||
            _backend is not IDmaBufCompositorBackend importer ||
            !native.TryAcquireDmaBufFrame(out var lease))
            return false;
        try
        {
            if (!importer.CanImportDmaBufFrame(lease.Frame) ||
                !ReferenceEquals(native, provider.DmaBufFrameSource)) return false;
            _cameraSourcesUsed.Add(native);
            var source = GetCameraSourceImage(native, CameraImageKind.DmaBuf);
            if (source.Image == null || source.Version != lease.FrameVersion ||
                source.Generation != lease.Identity.ResourceGeneration)
            {
                source.Image?.Dispose();
                source.Image = null;
                source.Image = importer.CopyDmaBufFrame(lease.Frame);
                source.Version = lease.FrameVersion;
                source.Rotation = VideoRotation.None;
                source.Generation = lease.Identity.ResourceGeneration;
                Interlocked.Increment(ref _cameraNativeImportCount);
            }
            DrawFilteredCameraImage(canvas, item, provider, native, source, bounds, sourceRotation, sceneSize);
            return true;
        }
        catch (DmaBufGpuCompletionException exception)
        {
            lease.Quarantine(exception);
            throw;
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Returns the camera entry for a source object, creating it with the next materializer id. A
    /// kind switch disposes the mask and image and zeroes version, generation and rotation, so the
    /// new path re-imports. A new entry starts with kind Cpu, the enum default, and needs no reset.
    /// </summary>
    private CameraSourceImage GetCameraSourceImage(object source, CameraImageKind kind)
    {
        if (!_cameraImages.TryGetValue(source, out var image))
            _cameraImages.Add(source, image = new CameraSourceImage(checked(++_nextCameraMaterializerId)));
        if (image.Kind != kind)
        {
            image.Mask.Dispose();
            image.Image?.Dispose();
            image.Image = null;
            image.Version = 0;
            image.Generation = 0;
            image.Rotation = VideoRotation.None;
            image.Kind = kind;
        }
        return image;
    }

    /// <summary>
    /// Starts camera bookkeeping for one frame. The returned scope's Dispose runs
    /// CompleteCameraDemandFrame, so anything not marked used between here and then is released.
    /// </summary>
    private CameraDemandFrameScope BeginCameraDemandFrame()
    {
        _cameraSourcesUsed.Clear();
        _cameraCpuUsed.Clear();
        // Clear the lifecycle sets before any draw of this frame records its use.
        _cameraFilterItemsUsed.Clear();
        return new CameraDemandFrameScope(this);
    }

    /// <summary>
    /// Releases per-frame camera state in order: first unused filter pipelines, then images and
    /// masks of sources no draw used, then CPU readback leases of providers with no CPU-path draw.
    /// Keys are gathered into the scratch lists first, because removing from a dictionary while
    /// enumerating its keys throws.
    /// </summary>
    private void CompleteCameraDemandFrame()
    {
        CompleteCameraFilterFrame();
        _unusedCameraSources.Clear();
        foreach (var source in _cameraImages.Keys)
            if (!_cameraSourcesUsed.Contains(source)) _unusedCameraSources.Add(source);
        foreach (var source in _unusedCameraSources)
        {
            var image = _cameraImages[source];
            image.Mask.Dispose();
            image.Image?.Dispose();
            // Also drops the source's slot in the camera materializer, so a later entry with a
            // fresh id starts clean.
            _cameraRawMaterializer?.Invalidate(image.MaterializerId);
            _cameraImages.Remove(source);
        }
        _unusedCameraSources.Clear();
        _unusedCameraDemand.Clear();
        foreach (var provider in _cameraCpuDemand.Keys)
            if (!_cameraCpuUsed.Contains(provider)) _unusedCameraDemand.Add(provider);
        foreach (var provider in _unusedCameraDemand)
        {
            _cameraCpuDemand[provider].Dispose();
            _cameraCpuDemand.Remove(provider);
        }
        _unusedCameraDemand.Clear();
    }

    /// <summary>
    /// Disposes camera state when the compositor is disposed: the filters and their shared assets,
    /// every cached image and mask, the camera materializer and every CPU readback lease.
    /// </summary>
    private void DisposeCameraSources()
    {
        DisposeCameraFilters();
        foreach (var source in _cameraImages.Values)
        {
            source.Mask.Dispose();
            source.Image?.Dispose();
        }
        _cameraImages.Clear();
        _cameraRawMaterializer?.Dispose();
        _cameraRawMaterializer = null;
        foreach (var demand in _cameraCpuDemand.Values) demand.Dispose();
        _cameraCpuDemand.Clear();
    }

    /// <summary>
    /// GetCameraGpuTransferSnapshot reads the upload and import counters with Interlocked.Read; the
    /// id counter only grows.
    /// </summary>
    private SkiaRawFrameMaterializer _cameraRawMaterializer;
    private int _nextCameraMaterializerId;
    private long _cameraUploadCount;
    private long _cameraUploadBytes;
    private long _cameraNativeImportCount;
    /// <summary>
    /// Shared by every camera filter pipeline and created with the first pipeline; disposed after
    /// the pipelines in DisposeCameraFilters.
    /// </summary>
    private CameraFilterCanon _cameraFilterCanon;
    private SkiaCameraFilterAssetCache _cameraFilterAssets;

    /// <summary>
    /// Runs the item's camera filter pipeline on the cached source image and draws the result.
    /// present is true while this item's pipeline has not yet drawn the provider's current filter
    /// activation. During that window the draw is skipped until the mask, auto-frame crop and
    /// configuration are ready, so an activation's first drawn frame has complete inputs.
    /// </summary>
    private void DrawFilteredCameraImage(SKCanvas canvas, SceneItem item, CameraFrameProvider provider,
        object sourceIdentity, CameraSourceImage source, RectF bounds, float sourceRotation, Size2D sceneSize)
    {
        if (source.Image == null) return;
        var activation = provider.FilterActivation;
        _cameraFilters.TryGetValue(item, out var pipeline);
        // Compared against the activation this item's pipeline last drew; with no pipeline yet,
        // the left side is null.
        bool present = pipeline?.PresentedActivation != activation;
        long configuration = provider.FilterConfigurationVersion;
        // A negative configuration version blocks the first draw of a new activation entirely.
        if (present && configuration < 0) return;
        // The background must have been prepared for this item and provider in PrepareCudaFrames
        // this frame; otherwise the camera is not drawn.
        if (!TryGetPreparedCameraBackground(
                item, provider, out var background, out var backgroundCuda, out var backgroundImage,
                out var acquireBackgroundLifetime))
            return;

        // Only CPU images get AI masks. A mask update can observe a replaced shared source, so
        // identity is checked again afterwards. Native imports drop any mask they had.
        if (source.Kind == CameraImageKind.Cpu)
        {
            UpdateCameraMask(provider, sourceIdentity, source);
            if (!ReferenceEquals(sourceIdentity, provider.SharedFrameSourceIdentity)) return;
        }
        else
        {
            source.Mask.Dispose();
        }
        var parameters = provider.FilterParams;
        var autoFrame = provider.AutoFrameCrop;
        // The draw is skipped if the activation changed while preparing. For a not-yet-drawn
        // activation it is also skipped if background removal or auto-frame needs a missing mask,
        // the auto-frame crop is not ready for this source version and rotation, or the
        // configuration version moved.
        if (provider.FilterActivation != activation ||
            (present &&
             ((parameters.AiBackgroundRemovalEnabled || parameters.AutoFrameEnabled) && source.Mask.Image == null ||
              (parameters.AutoFrameEnabled && !CameraAutoFrameMapping.IsReady(ref autoFrame, source.Version, source.Rotation)) ||
              provider.FilterConfigurationVersion != configuration)))
            return;

        // Pipelines are created per item on first draw and kept in _cameraFilters until a frame
        // completes without the item.
        if (pipeline == null)
        {
            _cameraFilterCanon ??= CameraFilterCanon.Create();
            _cameraFilterAssets ??= new SkiaCameraFilterAssetCache(_backend?.GrContext, _renderAccess);
            pipeline = new SkiaCameraFilterPipeline(_backend?.GrContext, _cameraFilterCanon, _cameraFilterAssets);
            _cameraFilters.Add(item, pipeline);
        }
        // Auto-frame mapping rewrites the filter parameters for this source version and rotation
        // before rendering.
        parameters = CameraAutoFrameMapping.Apply(ref parameters, ref autoFrame, source.Version, source.Rotation);
        var filtered = pipeline.Render(
            source.Image,
            source.Rotation,
            in parameters,
            provider.CurrentLutData,
            provider.CurrentMaskData,
            background,
            source.Mask.Image,
            source.Mask.Rotation,
            source.Mask.Threshold,
            source.Mask.EdgeSharpness,
            backgroundCuda,
            backgroundImage,
            acquireBackgroundLifetime);
        // The same activation and configuration checks run after Render, so output rendered under
        // settings that changed mid-render is not drawn.
        if (provider.FilterActivation != activation ||
            (present && provider.FilterConfigurationVersion != configuration)) return;
        // The content rectangle uses the item's stretch; the clip uses the stretched backdrop.
        double scaleX = (double)_width / sceneSize.Width;
        // The canvas already carries the scene-to-output scale from RenderItems, so bounds are
        // taken to output pixels for the content-rect math and the results are divided back by the
        // scale. Example: a 1920×1080 scene on a 3840×2160 output gives scale 2; bounds (100, 50,
        // 640, 360) become (200, 100, 1280, 720), and the resulting rects are halved again.
        double scaleY = (double)_height / sceneSize.Height;
        var destination = MediaStretch.ComputeCameraContentRect(
            bounds.X * scaleX, bounds.Y * scaleY, bounds.Width * scaleX, bounds.Height * scaleY,
            filtered.Width, filtered.Height, item.Stretch, sourceRotation);
        // The clip rect uses stretch argument 1 instead of the item's stretch; DrawStretchedImage
        // applies it only when the item's stretch is 3.
        var backdrop = MediaStretch.ComputeCameraContentRect(
            bounds.X * scaleX, bounds.Y * scaleY, bounds.Width * scaleX, bounds.Height * scaleY,
            filtered.Width, filtered.Height, 1, sourceRotation);
        DrawSourceImage(canvas, item, filtered,
            bounds,
            destinationOverride: SKRect.Create(
                (float)(destination.X / scaleX), (float)(destination.Y / scaleY),
                (float)(destination.W / scaleX), (float)(destination.H / scaleY)),
            clipOverride: SKRect.Create(
                (float)(backdrop.X / scaleX), (float)(backdrop.Y / scaleY),
                (float)(backdrop.W / scaleX), (float)(backdrop.H / scaleY)));
        // Recorded only after a successful draw, so present stays true until this activation has
        // actually been drawn once.
        pipeline.PresentedActivation = activation;
    }

    /// <summary>
    /// Keeps source.Mask in step with the latest AI mask lease for a CPU camera source. The mask is
    /// reset when no lease is available, when the source was replaced, or when the lease's cache
    /// store, owner generation or publication differ. It is re-uploaded only when the mask version
    /// changes, while threshold and sharpness are refreshed on every usable lease.
    /// </summary>
    private void UpdateCameraMask(CameraFrameProvider provider,
        object sourceIdentity, CameraSourceImage source)
    {
        var mask = source.Mask;
        if (sourceIdentity is not IAiMaskSource maskSource ||
            !maskSource.TryAcquireAiMask(out var lease))
        {
            // Reset rather than retain an old mask when no mask is available.
            mask.Dispose();
            return;
        }
        try
        {
            if (!ReferenceEquals(sourceIdentity, provider.SharedFrameSourceIdentity))
            {
                mask.Dispose();
                return;
            }
            var cache = lease.CacheIdentity;
            if (!ReferenceEquals(mask.Owner, cache.Store) || mask.Generation != cache.OwnerGeneration ||
                mask.Epoch != cache.Publication)
                mask.Dispose();
            var data = lease.Data;
            // Mask data with no source frame, or for a frame newer than the cached image, cannot
            // describe that image. Example: with the image at version 10 and data for version 11,
            // the method returns early; it keeps a mask built for version 9 but discards one whose
            // SourceVersion is 0 or above 10.
            if (data.SourceFrameVersion <= 0 || data.SourceFrameVersion > source.Version)
            {
                // A lookup ahead of the source frame keeps a mask that is still valid for it.
                if (mask.SourceVersion <= 0 || mask.SourceVersion > source.Version) mask.Dispose();
                return;
            }
            if (mask.Image == null || mask.Version != data.MaskVersion)
            {
                // Uploaded before the old image is replaced, so a failed upload leaves the
                // previous mask intact.
                var uploaded = UploadCameraMask(data);
                mask.Image?.Dispose();
                mask.Image = uploaded;
                mask.Owner = cache.Store;
                mask.Generation = cache.OwnerGeneration;
                mask.Epoch = cache.Publication;
                mask.Version = data.MaskVersion;
                mask.SourceVersion = data.SourceFrameVersion;
                mask.Rotation = data.Rotation;
            }
            mask.Threshold = data.MaskThreshold;
            mask.EdgeSharpness = data.EdgeSharpness;
        }
        finally { lease.Dispose(); }
    }

    /// <summary>
    /// Validates the leased Gray8 mask and turns it into an image: a CPU staging copy, uploaded to
    /// a GPU texture when a context exists. Example: a 256×144 mask needs 36,864 bytes, and a
    /// shorter MaskPixels array throws. The staging copy is returned as-is on the raster path and
    /// disposed after upload on the GPU path.
    /// </summary>
    private SKImage UploadCameraMask(in AiMaskData data)
    {
        // checked turns an overflowing width × height into an exception before the range checks
        // below run.
        int values = checked(data.MaskWidth * data.MaskHeight);
        if (data.MaskWidth <= 0 || data.MaskHeight <= 0 || data.MaskPixels.Length < values)
            throw new InvalidDataException("Camera AI mask extent does not match its leased pixels.");
        var context = _backend?.GrContext;
        if (context != null &&
            (data.MaskWidth > context.MaxTextureSize || data.MaskHeight > context.MaxTextureSize))
            throw new NotSupportedException("Camera AI mask exceeds the GPU texture limit.");
        var staging = SKImage.FromPixelCopy(
            new SKImageInfo(data.MaskWidth, data.MaskHeight, SKColorType.Gray8, SKAlphaType.Opaque),
            data.MaskPixels.AsSpan(0, values))
            ?? throw new InvalidOperationException("Cannot copy the leased camera AI mask.");
        if (context == null) return staging;
        try
        {
            var texture = staging.ToTextureImage(context, false, true);
            // A null or non-texture result counts as a failed upload; a CPU-backed result is
            // disposed rather than returned.
            if (texture?.IsTextureBacked == true) return texture;
            texture?.Dispose();
            throw new InvalidOperationException("Cannot upload the camera AI mask to its GPU context.");
        }
        finally
        {
            staging.Dispose();
        }
    }

    /// <summary>
    /// Camera filter pipelines per scene item, by identity. Items drawn this frame are recorded so
    /// CompleteCameraFilterFrame can dispose the pipelines of items that disappeared.
    /// </summary>
    private readonly HashSet<SceneItem> _cameraFilterItemsUsed = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<SceneItem, SkiaCameraFilterPipeline> _cameraFilters =
        new(ReferenceEqualityComparer.Instance);
    private readonly List<SceneItem> _unusedCameraFilterItems = [];

    private void CompleteCameraFilterFrame()
    {
        // Absence identifies a retired/removed item on this completed frame.
        _unusedCameraFilterItems.Clear();
        foreach (var item in _cameraFilters.Keys)
            if (!_cameraFilterItemsUsed.Contains(item)) _unusedCameraFilterItems.Add(item);
        foreach (var item in _unusedCameraFilterItems)
        {
            _cameraFilters[item].Dispose();
            _cameraFilters.Remove(item);
        }
        _unusedCameraFilterItems.Clear();
    }

    /// <summary>
    /// Pipelines are disposed before the asset cache and canon they were built from.
    /// </summary>
    private void DisposeCameraFilters()
    {
        foreach (var pipeline in _cameraFilters.Values) pipeline.Dispose();
        _cameraFilters.Clear();
        _cameraFilterItemsUsed.Clear();
        _cameraFilterAssets?.Dispose();
        _cameraFilterAssets = null;
        _cameraFilterCanon?.Dispose();
        _cameraFilterCanon = null;
    }

    /// <summary>
    /// These follow the current surface, including after a canvas exchange swaps sizes.
    /// </summary>
    internal int CanvasWidth => _width;
    internal int CanvasHeight => _height;

    /// <summary>
    /// Prepares an independently owned replacement surface. Applying the exchange swaps it with the
    /// compositor's current surface and display resources.
    /// </summary>
    internal CanvasExchange PrepareCanvas(int width, int height)
    {
        // Checks access, any prior cleanup failure and disposal first, then sizes: both dimensions
        // must be positive and even.
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // OR-ing the two values leaves bit 0 set if either one is odd: 1920 and 1080 pass, while
        // 1921 or 1081 throws.
        if (((width | height) & 1) != 0)
            throw new ArgumentException("Program canvas dimensions must be even.");
        // Probes the byte size of the replacement surface at 8 bytes per pixel for HDR (RgbaF16)
        // or 4 for SDR (Bgra8888), so an oversized request throws OverflowException here; 32768 ×
        // 32768 × 4 = 2^32 overflows int.
        checked { _ = width * height * (ColorPlan.IsHdr ? 8 : 4); }
        if (_canvasExchange != null)
            throw new InvalidOperationException("Another canvas exchange is active.");
        if (_programTransform != null || _programOutputScale.HasValue)
            throw new InvalidOperationException(
                "Standalone output processing cannot participate in a shared canvas exchange.");

        // Opens the backend's frame scope for native allocation. CloseRenderScope in the finally
        // block closes it, receives any allocation failure and records a close failure in
        // _cleanupFailure.
        var borrowed = _backend?.BeginFrame();
        Exception cleanupFailure = null;
        try
        {
            SkiaReadbackCompositorBackend.OutputSurfaceExchange backendExchange = null;
            SKSurface surface;
            // A readback backend allocates and owns the replacement through its own exchange. With
            // no backend, a raster surface matching InitializeSurface is made. Any other backend
            // cannot exchange.
            if (_backend is SkiaReadbackCompositorBackend readback)
            {
                backendExchange = readback.PrepareOutputSurface(width, height, ColorPlan);
                surface = backendExchange.Surface;
            }
            else if (_backend == null)
            {
                using var colorSpace = ColorPlan.IsHdr ? SKColorSpace.CreateSrgbLinear() : SKColorSpace.CreateSrgb();
                var info = new SKImageInfo(
                    width,
                    height,
                    ColorPlan.IsHdr ? SKColorType.RgbaF16 : SKColorType.Bgra8888,
                    SKAlphaType.Premul,
                    colorSpace);
                surface = SKSurface.Create(info) ??
                    throw new InvalidOperationException("Cannot allocate the replacement raster Program.");
            }
            else
            {
                throw new NotSupportedException("This Program backend does not support a live surface exchange.");
            }
            // Registers the exchange as pending; it stays registered until the exchange is
            // disposed, which also blocks compositor disposal.
            return _canvasExchange = new CanvasExchange(this, width, height, surface, backendExchange);
        }
        catch (Exception exception)
        {
            cleanupFailure = exception;
            throw;
        }
        finally
        {
            CompositorResourceQuarantine.CloseRenderScope(
                borrowed, cleanupFailure, this, ref _cleanupFailure);
        }
    }

    public OutputColorPlan ColorPlan { get; }

    /// <summary>
    /// CUDA imports keyed by source identity and HDR flag, with per-frame used and unused key sets.
    /// Importers that fail TryRetire wait in _cudaRetiring and are retried each frame.
    /// </summary>
    private readonly Dictionary<SkiaGpuCompositor.CudaSourceKey, CudaPreparedSource> _cudaPrepared = [];
    private readonly HashSet<SkiaGpuCompositor.CudaSourceKey> _cudaUsed = [];
    private readonly List<SkiaGpuCompositor.CudaSourceKey> _cudaUnused = [];
    /// <summary>
    /// SDR plan for CUDA importers created with hdr false, as for camera background media; HDR keys
    /// use ColorPlan.
    /// </summary>
    private readonly OutputColorPlan _cudaSdrColorPlan = OutputColorPlan.Resolve(null);
    private readonly List<ICudaFrameImporter> _cudaRetiring = [];
    /// <summary>
    /// Prepared camera backgrounds per item, rebuilt in PrepareCudaFrames and read by
    /// DrawFilteredCameraImage.
    /// </summary>
    private readonly Dictionary<SceneItem, PreparedCameraBackground> _preparedCameraBackgrounds = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<SceneItem> _preparedBackgroundItemsUsed = new(ReferenceEqualityComparer.Instance);
    private readonly List<SceneItem> _preparedBackgroundItemsUnused = [];
    /// <summary>
    /// Native (IOSurface or DMA-BUF) frame copies and CPU readback leases keyed by item id.
    /// _nativeSources lists the ids that took the native path, and _nativeSourcesUsed those that
    /// did so this frame.
    /// </summary>
    private readonly Dictionary<int, NativeFrameCacheEntry> _nativeFrameCache = new();
    private readonly Dictionary<int, IDisposable> _nativeCpuDemand = new();
    private readonly HashSet<int> _nativeSources = new();
    private readonly HashSet<int> _nativeSourcesUsed = new();
    private readonly List<int> _unusedNativeSources = [];

    /// <summary>
    /// Validates arguments under the render access, then creates the recorder, paint, output
    /// surface and raw-frame materializer inside a backend frame scope. If anything fails, the
    /// partly built compositor disposes itself; when that disposal also fails, the instance is
    /// quarantined and both failures are reported together.
    /// </summary>
    public SkiaGpuCompositor(RecordingScene scene, int width, int height, ICompositorBackend backend = null,
        Size2D? presentationSize = null, OutputColorPlan colorPlan = null)
    {
        _backend = backend;
        // Render access comes from the backend when one is supplied; VerifyAccess on it guards
        // this constructor and later calls.
        _renderAccess = backend?.RenderAccess ?? CompositorRenderAccess.ForCurrentThread();
        // A null plan resolves to the default from OutputColorPlan.Resolve(null), the same default
        // used for encoders without a plan.
        ColorPlan = colorPlan ?? OutputColorPlan.Resolve(null);
        try
        {
            _renderAccess.VerifyAccess();
            _scene = scene ?? throw new ArgumentNullException(nameof(scene));
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
            _initialSceneSize = presentationSize ?? new Size2D(width, height);
            RecordingScene.ValidatePresentationSize(_initialSceneSize);
            _width = width;
            _height = height;
            var borrowed = _backend?.BeginFrame();
            Exception initializationFailure = null;
            try
            {
                _pictureRecorder = new SKPictureRecorder();
                _defaultPaint = new SKPaint { IsAntialias = true };
                InitializeSurface();
                _rawFrameMaterializer = new SkiaRawFrameMaterializer(_backend?.GrContext, ColorPlan);
            }
            catch (Exception initialization)
            {
                initializationFailure = initialization;
                throw;
            }
            finally
            {
                // A scope-close failure after an initialization failure is wrapped with it in an
                // AggregateException; a close failure after success propagates alone.
                try { borrowed?.Dispose(); }
                catch (Exception disposal) when (initializationFailure != null)
                {
                    throw new AggregateException("Compositor initialization and its native scope cleanup failed.",
                        initializationFailure, disposal);
                }
            }
        }
        catch (Exception initialization)
        {
            // Disposal runs on the half-built instance and releases the fields assigned so far.
            try { Dispose(); }
            catch (Exception disposal)
            {
                CompositorResourceQuarantine.Retain(this, disposal);
                throw new SkiaCompositorInitializationException(this, initialization, disposal);
            }
            throw;
        }
    }

    /// <summary>
    /// Makes the Program surface: from the backend when one is supplied, otherwise a premultiplied
    /// raster surface, which is linear sRGB RgbaF16 for HDR plans and sRGB Bgra8888 for the rest.
    /// </summary>
    private void InitializeSurface()
    {
        if (_backend != null)
        {
            _surface = _backend.CreateOutputSurface(_width, _height, ColorPlan) ??
                throw new InvalidOperationException("The compositor backend did not create its output surface.");
        }
        else
        {
            using var colorSpace = ColorPlan.IsHdr ? SKColorSpace.CreateSrgbLinear() : SKColorSpace.CreateSrgb();
            var info = new SKImageInfo(
                _width,
                _height,
                ColorPlan.IsHdr ? SKColorType.RgbaF16 : SKColorType.Bgra8888,
                SKAlphaType.Premul,
                colorSpace);
            _surface = SKSurface.Create(info) ??
                throw new InvalidOperationException("Cannot create the raster compositor surface.");
        }
        _canvas = _surface.Canvas;
    }

    public void CompositeFrame() => CompositeFrameCore(false, false);

    /// <summary>
    /// Shared body of both composite entry points. It returns no failures, doing nothing, when
    /// disposed or without a canvas. It holds the scene's software render scope and read scope for
    /// the whole frame, and prepares CUDA imports before opening the backend frame scope in which
    /// drawing happens.
    /// </summary>
    private (Exception OperatorPreviewFailure, Exception ProjectionFailure) CompositeFrameCore(bool renderOperatorPreview, bool renderProjection)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        if (_disposed || _canvas == null) return default;
        using var mutation = _scene.AcquireSoftwareRenderScope();
        using var read = _scene.BeginRenderRead();
        var presentation = _scene.CapturePresentation();
        var transition = presentation.Transition;
        // A finished transition is cleared from the scene if it is still the active one, and this
        // frame renders without it.
        if (transition != null && transition.IsComplete)
        {
            _scene.TryClearActiveTransition(transition);
            transition = null;
        }

        float? transitionProgress = transition?.Progress;
        IDisposable completionScope = null;
        Exception completionFailure = null;
        try
        {
            // renderUncaptured widens CUDA preparation to items that only a display variant may
            // show.
            PrepareCudaFrames(presentation, transition, renderOperatorPreview || renderProjection);
            completionScope = _backend?.BeginFrame();
            return CompositeFrameInScope(
                renderOperatorPreview, renderProjection, presentation, transition, transitionProgress);
        }
        catch (Exception exception)
        {
            completionFailure = exception;
            throw;
        }
        finally
        {
            CompositorResourceQuarantine.CloseRenderScope(
                completionScope, completionFailure, this, ref _cleanupFailure);
        }
    }

    /// <summary>
    /// Renders one frame inside the backend scope. The two using scopes complete in reverse order
    /// on return, camera first and then native, releasing sources that no pass of this frame used,
    /// variants included. Variant failures are returned to the caller unless they require
    /// quarantine; Program failures propagate.
    /// </summary>
    private (Exception OperatorPreviewFailure, Exception ProjectionFailure) CompositeFrameInScope(
        bool renderOperatorPreview,
        bool renderProjection,
        ScenePresentationSnapshot presentation,
        ISceneTransition transition,
        float? transitionProgress)
    {
        var canvas = _canvas ?? throw new InvalidOperationException("The compositor surface is unavailable.");
        using var nativeDemand = BeginNativeDemandFrame();
        using var cameraDemand = BeginCameraDemandFrame();
        // Evictions queued from other threads are applied before any draw. The frame stamp then
        // advances, so entries stamped last frame sit at stamp − 1 and are protected from the
        // budget eviction that follows.
        DrainPendingEvictions();
        _cacheFrameStamp++;
        EvictItemCachesOverBudget();
        var gauge = _cacheGauge ??= MemoryCacheGauges.RegisterCompositor("skia");
        var cacheDiagnostics = CacheDiagnostics;
        gauge.Publish(in cacheDiagnostics);
        // The Program is the encoder/display boundary and is always rendered first in the shared frame.
        var compositeStart = Stopwatch.GetTimestamp();
        // Derived frames of the previous composite are released before drawing, so variant and
        // converted images from that frame are not returned alongside the new Program.
        ClearCurrentDisplayFrame();
        _programDisplayConverter?.Invalidate();
        ClearOperatorPreviewFrame();
        ClearProjectionFrame();
        RenderPresentation(canvas, presentation, transition, transitionProgress);
        FlushRenderedSurface(_surface);
        Exception operatorPreviewFailure = null;
        if (renderOperatorPreview)
        {
            try
            {
                RenderDisplayVariant(
                    presentation,
                    transition,
                    transitionProgress,
                    SceneRenderAudience.OperatorPreview,
                    ref _operatorPreviewSurface,
                    ref _operatorPreviewFrame);
                _operatorPreviewAvailable = true;
            }
            catch (Exception exception) when (!CompositorResourceQuarantine.RequiresQuarantine(exception))
            {
                // Only failures that do not need quarantine are captured. The Program frame stays
                // valid and the variant's flag stays false, so reading that variant then throws.
                operatorPreviewFailure = exception;
            }
        }
        Exception projectionFailure = null;
        if (renderProjection)
        {
            try
            {
                RenderDisplayVariant(
                    presentation,
                    transition,
                    transitionProgress,
                    SceneRenderAudience.Projection,
                    ref _projectionSurface,
                    ref _projectionFrame);
                _projectionAvailable = true;
            }
            catch (Exception exception) when (!CompositorResourceQuarantine.RequiresQuarantine(exception))
            {
                projectionFailure = exception;
            }
        }
        var elapsed = Stopwatch.GetElapsedTime(compositeStart);
        Interlocked.Increment(ref _frameCount);
        // Elapsed time is truncated to whole milliseconds before summing.
        Interlocked.Add(ref _totalCompositeTimeMs, (long)elapsed.TotalMilliseconds);

        if (_frameCount % 300 == 0)
        {
            DiagnosticsLogger.Frame("Compositor", _frameCount, elapsed.TotalMilliseconds);
            _ = Interlocked.Read(ref _pictureCacheMissCount);
        }
        return (operatorPreviewFailure, projectionFailure);
    }

    /// <summary>
    /// Backends implementing the checked interface flush through it; others use the plain Skia
    /// surface flush.
    /// </summary>
    private void FlushRenderedSurface(SKSurface surface)
    {
        if (_backend is ICheckedSkiaCompositorBackend checkedBackend)
        {
            checkedBackend.FlushSurface(surface);
            return;
        }
        surface.Flush();
    }

    /// <summary>
    /// Draws one presentation in this order: clear, background layer, content or transition,
    /// overlay. During a transition the clear is transparent and the backdrop transition paints
    /// both slide backdrops, so background items flagged as slide backdrops are skipped. Otherwise
    /// the clear uses the background color, or black.
    /// </summary>
    private void RenderPresentation(SKCanvas canvas, ScenePresentationSnapshot presentation,
        ISceneTransition transition, float? transitionProgress)
    {
        var sceneSize = presentation.Size ?? _initialSceneSize;
        if (transition != null)
        {
            canvas.Clear(SKColors.Transparent);
            RenderBackdropTransition(canvas, presentation, transition, sceneSize, transitionProgress);
        }
        else
        {
            canvas.Clear(presentation.BackgroundColor is { } color
                ? new SKColor(color.R, color.G, color.B, color.A)
                : SKColors.Black);
        }
        if (presentation.Background.Items.Length != 0)
            RenderItems(canvas, presentation.Background.Items, presentation.Background.Opacity, sceneSize,
                transition != null);
        if (transition != null)
            RenderTransition(canvas, presentation, transition, sceneSize, transitionProgress);
        else if (presentation.Content.Items.Length != 0)
            RenderItems(canvas, presentation.Content.Items, presentation.Content.Opacity, sceneSize);
        if (presentation.Overlay.Items.Length != 0)
            RenderItems(canvas, presentation.Overlay.Items, presentation.Overlay.Opacity, sceneSize);
    }

    /// <summary>
    /// Publishes a TransitionPass for the From/To callbacks, which receive only a canvas, and
    /// restores the previous pass afterwards, even on failure.
    /// </summary>
    private void RenderTransition(SKCanvas canvas, ScenePresentationSnapshot presentation,
        ISceneTransition transition, Size2D sceneSize, float? transitionProgress)
    {
        var previous = _transitionPass;
        _transitionPass = new TransitionPass(presentation, transition, sceneSize, _animationContext);
        _renderTransitionFrom ??= RenderTransitionFrom;
        _renderTransitionTo ??= RenderTransitionTo;
        try
        {
            transition.Render(canvas, _width, _height, _renderTransitionFrom, _renderTransitionTo, transitionProgress);
        }
        finally
        {
            _transitionPass = previous;
        }
    }

    private void RenderBackdropTransition(SKCanvas canvas, ScenePresentationSnapshot presentation,
        ISceneTransition transition, Size2D sceneSize, float? transitionProgress)
    {
        var previous = _transitionPass;
        _transitionPass = new TransitionPass(presentation, transition, sceneSize, _animationContext);
        _renderBackdropFrom ??= RenderBackdropFrom;
        _renderBackdropTo ??= RenderBackdropTo;
        try
        {
            transition.RenderBackdrop(canvas, _width, _height, _renderBackdropFrom, _renderBackdropTo, transitionProgress);
        }
        finally
        {
            _transitionPass = previous;
        }
    }

    /// <summary>
    /// The outgoing backdrop is drawn at the outgoing slide's scene size when the presentation
    /// records one.
    /// </summary>
    private void RenderBackdropFrom(SKCanvas canvas)
    {
        var pass = _transitionPass;
        RenderBackdrop(canvas, pass.Transition.FromBackdrop, pass.Presentation.Background.Opacity,
            pass.Presentation.TransitionFromSize ?? _initialSceneSize);
    }

    /// <summary>
    /// The incoming backdrop combines the presentation's background color with the image found
    /// among its background items.
    /// </summary>
    private void RenderBackdropTo(SKCanvas canvas)
    {
        var pass = _transitionPass;
        var backdrop = new SceneSlideBackdrop(
            pass.Presentation.BackgroundColor,
            SceneSlideBackdrop.FindImage(pass.Presentation.Background.Items));
        RenderBackdrop(canvas, backdrop, pass.Presentation.Background.Opacity, pass.SceneSize);
    }

    /// <summary>
    /// Fills the whole output with the backdrop color (black when none), then draws the optional
    /// image item through the one-slot array. The array is cleared afterwards so it holds no item
    /// between frames.
    /// </summary>
    private void RenderBackdrop(SKCanvas canvas, SceneSlideBackdrop backdrop, float layerOpacity, Size2D sceneSize)
    {
        _backdropPaint.Color = backdrop.Color is { } color
            ? new SKColor(color.R, color.G, color.B, color.A)
            : SKColors.Black;
        canvas.DrawRect(0, 0, _width, _height, _backdropPaint);
        var image = backdrop.Image;
        if (image == null) return;
        _backdropImage[0] = image;
        try
        {
            RenderItems(canvas, _backdropImage, layerOpacity, sceneSize);
        }
        finally
        {
            _backdropImage[0] = null;
        }
    }

    /// <summary>
    /// Outgoing content renders with the transition's from-context, switched to the current
    /// audience so variants keep their audience; the context is restored afterwards.
    /// </summary>
    private void RenderTransitionFrom(SKCanvas canvas)
    {
        var pass = _transitionPass;
        _animationContext = pass.Transition.FromRenderContext.WithAudience(pass.Saved.Audience);
        try
        {
            RenderItems(canvas, pass.Transition.FromContentItems, pass.Presentation.Content.Opacity,
                pass.Presentation.TransitionFromSize ?? _initialSceneSize);
        }
        finally
        {
            _animationContext = pass.Saved;
        }
    }

    private void RenderTransitionTo(SKCanvas canvas)
    {
        var pass = _transitionPass;
        RenderItems(canvas, pass.Presentation.Content.Items, pass.Presentation.Content.Opacity, pass.SceneSize);
    }

    /// <summary>
    /// Draws one layer's items in scene units. The canvas is scaled to output pixels and clipped to
    /// the scene rect. Each visible item with a video, canvas or foreground renderer is then drawn
    /// under its own save, transform, rotation, clip and opacity. Both save levels are restored by
    /// count in finally, so a failing item cannot leave the canvas transformed.
    /// </summary>
    private void RenderItems(SKCanvas canvas, SceneItem[] items, float layerOpacityMultiplier, Size2D sceneSize,
        bool skipSlideBackdrop = false)
    {
        int baseline = canvas.SaveCount;
        canvas.Save();
        try
        {
            float scaleX = _width / (float)sceneSize.Width;
            float scaleY = _height / (float)sceneSize.Height;
            // A zero, negative or non-finite scene size would give an unusable scale, so it throws
            // instead of drawing.
            if (!float.IsFinite(scaleX) || scaleX <= 0 || !float.IsFinite(scaleY) || scaleY <= 0)
                throw new InvalidOperationException("Scene dimensions cannot be mapped to this output.");
            canvas.Scale(scaleX, scaleY);
            canvas.ClipRect(SKRect.Create((float)sceneSize.Width, (float)sceneSize.Height),
                SKClipOperation.Intersect, false);
            var ctx = _animationContext;
            foreach (var item in items)
            {
                if (skipSlideBackdrop && item.IsSlideBackdrop) continue;
                var sourceBounds = item.Bounds;
                float sourceRotation = item.Rotation;
                var resolved = SceneItemAnimationResolver.Resolve(item, ctx, sourceBounds, sourceRotation, sceneSize);
                if (!resolved.Visible) continue;
                if (item.Video == null && item.CanvasRenderer == null && item.ForegroundRenderer == null) continue;
                // In the operator preview, the text item being edited is left out.
                if (IsPreviewEditingElement(item, ctx) && item.CanvasRenderer is TextCanvasRenderer) continue;
                float opacity = resolved.Opacity * layerOpacityMultiplier;
                // Bounds are computed before the opacity test; an item whose resolved opacity
                // times the layer multiplier is zero or less is skipped.
                var effectiveBounds = resolved.CenteredRotationBounds(scaleX, scaleY);
                if (opacity <= 0) continue;

                int itemSave = canvas.SaveCount;
                canvas.Save();
                try
                {
                    if (item.Transform != Matrix3x2.Identity)
                    {
                        var matrix = ToSKMatrix(item.Transform);
                        canvas.Concat(ref matrix);
                    }
                    // Rotation is applied about the item's centre in output pixels: after moving
                    // to the centre, the scale is undone, the rotation applied and the scale
                    // reapplied. With scaleX 2 and scaleY 1, rotating in scene units would shear
                    // the item; this order keeps it rigid on the output.
                    if (resolved.Rotation != 0)
                    {
                        float centerX = effectiveBounds.X + effectiveBounds.Width / 2;
                        float centerY = effectiveBounds.Y + effectiveBounds.Height / 2;
                        canvas.Translate(centerX, centerY);
                        canvas.Scale(1 / scaleX, 1 / scaleY);
                        canvas.RotateDegrees(resolved.Rotation);
                        canvas.Scale(scaleX, scaleY);
                        canvas.Translate(-centerX, -centerY);
                    }
                    _clipGeometry.Apply(canvas, item.Clips,
                        new Rect2D(effectiveBounds.X, effectiveBounds.Y, effectiveBounds.Width, effectiveBounds.Height),
                        resolved.AnimationClip);
                    // Opacity is above zero here; values below 1 truncate to a byte, so 0.5 gives
                    // alpha 127.
                    byte alpha = opacity < 1 ? (byte)(opacity * 255) : (byte)255;
                    var foreground = item.ForegroundRenderer;
                    if (foreground != null)
                    {
                        // The foreground lays out with the item's committed element and is dropped
                        // when it has nothing visible.
                        foreground.UpdateLayout(ctx with { CommittedElement = item.CommittedElement });
                        if (!foreground.HasVisibleContent) foreground = null;
                    }
                    // A translucent item with a foreground fades both together through one layer.
                    bool layered = foreground != null && alpha < 255;
                    // A translucent item with a visible foreground fades through one SaveLayer at
                    // the item alpha, and inside that layer both draw opaque. Otherwise the paint
                    // itself carries the alpha into the item draw, and the foreground receives the
                    // opacity directly.
                    _defaultPaint.Color = SKColors.White.WithAlpha(alpha);
                    if (layered) canvas.SaveLayer(_defaultPaint);
                    _defaultPaint.Color = SKColors.White.WithAlpha(layered ? (byte)255 : alpha);
                    RenderItem(canvas, item, ctx, sourceBounds, effectiveBounds, sceneSize, sourceRotation);
                    if (foreground != null)
                        RenderForeground(canvas, foreground, item.CommittedElement, ctx, sourceBounds,
                            effectiveBounds, layered ? 1 : opacity);
                }
                finally
                {
                    canvas.RestoreToCount(itemSave);
                }
            }
        }
        finally
        {
            canvas.RestoreToCount(baseline);
        }
    }

    /// <summary>
    /// Draws the foreground in the item's source coordinate space, mapped onto its effective
    /// bounds. The negated &gt; 0 tests also reject NaN sizes. Example: a 200×100 source drawn into
    /// 400×300 bounds scales by 2 horizontally and 3 vertically.
    /// </summary>
    private static void RenderForeground(SKCanvas canvas, IDirectCanvasRenderer renderer, SceneElement input,
        SceneItemRenderContext context, RectF sourceBounds, RectF bounds, float opacity)
    {
        if (!(sourceBounds.Width > 0) || !(sourceBounds.Height > 0) || !(bounds.Width > 0) || !(bounds.Height > 0))
            return;
        var foregroundContext = context with { CommittedElement = input };
        int save = canvas.Save();
        try
        {
            canvas.Translate(bounds.X, bounds.Y);
            canvas.Scale(bounds.Width / sourceBounds.Width, bounds.Height / sourceBounds.Height);
            renderer.DrawOnCanvas(canvas, opacity, foregroundContext);
        }
        finally
        {
            canvas.RestoreToCount(save);
        }
    }

    /// <summary>
    /// Exposes the committed surface's GPU texture without creating a snapshot, copy, or readback.
    /// A false result means no current surface or no native texture backend exists.
    /// </summary>
    public bool TryGetGpuTexture(out GpuTextureHandle texture)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        texture = default;
        // Raster compositors have no texture to expose.
        if (_disposed || _backend == null) return false;
        return _backend.TryGetGpuTexture(out texture);
    }

    /// <summary>
    /// Reads the composited BGRA frame into the caller's pre-allocated buffer.
    /// </summary>
    public unsafe bool TryReadPixels(Span<byte> destination)
    {
        // Reads the Program surface as packed sRGB BGRA premultiplied rows of width × 4 bytes. SDR
        // with a backend delegates to the backend; HDR or raster paths read the snapshot from
        // GetCurrentSdrFrame, converting HDR10 first. A 1920×1080 frame needs 8,294,400 bytes.
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        if (_disposed || _surface == null) return false;
        int stride = checked(_width * 4);
        if (destination.Length < checked(stride * _height))
            throw new ArgumentException("The destination cannot hold the packed BGRA compositor frame.", nameof(destination));
        if (!ColorPlan.IsHdr && _backend is { } gpuBackend)
            return gpuBackend.TryReadPixels(destination, _width, _height, stride);

        var borrowed = _backend?.BeginFrame();
        Exception cleanupFailure = null;
        try
        {
            var image = GetCurrentSdrFrame();
            using var colorSpace = SKColorSpace.CreateSrgb();
            var info = new SKImageInfo(_width, _height, SKColorType.Bgra8888, SKAlphaType.Premul, colorSpace);
            // A synchronous flush waits for pending GPU work before the pixels are read.
            _backend?.GrContext?.Flush(true, true);
            fixed (byte* destinationPtr = &destination.GetPinnableReference())
            {
                bool result = image.ReadPixels(info, (IntPtr)destinationPtr, stride);
                // A failed read throws when a backend exists; the raster path reports it as false.
                if (!result && _backend != null)
                    throw new InvalidOperationException("GPU compositor display readback failed.");
                return result;
            }
        }
        catch (Exception exception)
        {
            cleanupFailure = exception;
            throw;
        }
        finally
        {
            CompositorResourceQuarantine.CloseRenderScope(
                borrowed, cleanupFailure, this, ref _cleanupFailure);
        }
    }

    /// <summary>
    /// Returns an independently owned frame. Snapshotting a native render target
    /// may allocate; do not call this in the production recording loop.
    /// </summary>
    public SKImage GetCurrentFrameImage()
    {
        // Copies the current Program into a new surface owned by the caller, GPU-backed and
        // budgeted when a context exists. HDR plans copy the converted SDR frame; SDR plans draw
        // the surface directly. If closing the native scope fails after the copy succeeded, the
        // result is quarantined before the failure propagates.
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        if (_disposed) return null;
        var borrowed = _backend?.BeginFrame();
        Exception cleanupFailure = null;
        SKImage result = null;
        try
        {
            if (_surface == null) return null;
            using var colorSpace = SKColorSpace.CreateSrgb();
            var info = new SKImageInfo(_width, _height, SKColorType.Bgra8888, SKAlphaType.Premul, colorSpace);
            using var copy = (_backend?.GrContext is { } context
                ? SKSurface.Create(context, true, info)
                : SKSurface.Create(info)) ??
                throw new InvalidOperationException("Cannot allocate an independently owned compositor snapshot.");
            // Src blending replaces the copy's pixels, alpha included, instead of blending over
            // its initial contents.
            using var paint = new SKPaint { BlendMode = SKBlendMode.Src, IsAntialias = false };
            if (ColorPlan.IsHdr)
                copy.Canvas.DrawImage(GetCurrentSdrFrame(), 0, 0, paint);
            else
                _surface.Draw(copy.Canvas, 0, 0, paint);
            result = copy.Snapshot() ??
                throw new InvalidOperationException("Cannot snapshot the copied compositor frame.");
            return result;
        }
        catch (Exception exception)
        {
            cleanupFailure = exception;
            throw;
        }
        finally
        {
            try
            {
                CompositorResourceQuarantine.CloseRenderScope(
                    borrowed, cleanupFailure, this, ref _cleanupFailure);
            }
            catch (Exception cleanup) when (result != null)
            {
                CompositorResourceQuarantine.Retain(result, cleanup);
                throw;
            }
        }
    }

    /// <summary>Draws the completed Program live, without copying or reading it back.</summary>
    internal void DrawCurrentFrame(SKCanvas canvas, GRContext context, SKRect destination)
    {
        // Draws the live Program onto a caller canvas of the same GPU context. Context handles are
        // compared, so a canvas of another context is rejected, and the destination must be finite
        // and non-empty.
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(context);
        ObjectDisposedException.ThrowIf(canvas.Handle == 0, canvas);
        if (context.Handle == 0 || _backend?.GrContext?.Handle != context.Handle)
            throw new ArgumentException("Direct Program drawing requires the compositor GPU context.", nameof(context));
        if (!float.IsFinite(destination.Left) || !float.IsFinite(destination.Top) ||
            !float.IsFinite(destination.Width) || !float.IsFinite(destination.Height) ||
            destination.Width <= 0 || destination.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(destination));

        var borrowed = _backend.BeginFrame();
        Exception cleanupFailure = null;
        try
        {
            canvas.Save();
            Exception drawFailure = null;
            try
            {
                canvas.Translate(destination.Left, destination.Top);
                // Maps the full output onto the destination: a 1920×1080 Program drawn into a
                // 960×540 rect scales by 0.5 after translating to the rect's corner.
                canvas.Scale(destination.Width / _width, destination.Height / _height);
                if (ColorPlan.IsHdr)
                    canvas.DrawImage(GetCurrentSdrFrame(), 0, 0);
                else
                    _surface.Draw(canvas, 0, 0, null);
            }
            catch (Exception exception)
            {
                drawFailure = exception;
                throw;
            }
            finally
            {
                // The canvas is restored even after a draw failure; a restore failure is wrapped
                // together with the draw failure when there was one.
                try { canvas.Restore(); }
                catch (Exception cleanup)
                {
                    throw drawFailure == null
                        ? new CompositorRenderCleanupException(cleanup)
                        : new CompositorRenderCleanupException(drawFailure, cleanup);
                }
            }
        }
        catch (Exception exception)
        {
            cleanupFailure = exception;
            throw;
        }
        finally
        {
            CompositorResourceQuarantine.CloseRenderScope(
                borrowed, cleanupFailure, this, ref _cleanupFailure);
        }
    }

    /// <summary>
    /// Renders the Program and the requested display variants, returning the display variants' failures.
    /// </summary>
    internal (Exception OperatorPreviewFailure, Exception ProjectionFailure) CompositeProgramFrame(
        bool renderOperatorPreview, bool renderProjection)
    {
        // Variants derive their contexts from the current one with WithAudience, so the current
        // context must be the Program audience.
        _renderAccess.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_animationContext.Audience != SceneRenderAudience.Program)
            throw new InvalidOperationException(
                "Paired display rendering requires a Program animation context.");
        return CompositeFrameCore(renderOperatorPreview, renderProjection);
    }

    /// <summary>
    /// Returns the retained Program frame, or its HDR10 conversion when the plan defines HDR10
    /// output. The converter is created once and invalidated whenever a frame is retained or
    /// discarded.
    /// </summary>
    internal SKImage GetProgramDisplayFrame()
    {
        var frame = GetRetainedProgramFrame();
        var hdr10 = ColorPlan.Hdr10Output;
        if (hdr10 == null) return frame;
        var borrowed = _backend?.BeginFrame();
        Exception cleanupFailure = null;
        try
        {
            if (_programDisplayConverter == null)
                _programDisplayConverter = new SkiaHdrDisplayConverter(
                    _backend?.GrContext, _renderAccess, _width, _height, hdr10);
            return _programDisplayConverter.Render(frame);
        }
        catch (Exception exception)
        {
            cleanupFailure = exception;
            throw;
        }
        finally
        {
            CompositorResourceQuarantine.CloseRenderScope(
                borrowed, cleanupFailure, this, ref _cleanupFailure);
        }
    }

    /// <summary>
    /// Snapshots the live surface at most once per composite, keeping it in _currentDisplaySource
    /// until ClearCurrentDisplayFrame, and converts it for HDR10 plans.
    /// </summary>
    private SKImage GetCurrentSdrFrame()
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        _currentDisplaySource ??= _surface.Snapshot() ??
            throw new InvalidOperationException("Cannot retain the current compositor frame.");
        var hdr10 = ColorPlan.Hdr10Output;
        if (hdr10 == null) return _currentDisplaySource;
        _currentDisplayConverter ??= new SkiaHdrDisplayConverter(
            _backend?.GrContext, _renderAccess, _width, _height, hdr10);
        return _currentDisplayConverter.Render(_currentDisplaySource);
    }

    private void ClearCurrentDisplayFrame()
    {
        _currentDisplayConverter?.Invalidate();
        // The current snapshot may be the same image as the retained Program frame; in that case
        // it is left for that owner to dispose.
        if (!ReferenceEquals(_currentDisplaySource, _retainedProgramFrame))
            _currentDisplaySource?.Dispose();
        _currentDisplaySource = null;
    }

    /// <summary>Returns the operator-preview frame. If the composite produced no
    /// operator variant, this is the Program display frame.</summary>
    internal SKImage GetOperatorPreviewFrame()
        => GetDisplayVariantFrame(
            _operatorPreviewFrame,
            _operatorPreviewAvailable,
            ref _operatorDisplayConverter);

    /// <summary>Returns the projection frame. If the composite produced no
    /// projection variant, this is the Program display frame.</summary>
    internal SKImage GetProjectionDisplayFrame()
        => GetDisplayVariantFrame(
            _projectionFrame,
            _projectionAvailable,
            ref _projectionDisplayConverter);

    /// <summary>
    /// Shared body of the two variant getters. A variant that was not requested throws. A requested
    /// variant with no frame was skipped because nothing differed for its audience, so the Program
    /// display frame is returned; otherwise the frame is returned, or converted for HDR10.
    /// </summary>
    private SKImage GetDisplayVariantFrame(
        SKImage frame,
        bool available,
        ref SkiaHdrDisplayConverter converter)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!available)
            throw new InvalidOperationException(
                "The display audience was not requested for this frame.");
        if (frame == null) return GetProgramDisplayFrame();
        var hdr10 = ColorPlan.Hdr10Output;
        if (hdr10 == null) return frame;
        var borrowed = _backend?.BeginFrame();
        Exception cleanupFailure = null;
        try
        {
            converter ??= new SkiaHdrDisplayConverter(
                _backend?.GrContext, _renderAccess, _width, _height, hdr10);
            return converter.Render(frame);
        }
        catch (Exception exception)
        {
            cleanupFailure = exception;
            throw;
        }
        finally
        {
            CompositorResourceQuarantine.CloseRenderScope(
                borrowed, cleanupFailure, this, ref _cleanupFailure);
        }
    }

    /// <summary>
    /// Renders the presentation again for one display audience into its own surface and snapshots
    /// it. When no layer, and no outgoing transition content, has an item that could look different
    /// to that audience, nothing is rendered and targetFrame stays null; readers treat that as the
    /// Program frame.
    /// </summary>
    private void RenderDisplayVariant(
        ScenePresentationSnapshot presentation,
        ISceneTransition transition,
        float? transitionProgress,
        SceneRenderAudience audience,
        ref SKSurface targetSurface,
        ref SKImage targetFrame)
    {
        // All branches read the captured presentation snapshot.
        var saved = _animationContext;
        var displayContext = saved.WithAudience(audience);
        var fromDisplayContext = (transition?.FromRenderContext ?? default).WithAudience(audience);
        if (!HasDisplayDifference(
                presentation.Background.Items, presentation.Background.Opacity, displayContext) &&
            !HasDisplayDifference(
                presentation.Content.Items, presentation.Content.Opacity, displayContext) &&
            !HasDisplayDifference(
                presentation.Overlay.Items, presentation.Overlay.Opacity, displayContext) &&
            (transition == null ||
                !HasDisplayDifference(
                    transition.FromContentItems, presentation.Content.Opacity, fromDisplayContext)))
            return;

        targetSurface ??= CreateDisplayVariantSurface();
        var canvas = targetSurface.Canvas;
        int baseline = canvas.SaveCount;
        Exception failure = null;
        // The audience is switched only for this render. The previous context is restored in
        // finally, and the canvas is restored to its starting save count.
        _animationContext = displayContext;
        try
        {
            RenderPresentation(canvas, presentation, transition, transitionProgress);
            FlushRenderedSurface(targetSurface);
            targetFrame = targetSurface.Snapshot() ??
                throw new InvalidOperationException("Cannot retain the display variant frame.");
        }
        catch (Exception exception)
        {
            failure = exception;
            throw;
        }
        finally
        {
            _animationContext = saved;
            try { canvas.RestoreToCount(baseline); }
            catch (Exception cleanup)
            {
                throw new CompositorRenderCleanupException(
                    failure ?? new InvalidOperationException("Display canvas restoration failed."),
                    cleanup);
            }
        }
    }

    /// <summary>
    /// Reports whether an item may differ for this audience. Either it is flagged as able to differ
    /// in visibility, or it is the element being edited in the operator preview, drawn as text or
    /// as a line or arrow. Such an item counts only when it is visible for rendering in that
    /// context.
    /// </summary>
    private bool HasDisplayDifference(
        SceneItem[] items,
        float layerOpacity,
        SceneItemRenderContext previewContext)
    {
        foreach (var item in items)
        {
            bool differenceMayChangeVisibility = item.CanHaveOperatorPreviewVisibilityDifference;
            bool hasPreviewEditingGeometry =
                previewContext.Audience == SceneRenderAudience.OperatorPreview &&
                _previewEditingElementId != null &&
                string.Equals(item.ElementId, _previewEditingElementId, StringComparison.Ordinal) &&
                (item.CanvasRenderer is TextCanvasRenderer or GeometricCanvasRenderer { IsLineOrArrow: true });
            if ((differenceMayChangeVisibility || hasPreviewEditingGeometry) &&
                SceneItemAnimationResolver.IsVisibleForRendering(item, previewContext, layerOpacity))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Variant surfaces use the Program's format and color space. On a GPU context they are created
    /// with budgeted set to false, unlike the snapshot copy in GetCurrentFrameImage.
    /// </summary>
    private SKSurface CreateDisplayVariantSurface()
    {
        using var colorSpace = ColorPlan.IsHdr ? SKColorSpace.CreateSrgbLinear() : SKColorSpace.CreateSrgb();
        var info = new SKImageInfo(
            _width,
            _height,
            ColorPlan.IsHdr ? SKColorType.RgbaF16 : SKColorType.Bgra8888,
            SKAlphaType.Premul,
            colorSpace);
        var surface = _backend?.GrContext is { } context
            ? SKSurface.Create(context, false, info)
            : SKSurface.Create(info);
        return surface ??
            throw new InvalidOperationException("Cannot create the display variant surface.");
    }

    /// <summary>
    /// Marks the variant unavailable, invalidates its converter and disposes its last snapshot; the
    /// surface itself is kept for reuse.
    /// </summary>
    private void ClearOperatorPreviewFrame()
    {
        _operatorPreviewAvailable = false;
        _operatorDisplayConverter?.Invalidate();
        _operatorPreviewFrame?.Dispose();
        _operatorPreviewFrame = null;
    }

    private void ClearProjectionFrame()
    {
        _projectionAvailable = false;
        _projectionDisplayConverter?.Invalidate();
        _projectionFrame?.Dispose();
        _projectionFrame = null;
    }

    public void SetAnimationContext(SceneItemRenderContext ctx)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        _animationContext = ctx;
    }

    /// <summary>
    /// Without an anchor, the edited element uses GeometricCalloutAnchor.All.
    /// </summary>
    public void SetPreviewEditingElement(string elementId)
        => SetPreviewEditingElement(
            elementId,
            GeometricCalloutAnchor.All);

    public void SetPreviewEditingElement(string elementId, GeometricCalloutAnchor calloutAnchor)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        _previewEditingElementId = elementId;
        // Clearing the element also clears the anchor, so callout geometry cannot stay active
        // without an element.
        _previewEditingCalloutAnchor = elementId == null ? GeometricCalloutAnchor.None : calloutAnchor;
    }

    private bool IsPreviewEditingElement(SceneItem item, SceneItemRenderContext ctx)
        => ctx.Audience == SceneRenderAudience.OperatorPreview &&
            _previewEditingElementId != null &&
            string.Equals(item.ElementId, _previewEditingElementId, StringComparison.Ordinal);

    /// <summary>
    /// Weak identity of the frame source last drawn for each item id. A mismatch in RenderItem
    /// means the source was replaced, and its caches are reset.
    /// </summary>
    private readonly Dictionary<int, WeakIdentity<IFrameSource>> _sourceOwners = new();
    /// <summary>
    /// EvictItemCaches does not check render access and only enqueues here; the queue is drained on
    /// the render thread at the next composite.
    /// </summary>
    private readonly ConcurrentQueue<int> _pendingEvictions = new();

    /// <summary>
    /// Queues an item's cached state for eviction at the start of the next composite.
    /// </summary>
    public void EvictItemCaches(int itemId) => _pendingEvictions.Enqueue(itemId);

    /// <summary>
    /// Removes every cached trace of each queued item: native imports and demand, the texture, the
    /// materializer slot, the owner record and the picture.
    /// </summary>
    private void DrainPendingEvictions()
    {
        while (_pendingEvictions.TryDequeue(out var itemId))
        {
            InvalidateNativeSource(itemId);
            _textureCache.Invalidate(itemId);
            _rawFrameMaterializer?.Invalidate(itemId);
            _sourceOwners.Remove(itemId);
            _pictureCache?.Invalidate(itemId);
        }
    }

    /// <summary>
    /// Backdrop fill paint, and a one-element array that lets RenderBackdrop pass a single item to
    /// RenderItems.
    /// </summary>
    private readonly SKPaint _backdropPaint = new() { IsAntialias = false };
    private readonly SceneItem[] _backdropImage = new SceneItem[1];
    private readonly SourceTextureCache _textureCache = new();
    private readonly ElementClipGeometryCache _clipGeometry = new();
    // Bounds are unchanged SceneGraph-owned references, so transition passes hit the same picture.
    private readonly CanvasPictureCache _pictureCache = new();
    /// <summary>
    /// 384 MiB, that is 402,653,184 bytes, shared by the texture and picture caches.
    /// </summary>
    private long _itemCacheBudgetBytes = 384L * 1024 * 1024;
    /// <summary>
    /// Current render context. SetAnimationContext replaces it, and variant and transition renders
    /// replace it temporarily and then restore it.
    /// </summary>
    private SceneItemRenderContext _animationContext = SceneItemRenderContext.NoAnimation;

    /// <summary>Maximum serially checked CPU picture plus GPU texture retained by item caches.</summary>
    internal long ItemCacheBudgetBytes
    {
        get => _itemCacheBudgetBytes;
        set
        {
            _renderAccess.VerifyAccess();
            // Zero is allowed; the next composite then evicts every entry older than the previous
            // frame.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _itemCacheBudgetBytes = value;
        }
    }

    /// <summary>Current serial CPU-picture plus GPU-texture retention after budgeted eviction.</summary>
    internal long ItemCacheBytes => _textureCache.RetainedBytes + _pictureCache.RetainedBytes;
    internal bool HasCachedItem(int itemId)
        => _textureCache.Contains(itemId) || _pictureCache.Contains(itemId);

    /// <summary>Serial budget state of the item caches.</summary>
    internal CompositorCacheDiagnostics CacheDiagnostics
        => new(
            _textureCache.Count,
            _pictureCache.Count,
            _itemCacheBytesAfterEviction,
            _itemCacheBudgetBytes,
            Math.Max(0, _itemCacheBytesAfterEviction - _itemCacheBudgetBytes),
            _maxItemCacheBytes,
            _itemCacheEvictions,
            0,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0,
            0L,
            0L);

    /// <summary>
    /// Stamps used to reclaim least-recently used source textures and CPU SKPictures. The current
    /// stamp prevents evicting items used by the frame being rendered.
    /// </summary>
    private long _cacheFrameStamp;
    /// <summary>
    /// After-eviction total published through CacheDiagnostics, the highest total seen before
    /// eviction, and the running count of evictions.
    /// </summary>
    private long _itemCacheBytesAfterEviction;
    private long _maxItemCacheBytes;
    private long _itemCacheEvictions;

    /// <summary>
    /// Evicts least-recently used entries until the combined bytes fit the budget, choosing between
    /// the texture and picture caches by their own frame stamps. It stops early when the older
    /// candidate was used in the previous or current frame, so the total may stay over budget.
    /// Example: at stamp 100 with texture LRU 97 and picture LRU 99, the texture goes first; once
    /// the oldest stamp is 99, eviction ends.
    /// </summary>
    private void EvictItemCachesOverBudget()
    {
        int evictions = 0;
        long retainedBeforeEviction = ItemCacheBytes;
        if (retainedBeforeEviction > _maxItemCacheBytes)
            _maxItemCacheBytes = retainedBeforeEviction;

        while (ItemCacheBytes > _itemCacheBudgetBytes)
        {
            // Texture and picture stamps live in separate domains. Compare their own stamps directly:
            // retained byte totals vary by pixel dimensions and make a mixed-unit comparison arbitrary.
            bool hasTexture = _textureCache.TryGetLeastRecentlyUsed(out int textureItemId,
                out long textureLastUsed);
            bool hasPicture = _pictureCache.TryGetLeastRecentlyUsed(out int pictureItemId,
                out long pictureLastUsed);
            if (!hasTexture && !hasPicture) break;
            // On equal stamps the texture is evicted first.
            bool evictTexture = hasTexture && (!hasPicture || textureLastUsed <= pictureLastUsed);
            long selectedLastUsed = evictTexture ? textureLastUsed : pictureLastUsed;
            // Entries used by the previous or current frame are never evicted.
            if (selectedLastUsed >= _cacheFrameStamp - 1) break;
            if (evictions++ == 0) _ = ItemCacheBytes;
            if (evictTexture)
            {
                // A texture eviction also drops the raw materializer slot and the owner record, so
                // the next draw of that item treats its source as new and re-imports it.
                _textureCache.Invalidate(textureItemId);
                _rawFrameMaterializer?.Invalidate(textureItemId);
                _sourceOwners.Remove(textureItemId);
            }
            else
            {
                _pictureCache.Invalidate(pictureItemId);
            }
        }
        // Without evictions, the pre-eviction total is reused instead of summing the caches again.
        _itemCacheBytesAfterEviction = evictions > 0 ? ItemCacheBytes : retainedBeforeEviction;
        _itemCacheEvictions += evictions;
    }

    /// <summary>
    /// Draws one item at its effective bounds. Canvas renderers go through a recorded SKPicture
    /// cached by item id and content key. Video sources go through the camera path, native imports,
    /// the texture cache or a leased read. The paint's alpha, set by RenderItems, carries the item
    /// opacity.
    /// </summary>
    private void RenderItem(SKCanvas canvas, SceneItem item, SceneItemRenderContext ctx,
        RectF sourceBounds, RectF effectiveBounds, Size2D sceneSize, float sourceRotation,
        IDirectCanvasRenderer fallbackRenderer = null)
    {
        // An item that no longer presents a video source releases its native and cached source state.
        if ((item.CanvasRenderer != null || item.Video == null) && _sourceOwners.Remove(item.Id))
        {
            // An item that has switched to a canvas renderer, or lost its video, releases its
            // native copies, demand, texture and materializer slot, but only if it had an owner
            // record.
            InvalidateNativeSource(item.Id);
            _textureCache.Invalidate(item.Id);
            _rawFrameMaterializer?.Invalidate(item.Id);
        }
        var renderer = fallbackRenderer ?? item.CanvasRenderer;
        if (renderer != null)
        {
            // A fallback renderer draws without the item's committed element.
            var elementContext = fallbackRenderer == null ? item.CommittedElement : null;
            // The fallback renderer receives a context without a committed element.
            var renderContext = ctx with { CommittedElement = elementContext };
            if (renderer is ImageCanvasRenderer boundImage) boundImage.BindCommittedInput(elementContext);
            else if (renderer is TextCanvasRenderer boundText) boundText.BindCommittedInput(elementContext);
            var source = sourceBounds;
            // A degenerate or non-finite source size, or a scale factor derived from one, ends the
            // draw without drawing anything.
            if (source.Width <= 0 || source.Height <= 0 ||
                !float.IsFinite(source.Width) || !float.IsFinite(source.Height)) return;

            // Scale from intrinsic source units to effective bounds: a 200×100 source drawn in
            // 400×200 bounds uses 2 and 2.
            float scaleX = effectiveBounds.Width / source.Width;
            float scaleY = effectiveBounds.Height / source.Height;
            if (scaleX <= 0 || scaleY <= 0 || !float.IsFinite(scaleX) || !float.IsFinite(scaleY)) return;
            var totalMatrix = canvas.TotalMatrix;

            // Text that depends on its placement rasterizes its PDF content for the target matrix first.
            if (renderer is TextCanvasRenderer { HasOwnerIndependentContentKey: false } pdfText)
            {
                // Placement-dependent text rasterizes its PDF content for the final device matrix
                // before recording. The request does not wait, and the matrix is kept for the text
                // draw inside the recording.
                renderer.UpdateLayout(renderContext);
                canvas.Save();
                try
                {
                    canvas.Translate(effectiveBounds.X, effectiveBounds.Y);
                    canvas.Scale(scaleX, scaleY);
                    totalMatrix = canvas.TotalMatrix;
                    pdfText.PreparePdfRaster(
                        totalMatrix,
                        default,
                        wait: false,
                        PdfRasterPriority.Visible);
                }
                finally { canvas.Restore(); }
            }
            if (renderer is ImageCanvasRenderer pdfImage)
            {
                // Image renderers lay out here unconditionally; only those with PDF fragment
                // content prepare a raster for the final matrix.
                renderer.UpdateLayout(renderContext);
                if (pdfImage.HasPdfFragmentContent)
                {
                    canvas.Save();
                    try
                    {
                        canvas.Translate(effectiveBounds.X, effectiveBounds.Y);
                        canvas.Scale(scaleX, scaleY);
                        totalMatrix = canvas.TotalMatrix;
                        pdfImage.PreparePdfRaster(
                            totalMatrix,
                            default,
                            wait: false,
                            PdfRasterPriority.Visible);
                    }
                    finally { canvas.Restore(); }
                }
            }

            // Content key omits placement. Picture and provider/Skottie key include native intrinsic bounds.
            var contentKey = renderer.GetContentKey(in renderContext);
            // The picture cache key also takes the scene size, the intrinsic size and, for strokes
            // only, the source origin the stroke draws at.
            var intrinsicBounds = new Size2D(source.Width, source.Height);
            var punchPoint = renderer is StrokeCanvasRenderer
                ? new SkiaSharp.SKPoint(source.X, source.Y)
                : default;
            GeometricCalloutAnchor previewCalloutGeometry =
                IsPreviewEditingElement(item, renderContext) &&
                renderer is GeometricCanvasRenderer { IsLineOrArrow: true } ?
                _previewEditingCalloutAnchor : GeometricCalloutAnchor.None;
            // A preview callout anchor bypasses the cache: the picture is recorded fresh, never
            // stored, and disposed after drawing.
            bool uncached = previewCalloutGeometry != GeometricCalloutAnchor.None;
            var cached = uncached ? null : _pictureCache.TryGet(
                item.Id, renderer, in contentKey, sceneSize, intrinsicBounds, punchPoint, _cacheFrameStamp);
            if (cached == null)
            {
                // Strokes and images report exact overflow without a separate layout pass.
                bool hasExactVisualInsets = renderer is StrokeCanvasRenderer or ImageCanvasRenderer;
                // Other renderers lay out before their overflow insets are read. The insets are
                // fitted against the source and output sizes, and the recording rect extends
                // beyond the source rect by them.
                if (!hasExactVisualInsets) renderer.UpdateLayout(renderContext);
                var insets = renderer.OverflowInsets.FitWithin(source.Width, source.Height, _width, _height);
                var recordRect = new SkiaSharp.SKRect(
                    -insets.Left, -insets.Top,
                    source.Width + insets.Right, source.Height + insets.Bottom);
                // Large insets can make the rect non-finite, and then nothing is recorded.
                if (!float.IsFinite(recordRect.Width) || !float.IsFinite(recordRect.Height)) return;
                var recording = _pictureRecorder.BeginRecording(recordRect);
                try
                {
                    if (renderer is StrokeCanvasRenderer stroke)
                        stroke.DrawOnCanvas(recording, 1.0f, source.X, source.Y, renderContext);
                    else if (previewCalloutGeometry != GeometricCalloutAnchor.None &&
                        renderer is GeometricCanvasRenderer geometricCallout)
                        geometricCallout.DrawOnCanvas(
                            recording,
                            1.0f,
                            previewCalloutGeometry,
                            renderContext);
                    else if (renderer is ImageCanvasRenderer image)
                        image.DrawOnCanvas(recording, 1.0f, renderContext, totalMatrix);
                    else if (renderer is TextCanvasRenderer text)
                        text.DrawOnCanvas(recording, 1.0f, renderContext, totalMatrix);
                    else renderer.DrawOnCanvas(recording, 1.0f, renderContext);
                }
                catch (Exception recordingException)
                {
                    // Ending the recording after a failure keeps the shared recorder usable for
                    // the next item; a cleanup failure is wrapped together with the recording
                    // failure.
                    try { _pictureRecorder.EndRecording()?.Dispose(); }
                    catch (Exception cleanup)
                    { throw new CompositorRenderCleanupException(recordingException, cleanup); }
                    throw;
                }
                var built = _pictureRecorder.EndRecording();
                // Cached pictures stay owned by the picture cache; uncached ones are disposed in
                // the finally block below.
                if (!uncached) _pictureCache.Update(
                    item.Id,
                    built,
                    renderer,
                    in contentKey,
                    sceneSize,
                    intrinsicBounds,
                    punchPoint,
                    _cacheFrameStamp);
                Interlocked.Increment(ref _pictureCacheMissCount);
                cached = built;
            }
            // Preserve the committed picture's intrinsic geometry/color space exactly.
            canvas.Save();
            try
            {
                canvas.Translate(effectiveBounds.X, effectiveBounds.Y);
                canvas.Scale(scaleX, scaleY);
                // A filtered draw replaces the plain draw; the finally block still restores the
                // canvas.
                if (TryDrawFilteredPicture(canvas, item, cached)) return;
                // A paint is passed only when the item is translucent, so opaque pictures draw
                // without one.
                if (_defaultPaint.Color.Alpha < 255)
                    canvas.DrawPicture(cached, _defaultPaint);
                else
                    canvas.DrawPicture(cached);
            }
            finally
            {
                canvas.Restore();
                if (uncached) cached.Dispose();
            }
        }
        else if (item.Video != null)
        {
            // Video path: if the owner record no longer matches this source object, the native
            // state, texture and materializer slot are reset and a new weak identity is recorded.
            var source = item.Video;
            int sourceId = item.Id;
            if (!_sourceOwners.TryGetValue(sourceId, out var owner) || !owner.Matches(source))
            {
                // Force the next present to re-import the new owner before its first version
                // comparison, even if its version numbering begins at the previous owner's value.
                InvalidateNativeSource(sourceId);
                _textureCache.Invalidate(sourceId);
                _rawFrameMaterializer?.Invalidate(sourceId);
                _sourceOwners.TryGetValue(sourceId, out var previousOwner);
                _sourceOwners[sourceId] = WeakIdentity<IFrameSource>.Capture(source, previousOwner);
            }
            // Camera providers are handled entirely by DrawCameraFrame, with its own caches, and
            // skip the generic paths below.
            if (source is CameraFrameProvider cameraProvider)
            {
                DrawCameraFrame(canvas, item, cameraProvider, effectiveBounds, sourceRotation, sceneSize);
                return;
            }
            // Native imports win when available; otherwise the texture cached for this exact frame
            // version is reused before a read is leased.
            if (TryDrawNativeFrame(canvas, item, source, effectiveBounds)) return;
            long version = source.FrameVersion;
            var cachedFrame = _textureCache.TryGetCached(sourceId, version, _cacheFrameStamp);
            if (cachedFrame != null) { DrawSourceImage(canvas, item, cachedFrame, effectiveBounds); return; }
            if (!source.TryAcquireRead(out var sourceRead)) return;
            try
            {
                var frame = sourceRead.Frame;
                // Raw planar and BGRA frames are materialized and cached. Ready images are drawn
                // directly without caching, and bitmaps are wrapped once and cached by frame
                // version. Unknown formats throw a capability error for leased providers and are
                // skipped for others.
                switch (frame.Format)
                {
                    case FrameFormat.Nv12:
                    case FrameFormat.Bgra32:
                    case FrameFormat.P010:
                        MaterializeAndDrawRawFrame(
                            canvas, item, sourceRead.FrameVersion, in frame, effectiveBounds);
                        return;
                    case FrameFormat.Bitmap:
                        if (frame.Image != null)
                        {
                            DrawSourceImage(canvas, item, frame.Image, effectiveBounds);
                        }
                        else if (frame.Bitmap != null)
                        {
                            var image = SKImage.FromBitmap(frame.Bitmap) ??
                                throw new InvalidOperationException(
                                    "Cannot materialize the leased bitmap source.");
                            _textureCache.UpdateCache(
                                sourceId, image, sourceRead.FrameVersion, _cacheFrameStamp);
                            DrawSourceImage(canvas, item, image, effectiveBounds);
                        }
                        return;
                    default:
                        if (source is ILeasedFrameProvider)
                            throw new FrameSourceGpuCapabilityException(
                                sourceId,
                                frame.Format,
                                FrameSourceGpuCapabilityFailure.UnsupportedLeasedFrameFormat);
                        return;
                }
            }
            finally
            {
                sourceRead.Dispose();
            }
        }
    }

    /// <summary>
    /// The old texture entry is dropped before materializing into this item's slot. The new image
    /// is cached with the materializer's unshared retained bytes, so the budget counts the memory
    /// the materializer keeps for it.
    /// </summary>
    private void MaterializeAndDrawRawFrame(
        SKCanvas canvas,
        SceneItem item,
        long frameVersion,
        in FrameData frame,
        RectF bounds)
    {
        int sourceId = item.Id;
        _textureCache.Invalidate(sourceId);
        var materializer = _rawFrameMaterializer ??
            throw new InvalidOperationException("Raw frame materialization is not initialized.");
        var image = materializer.Materialize(sourceId, in frame);
        _textureCache.UpdateCache(
            sourceId,
            image,
            frameVersion,
            _cacheFrameStamp,
            materializer.UnsharedRetainedBytes(sourceId));
        DrawSourceImage(canvas, item, image, bounds);
    }

    private void DrawStretchedImage(SKCanvas canvas, SKImage image, SKRect destRect, RectF bounds, int stretch,
        SKRect? clipOverride = null)
    {
        // Stretch values other than 3 draw straight into the destination. Value 3 draws clipped to
        // the clip override, or to the item bounds when none is given.
        if (stretch != 3)
        {
            canvas.DrawImage(image, destRect, _defaultPaint);
            return;
        }
        canvas.Save();
        try
        {
            // ClipOverride keeps camera FILL's backdrop bounded by its non-square output AABB while
            // preserving every pixel of the filtered source contained by that box.
            canvas.ClipRect(clipOverride ?? BoundsToSKRect(bounds), SKClipOperation.Intersect);
            canvas.DrawImage(image, destRect, _defaultPaint);
        }
        finally { canvas.Restore(); }
    }

    private void DrawSourceImage(SKCanvas canvas, SceneItem item, SKImage source, RectF bounds,
        SKRect? destinationOverride = null, SKRect? clipOverride = null)
    {
        // The destination comes from the override when given, otherwise from the item's stretch
        // and the source size. Applicable filters render first through the lazily created filter
        // chain, whose output replaces the source.
        int stretch = item.Stretch;
        var destination = destinationOverride ?? GetStretchedDestRect(bounds, stretch, source.Width, source.Height);
        var filters = item.Filters;
        var image = source;
        if (SkiaFilterChain.HasApplicableFilters(filters))
        {
            _filterChain ??= new SkiaFilterChain(_backend?.GrContext, _renderAccess, ColorPlan);
            image = _filterChain.Render(source, filters) ??
                throw new InvalidOperationException("An applicable source filter produced no output.");
        }
        DrawStretchedImage(canvas, image, destination, bounds, stretch, clipOverride);
    }

    /// <summary>
    /// Applies item filters to a recorded picture. Returns false when no filter applies, so the
    /// caller draws plainly, and true without drawing when the cull rect or clip is empty. With a
    /// picture extent, the filtered image is drawn in picture space at that extent. Otherwise the
    /// picture is rendered through the current matrix into a full-output image, which is drawn with
    /// an identity matrix.
    /// </summary>
    private bool TryDrawFilteredPicture(SKCanvas canvas, SceneItem item, SKPicture picture)
    {
        var filters = item.Filters;
        if (!SkiaFilterChain.HasApplicableFilters(filters)) return false;
        var cull = picture.CullRect;
        if (!float.IsFinite(cull.Left) || !float.IsFinite(cull.Top) ||
            !float.IsFinite(cull.Right) || !float.IsFinite(cull.Bottom))
            throw new InvalidOperationException("Filter picture bounds must be finite.");
        if (cull.IsEmpty || canvas.IsClipEmpty) return true;
        _filterChain ??= new SkiaFilterChain(_backend?.GrContext, _renderAccess, ColorPlan);
        if (_filterChain.TryGetPictureExtent(cull, out var extent))
        {
            var filtered = _filterChain.RenderPicture(picture, extent, filters, null) ??
                throw new InvalidOperationException("An applicable picture filter produced no output.");
            canvas.DrawImage(filtered, extent.Left, extent.Top, _defaultPaint);
        }
        else
        {
            var filtered = _filterChain.RenderPicture(
                    picture, new SKRectI(0, 0, _width, _height), filters, canvas.TotalMatrix) ??
                throw new InvalidOperationException("An applicable picture filter produced no output.");
            int save = canvas.Save();
            try
            {
                canvas.ResetMatrix();
                canvas.DrawImage(filtered, 0, 0, _defaultPaint);
            }
            finally
            {
                canvas.RestoreToCount(save);
            }
        }
        return true;
    }

    private SKRect BoundsToSKRect(RectF bounds) => new(bounds.X, bounds.Y, bounds.Right, bounds.Bottom);

    /// <summary>
    /// A negative stretch or an empty source fills the bounds; otherwise MediaStretch computes the
    /// content rect for the stretch value.
    /// </summary>
    private static SKRect GetStretchedDestRect(RectF bounds, int stretch, int sourceWidth, int sourceHeight)
    {
        if (stretch < 0 || sourceWidth <= 0 || sourceHeight <= 0)
            return new SKRect(bounds.X, bounds.Y, bounds.Right, bounds.Bottom);
        var (cx, cy, cw, ch) = MediaStretch.ComputeContentRect(bounds.X, bounds.Y, bounds.Width, bounds.Height,
            sourceWidth, sourceHeight, stretch);
        return new SKRect((float)cx, (float)cy, (float)(cx + cw), (float)(cy + ch));
    }

    /// <summary>
    /// Maps the System.Numerics row-vector layout to Skia's: M11, M21 and M31 form Skia's first
    /// row, and M12, M22 and M32 its second. Matrix3x2.CreateTranslation(10, 20) sets M31 = 10 and
    /// M32 = 20, giving transX 10 and transY 20.
    /// </summary>
    private static SKMatrix ToSKMatrix(Matrix3x2 m) => new(m.M11, m.M21, m.M31, m.M12, m.M22, m.M32, 0, 0, 1);

    public void Dispose()
    {
        // Repeated calls return quietly, but a recorded cleanup failure is rethrown first and a
        // pending canvas exchange blocks disposal. _disposed is set before anything is released,
        // so a failure midway still leaves the compositor disposed; that failure is captured for
        // later calls and the instance is quarantined.
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        if (_disposed) return;
        if (_canvasExchange != null)
            throw new InvalidOperationException("The pending canvas exchange must settle before compositor disposal.");
        _disposed = true;
        _cacheGauge?.Dispose();
        _cacheGauge = null;
        try
        {
            // CUDA state and the frame channel are released before the backend cleanup scope
            // opens. Everything else below is released inside that scope, and the backend itself
            // goes last.
            DisposeCudaFrames();
            _programFrameChannel?.Dispose();
            _programFrameChannel = null;
            using (_backend?.BeginCleanup())
            {
                _outputScaleSource?.Dispose();
                _outputScaleSource = null;
                ClearCurrentDisplayFrame();
                _retainedProgramFrame?.Dispose();
                _retainedProgramFrame = null;
                ClearOperatorPreviewFrame();
                ClearProjectionFrame();
                _currentDisplayConverter?.Dispose();
                _currentDisplayConverter = null;
                _programDisplayConverter?.Dispose();
                _programDisplayConverter = null;
                _operatorDisplayConverter?.Dispose();
                _operatorDisplayConverter = null;
                _operatorPreviewSurface?.Dispose();
                _operatorPreviewSurface = null;
                _projectionDisplayConverter?.Dispose();
                _projectionDisplayConverter = null;
                _projectionSurface?.Dispose();
                _projectionSurface = null;
                _defaultPaint?.Dispose();
                _backdropPaint.Dispose();
                DisposeNativeSources();
                DisposeCameraSources();
                _filterChain?.Dispose();
                _filterChain = null;
                _textureCache.Dispose();
                _clipGeometry.Dispose();
                _rawFrameMaterializer?.Dispose();
                _rawFrameMaterializer = null;
                _sourceOwners.Clear();
                _pictureCache.Dispose();
                _pictureRecorder?.Dispose();
                // A storage backend owns its retained surface even when its SkiaSharp wrapper is
                // disposed. Release the reference to that storage without calling a second native
                // release; the no-backend path still owns the raster surface directly.
                if (_backend == null) _surface?.Dispose();
                _surface = null;
                _canvas = null;
            }
            _backend?.Dispose();
        }
        catch (Exception exception)
        {
            _cleanupFailure = ExceptionDispatchInfo.Capture(exception);
            CompositorResourceQuarantine.Retain(this, exception);
            throw;
        }
    }
    private void PrepareCudaFrames(ScenePresentationSnapshot presentation,
        ISceneTransition transition, bool renderUncaptured)
    {
        // Retry importers that could not retire on an earlier frame.
        for (int retiring = _cudaRetiring.Count - 1; retiring >= 0; retiring--)
        {
            // Walking backwards lets RemoveAt drop retired importers without skipping the next
            // one.
            if (_cudaRetiring[retiring].TryRetire())
                _cudaRetiring.RemoveAt(retiring);
        }

        _cudaUsed.Clear();
        _preparedBackgroundItemsUsed.Clear();
        // The used-sets are refilled from all three layers and, during a transition, from the
        // outgoing content under the from-context with the current audience.
        var saved = _animationContext;
        PrepareCudaItems(presentation.Background.Items, presentation.Background.Opacity, saved,
            renderUncaptured);
        PrepareCudaItems(presentation.Content.Items, presentation.Content.Opacity, saved,
            renderUncaptured);
        PrepareCudaItems(presentation.Overlay.Items, presentation.Overlay.Opacity, saved,
            renderUncaptured);
        if (transition != null)
        {
            var fromContext = transition.FromRenderContext;
            PrepareCudaItems(transition.FromContentItems, presentation.Content.Opacity,
                fromContext.WithAudience(saved.Audience), renderUncaptured);
        }

        _cudaUnused.Clear();
        _preparedBackgroundItemsUnused.Clear();
        // Backgrounds and CUDA imports not marked this frame are released; an importer that cannot
        // retire yet moves to the retiring list instead of being dropped.
        foreach (var item in _preparedCameraBackgrounds.Keys)
            if (!_preparedBackgroundItemsUsed.Contains(item)) _preparedBackgroundItemsUnused.Add(item);
        foreach (var item in _preparedBackgroundItemsUnused)
        {
            _preparedCameraBackgrounds[item].Dispose();
            _preparedCameraBackgrounds.Remove(item);
        }
        _preparedBackgroundItemsUnused.Clear();
        foreach (var sourceAndKind in _cudaPrepared)
            if (!_cudaUsed.Contains(sourceAndKind.Key)) _cudaUnused.Add(sourceAndKind.Key);
        foreach (var sourceAndKind in _cudaUnused)
        {
            var importer = _cudaPrepared[sourceAndKind].Importer;
            if (importer != null && !importer.TryRetire()) _cudaRetiring.Add(importer);
            _cudaPrepared.Remove(sourceAndKind);
        }
        _cudaUnused.Clear();
    }

    /// <summary>
    /// Marks the CUDA sources and camera backgrounds of video items that will be drawn. An item
    /// hidden from the Program still counts when variants render and it is visible to the
    /// projection audience.
    /// </summary>
    private void PrepareCudaItems(SceneItem[] items, float layerOpacity,
        SceneItemRenderContext context, bool renderUncaptured)
    {
        foreach (var item in items)
        {
            if (item.CanvasRenderer != null || item.Video is not IFrameSource source) continue;
            bool preparableCameraProvider = source is CameraFrameProvider;
            var cudaSource = (source as ICudaFrameSourceProvider)?.CudaFrameSource ?? source as ICudaFrameSource;
            if (cudaSource == null && !preparableCameraProvider) continue;
            var resolved = SceneItemAnimationResolver.Resolve(item, context, default);
            bool visible = resolved.Visible && resolved.Opacity * layerOpacity > 0;
            if (!visible && renderUncaptured)
            {
                // A display-only audience may still show the item.
                var uncapturedContext = context.WithAudience(SceneRenderAudience.Projection);
                resolved = SceneItemAnimationResolver.Resolve(item, uncapturedContext, default);
                visible = resolved.Visible && resolved.Opacity * layerOpacity > 0;
            }
            if (!visible) continue;
            if (cudaSource != null)
                PrepareCudaSource(cudaSource, ColorPlan.IsHdr);
            if (source is CameraFrameProvider cameraProvider)
                PrepareCameraBackground(item, cameraProvider);
        }
    }

    /// <summary>
    /// Prepares a key at most once per frame. A new entry gets an importer from a CUDA-capable
    /// backend, built with the HDR plan or the SDR plan; with no such backend the importer is null
    /// and the state becomes Unsupported.
    /// </summary>
    private void PrepareCudaSource(ICudaFrameSource source, bool hdr)
    {
        var key = new CudaSourceKey(source, hdr);
        if (!_cudaUsed.Add(key)) return;
        if (!_cudaPrepared.TryGetValue(key, out var entry))
        {
            entry = new CudaPreparedSource((_backend as ICudaFrameCompositorBackend)?
                .CreateCudaFrameImporter(hdr ? ColorPlan : _cudaSdrColorPlan));
            _cudaPrepared.Add(key, entry);
        }
        entry.State = entry.Importer?.Prepare(source) ?? CudaFramePreparation.Unsupported;
    }

    /// <summary>
    /// Keeps one prepared background per item per frame. The entry is reused while the provider and
    /// snapshot objects are unchanged; otherwise it is replaced. A media background whose lifetime
    /// lease cannot be acquired is prepared as having no snapshot, and CUDA-backed media is
    /// prepared as SDR.
    /// </summary>
    private void PrepareCameraBackground(SceneItem item, CameraFrameProvider provider)
    {
        if (!_preparedBackgroundItemsUsed.Add(item)) return;
        // The out snapshot, which may be null, is what the cached entry is compared against.
        provider.TryGetCameraBackground(out var snapshot);
        if (!_preparedCameraBackgrounds.TryGetValue(item, out var prepared) ||
            !ReferenceEquals(prepared.Provider, provider) ||
            !ReferenceEquals(prepared.Snapshot, snapshot))
        {
            prepared?.Dispose();
            _preparedCameraBackgrounds.Remove(item);
            IDisposable preparedLifetime = null;
            if (snapshot is CameraBackgroundMediaSnapshot media)
            {
                if (!media.TryAcquireLifetimeLease(out preparedLifetime)) snapshot = null;
            }
            prepared = new PreparedCameraBackground(provider, snapshot, preparedLifetime);
            _preparedCameraBackgrounds.Add(item, prepared);
        }
        prepared.CudaSource = prepared.Snapshot is CameraBackgroundMediaSnapshot preparedMedia
            ? (preparedMedia.FrameSource as ICudaFrameSourceProvider)?.CudaFrameSource ??
                preparedMedia.FrameSource as ICudaFrameSource
            : null;
        if (prepared.CudaSource != null) PrepareCudaSource(prepared.CudaSource, false);
    }

    /// <summary>
    /// Hands the background prepared this frame to the camera draw. Returns false when the item has
    /// none or it belongs to another provider, and then the camera is not drawn. The CUDA state and
    /// image come from the SDR key used for backgrounds.
    /// </summary>
    private bool TryGetPreparedCameraBackground(
        SceneItem item,
        CameraFrameProvider provider,
        out CameraBackgroundSnapshot snapshot,
        out CudaFramePreparation state,
        out SKImage image,
        out Func<IDisposable> acquireLifetime)
    {
        snapshot = null;
        state = CudaFramePreparation.Unsupported;
        image = null;
        acquireLifetime = null;
        if (!_preparedCameraBackgrounds.TryGetValue(item, out var prepared) ||
            !ReferenceEquals(prepared.Provider, provider))
            return false;
        snapshot = prepared.Snapshot;
        acquireLifetime = prepared.AcquirePreparedLifetime;
        if (prepared.CudaSource != null &&
            _cudaPrepared.TryGetValue(new CudaSourceKey(prepared.CudaSource, false), out var cuda))
        {
            state = cuda.State;
            image = cuda.Importer?.Image;
        }
        return true;
    }

    /// <summary>
    /// Draws a prepared CUDA import. Once the import is prepared in a supported state, the method
    /// releases CPU demand and stale CPU caches and returns true even when the importer has no
    /// image yet, so no other path draws the item.
    /// </summary>
    private bool TryDrawCudaFrame(SKCanvas canvas, SceneItem item, ICudaFrameSource source, RectF bounds)
    {
        bool hdr = ColorPlan.IsHdr;
        if (!_cudaPrepared.TryGetValue(new CudaSourceKey(source, hdr), out var prepared) ||
            prepared.State == CudaFramePreparation.Unsupported)
            return false;
        ReleaseNativeCpuDemand(item.Id);
        _textureCache.Invalidate(item.Id);
        _rawFrameMaterializer?.Invalidate(item.Id);
        if (prepared.Importer?.Image is { } image)
            DrawSourceImage(canvas, item, image, bounds);
        return true;
    }

    private void DisposeCudaFrames()
    {
        foreach (var prepared in _cudaPrepared.Values) prepared.Importer?.Dispose();
        foreach (var retiring in _cudaRetiring) retiring.Dispose();
        foreach (var prepared in _preparedCameraBackgrounds.Values) prepared.Dispose();
        _preparedCameraBackgrounds.Clear();
        _preparedBackgroundItemsUsed.Clear();
        _preparedBackgroundItemsUnused.Clear();
        _cudaPrepared.Clear();
        _cudaRetiring.Clear();
        _cudaUsed.Clear();
        _cudaUnused.Clear();
    }

    /// <summary>
    /// For non-camera sources, tries CUDA, IOSurface and DMA-BUF in that order; sources with none
    /// of these leave native tracking and return false. When no native image is produced, the stale
    /// native copy is dropped. For providers that support it, a CPU readback lease is then taken
    /// once and kept until a native draw succeeds or the item's native state is invalidated.
    /// </summary>
    private bool TryDrawNativeFrame(SKCanvas canvas, SceneItem item, IFrameSource source, RectF bounds)
    {
        var iosurface = (source as IIosurfaceFrameSourceProvider)?.IosurfaceFrameSource ??
            source as IIosurfaceFrameSource;
        var dmaBuf = (source as IDmaBufFrameSourceProvider)?.DmaBufFrameSource ?? source as IDmaBufFrameSource;
        var cuda = (source as ICudaFrameSourceProvider)?.CudaFrameSource ?? source as ICudaFrameSource;
        if (iosurface == null && dmaBuf == null && cuda == null)
        {
            InvalidateNativeSource(item.Id);
            return false;
        }
        _nativeSources.Add(item.Id);
        _nativeSourcesUsed.Add(item.Id);
        if (cuda != null && TryDrawCudaFrame(canvas, item, cuda, bounds)) return true;
        SKImage image = null;
        if (iosurface != null) image = TryCopyIosurfaceFrame(item.Id, iosurface);
        if (image == null && dmaBuf != null) image = TryCopyDmaBufFrame(item.Id, dmaBuf);
        if (image != null)
        {
            ReleaseNativeCpuDemand(item.Id);
            _textureCache.Invalidate(item.Id);
            _rawFrameMaterializer?.Invalidate(item.Id);
            DrawSourceImage(canvas, item, image, bounds);
            return true;
        }
        InvalidateNativeImage(item.Id);
        if (!_nativeCpuDemand.ContainsKey(item.Id) && source is ICpuReadbackDemandProvider demandProvider)
            _nativeCpuDemand.Add(item.Id, demandProvider.AcquireCpuReadbackLease());
        return false;
    }

    /// <summary>
    /// Copies an IOSurface frame through the backend unless the cache already holds an image for
    /// the same source, kind, version and owner generation. The old entry is disposed before
    /// adding, because Dictionary.Add throws on an existing id.
    /// </summary>
    private SKImage TryCopyIosurfaceFrame(int sourceId, IIosurfaceFrameSource native)
    {
        var lease = default(IosurfaceFrameReadLease);
        if (!native.TryAcquireIosurfaceFrame(out lease)) return null;
        try
        {
            if (_backend is not IIosurfaceCompositorBackend importer) return null;
            var frame = lease.Frame;
            if (!importer.CanImportIosurfaceFrame(in frame)) return null;
            var cached = TryGetNativeImage(sourceId, native, NativeFrameKind.Iosurface, lease.FrameVersion,
                lease.Identity.OwnerGeneration);
            if (cached != null) return cached;
            InvalidateNativeImage(sourceId);
            var image = importer.CopyIosurfaceFrame(lease.Frame);
            _nativeFrameCache.Add(sourceId, new NativeFrameCacheEntry(
                native, NativeFrameKind.Iosurface, lease.FrameVersion, lease.Identity.OwnerGeneration, image));
            return image;
        }
        catch (IosurfaceGpuCompletionException exception)
        {
            lease.Quarantine(exception);
            throw;
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Same caching for DMA-BUF frames, keyed by resource generation instead of owner generation.
    /// </summary>
    private SKImage TryCopyDmaBufFrame(int sourceId, IDmaBufFrameSource native)
    {
        if (!native.TryAcquireDmaBufFrame(out var lease)) return null;
        try
        {
            if (_backend is not IDmaBufCompositorBackend importer) return null;
            var frame = lease.Frame;
            if (!importer.CanImportDmaBufFrame(in frame)) return null;
            var cached = TryGetNativeImage(sourceId, native, NativeFrameKind.DmaBuf, lease.FrameVersion,
                lease.Identity.ResourceGeneration);
            if (cached != null) return cached;
            InvalidateNativeImage(sourceId);
            var image = importer.CopyDmaBufFrame(lease.Frame);
            _nativeFrameCache.Add(sourceId, new NativeFrameCacheEntry(
                native, NativeFrameKind.DmaBuf, lease.FrameVersion, lease.Identity.ResourceGeneration, image));
            return image;
        }
        catch (DmaBufGpuCompletionException exception)
        {
            lease.Quarantine(exception);
            throw;
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// A hit requires the same source object, frame kind, version and generation; anything else is
    /// a miss.
    /// </summary>
    private SKImage TryGetNativeImage(int sourceId, object native, NativeFrameKind kind, long version, long generation)
    {
        if (!_nativeFrameCache.TryGetValue(sourceId, out var entry) ||
            !ReferenceEquals(entry.Source, native) ||
            entry.Kind != kind ||
            entry.Version != version ||
            entry.Generation != generation)
            return null;
        return entry.Image;
    }

    private void InvalidateNativeImage(int sourceId)
    {
        if (_nativeFrameCache.TryGetValue(sourceId, out var entry))
        {
            entry.Image.Dispose();
            _nativeFrameCache.Remove(sourceId);
        }
    }

    private void ReleaseNativeCpuDemand(int sourceId)
    {
        if (_nativeCpuDemand.TryGetValue(sourceId, out var demand))
        {
            demand.Dispose();
            _nativeCpuDemand.Remove(sourceId);
        }
    }

    /// <summary>
    /// Drops the item's native copy and CPU demand and removes it from native tracking; callers
    /// handle texture and owner state.
    /// </summary>
    private void InvalidateNativeSource(int sourceId)
    {
        InvalidateNativeImage(sourceId);
        ReleaseNativeCpuDemand(sourceId);
        _nativeSources.Remove(sourceId);
    }

    private void DisposeNativeSources()
    {
        foreach (var entry in _nativeFrameCache.Values) entry.Image.Dispose();
        _nativeFrameCache.Clear();
        foreach (var demand in _nativeCpuDemand.Values) demand.Dispose();
        _nativeCpuDemand.Clear();
        _nativeSources.Clear();
        _nativeSourcesUsed.Clear();
        _unusedNativeSources.Clear();
    }

    /// <summary>
    /// Starts native tracking for a frame. The scope's Dispose releases items that took the native
    /// path earlier but not during this frame, including their texture, materializer slot and owner
    /// record.
    /// </summary>
    private NativeDemandFrameScope BeginNativeDemandFrame()
    {
        _nativeSourcesUsed.Clear();
        return new NativeDemandFrameScope(this);
    }

    private void CompleteNativeDemandFrame()
    {
        _unusedNativeSources.Clear();
        foreach (var sourceId in _nativeSources)
            if (!_nativeSourcesUsed.Contains(sourceId)) _unusedNativeSources.Add(sourceId);
        foreach (var sourceId in _unusedNativeSources)
        {
            InvalidateNativeSource(sourceId);
            _textureCache.Invalidate(sourceId);
            _rawFrameMaterializer?.Invalidate(sourceId);
            _sourceOwners.Remove(sourceId);
        }
        _unusedNativeSources.Clear();
    }

    internal bool HasRetainedProgramFrame => _retainedProgramFrame != null;

    /// <summary>
    /// NV12 readback needs a GPU context; disposed or raster compositors report false.
    /// </summary>
    internal bool SupportsNv12Readback
    {
        get
        {
            _renderAccess.VerifyAccess();
            _cleanupFailure?.Throw();
            return !_disposed && _backend?.GrContext != null;
        }
    }

    internal IProgramEncoderPreparation PrepareEncoder(int width, int height,
        ProgramEncoderPreparationFactory prepare, OutputColorPlan colorPlan = null)
    {
        ArgumentNullException.ThrowIfNull(prepare);
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var encoderPlan = colorPlan ?? OutputColorPlan.Resolve(null);
        // The encoder plan, or the default when it is null, must accept this compositor's scene
        // plan before the factory runs.
        encoderPlan.ValidateSceneInput(ColorPlan);
        return prepare(_backend, width, height, encoderPlan);
    }

    internal IProgramDisplayExporter CreateProgramDisplayExporter(Action stateChanged)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(stateChanged);
        if (_backend is not IProgramDisplayExportBackend exportBackend)
            throw new NotSupportedException("The active Program backend cannot export GPU display frames.");
        return exportBackend.CreateProgramDisplayExporter(_width, _height, stateChanged) ??
            throw new InvalidOperationException("The Program backend returned no display exporter.");
    }

    internal SkiaProgramFrameChannel CreateProgramFrameChannel(int width, int height,
        ProgramFrameTransform transform = null, OutputScaleFilter? scaleFilter = null, bool allowLiveGeometry = false)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        SkiaOutputScaleSource scaleSource = null;
        // A scale source is created only when the filter needs a real kernel for this size change,
        // and later channels reuse the same instance.
        if (scaleFilter is { } filter &&
            OutputResolutionPlan.ResolveScaleKernel(_width, _height, width, height, filter) != default)
        {
            scaleSource = _outputScaleSource ??= new SkiaOutputScaleSource(
                _backend?.GrContext, _renderAccess, _width, _height, ColorPlan);
        }
        return new SkiaProgramFrameChannel(_backend, _renderAccess, _width, _height, width, height,
            transform, scaleFilter, scaleSource, ColorPlan, allowLiveGeometry);
    }

    internal SkiaProgramFrameChannel CreateDisplayFrameChannel(int width, int height)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Display channels use bilinear scaling with no transform, scale source, color plan or
        // live geometry.
        return new SkiaProgramFrameChannel(_backend, _renderAccess, _width, _height, width, height,
            null, OutputScaleFilter.Bilinear, null, null, false);
    }

    internal SKImage GetRetainedProgramFrame()
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _retainedProgramFrame ??
            throw new InvalidOperationException("The retained Program frame is unavailable.");
    }

    internal void ConfigureProgramFrameTransform(ProgramFrameTransform transform, bool allowLiveGeometry = false)
    {
        _renderAccess.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(transform);
        // Transform and output scale are mutually exclusive, can be set once, and only before the
        // Program channel exists.
        if (_programTransform != null || _programFrameChannel != null || _programOutputScale.HasValue)
            throw new InvalidOperationException("Program output processing is fixed for the compositor lifetime.");
        transform.ValidateSource(_width, _height);
        _programTransform = transform;
        _allowLiveProgramGeometry = allowLiveGeometry;
    }

    internal void ConfigureProgramOutputScale(OutputScaleFilter scaleFilter)
    {
        _renderAccess.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!Enum.IsDefined(scaleFilter))
            throw new ArgumentOutOfRangeException(nameof(scaleFilter));
        if (_programTransform != null || _programFrameChannel != null || _programOutputScale.HasValue)
            throw new InvalidOperationException("Program output processing is fixed for the compositor lifetime.");
        _programOutputScale = scaleFilter;
    }

    internal IProgramFrameGpuInput TryCreateProgramGpuInput(IVideoEncoder encoder)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_backend?.GrContext == null || encoder is not IProgramFrameGpuEncoder gpuEncoder)
            return null;
        return gpuEncoder.TryCreateProgramGpuInput(_backend);
    }

    internal bool TryEncodeProgramGpuFrame(IProgramFrameGpuInput input, long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        if (_retainedProgramFrame == null)
            throw new InvalidOperationException("The retained program frame is unavailable for GPU submission.");
        return ProgramFrameReservationExtensions.TryEncodeProgramFrame(
            input, _retainedProgramFrame, captureTimestampNs, programSpan);
    }

    internal bool TryReadProgramNv12(Span<byte> destination)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_retainedProgramFrame == null) return false;
        // NV12 output uses the transform's size when one is configured. The buffer needs width ×
        // height / 2 × 3 bytes, so 1920×1080 needs 3,110,400.
        int width = _programTransform?.Width ?? _width;
        int height = _programTransform?.Height ?? _height;
        if (destination.Length < checked(width * height / 2 * 3))
            throw new ArgumentException("Destination cannot hold the channel NV12 frame.", nameof(destination));
        // Created lazily with the configured transform, scale and live-geometry setting, after
        // which those settings can no longer change.
        _programFrameChannel ??= CreateProgramFrameChannel(
            width, height, _programTransform, _programOutputScale, _allowLiveProgramGeometry);
        return _programFrameChannel.TryReadNv12(_retainedProgramFrame, _retainedProgramTransform, destination);
    }

    /// <summary>
    /// Snapshots the composited surface as the Program frame for encoders and readers. A per-frame
    /// transform must match the configured one exactly, or only in output size when live geometry
    /// is allowed. The previous frame is disposed unless it is the same image as the new snapshot
    /// or as the current display source, which keeps its own owner.
    /// </summary>
    internal void RetainProgramFrame(ProgramFrameTransform transform = null)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (transform != null)
        {
            transform.ValidateSource(_width, _height);
            if (_programTransform == null ||
                (_allowLiveProgramGeometry
                    ? !_programTransform.HasSameOutputSize(transform)
                    : !_programTransform.HasSameGeometry(transform)))
                throw new ArgumentException(
                    "Live Program processing cannot change the configured channel geometry.", nameof(transform));
        }
        var borrowed = _backend?.BeginFrame();
        Exception cleanupFailure = null;
        try
        {
            _outputScaleSource?.InvalidateFrame();
            _programDisplayConverter?.Invalidate();
            var frame = _surface.Snapshot() ??
                throw new InvalidOperationException("Cannot retain the completed program frame.");
            if (!ReferenceEquals(_retainedProgramFrame, frame) &&
                !ReferenceEquals(_retainedProgramFrame, _currentDisplaySource))
                _retainedProgramFrame?.Dispose();
            _retainedProgramFrame = frame;
            _retainedProgramTransform = transform ?? _programTransform;
        }
        catch (Exception exception)
        {
            cleanupFailure = exception;
            throw;
        }
        finally
        {
            CompositorResourceQuarantine.CloseRenderScope(
                borrowed, cleanupFailure, this, ref _cleanupFailure);
        }
    }

    /// <summary>
    /// Drops the retained Program frame and the variant frames of the same composite, keeping a
    /// frame the current display source still references.
    /// </summary>
    internal void DiscardRetainedProgramFrame()
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var borrowed = _backend?.BeginFrame();
        Exception cleanupFailure = null;
        try
        {
            _outputScaleSource?.InvalidateFrame();
            _programDisplayConverter?.Invalidate();
            ClearOperatorPreviewFrame();
            ClearProjectionFrame();
            if (!ReferenceEquals(_retainedProgramFrame, _currentDisplaySource))
                _retainedProgramFrame?.Dispose();
            _retainedProgramFrame = null;
            _retainedProgramTransform = null;
        }
        catch (Exception exception)
        {
            cleanupFailure = exception;
            throw;
        }
        finally
        {
            CompositorResourceQuarantine.CloseRenderScope(
                borrowed, cleanupFailure, this, ref _cleanupFailure);
        }
    }

    /// <summary>
    /// Reads the retained Program as packed sRGB BGRA, through the HDR10 conversion when the plan
    /// has one, and returns false when no frame is retained. A failed read throws on GPU
    /// compositors and returns false on raster ones.
    /// </summary>
    internal unsafe bool TryReadProgramPixels(Span<byte> destination)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        int required = checked(_width * _height * 4);
        if (destination.Length < required)
            throw new ArgumentException("The destination cannot hold the packed BGRA program frame.", nameof(destination));
        var borrowed = _backend?.BeginFrame();
        Exception cleanupFailure = null;
        try
        {
            if (_retainedProgramFrame == null) return false;
            var image = GetProgramDisplayFrame();
            _backend?.GrContext?.Flush(true, true);
            using var colorSpace = SKColorSpace.CreateSrgb();
            var info = new SKImageInfo(_width, _height, SKColorType.Bgra8888, SKAlphaType.Premul, colorSpace);
            fixed (byte* destinationPtr = &destination.GetPinnableReference())
            {
                bool result = image.ReadPixels(info, (IntPtr)destinationPtr, checked(_width * 4));
                if (!result && _backend?.GrContext != null)
                    throw new InvalidOperationException("GPU program frame readback failed.");
                return result;
            }
        }
        catch (Exception exception)
        {
            cleanupFailure = exception;
            throw;
        }
        finally
        {
            CompositorResourceQuarantine.CloseRenderScope(
                borrowed, cleanupFailure, this, ref _cleanupFailure);
        }
    }

    /// <summary>
    /// Compares sources by reference together with the HDR flag, so one source can hold an HDR
    /// entry as an item and an SDR entry as a camera background.
    /// </summary>
    private readonly record struct CudaSourceKey(ICudaFrameSource Source, bool Hdr)
    {
        public bool Equals(CudaSourceKey other)
            => ReferenceEquals(Source, other.Source) && Hdr == other.Hdr;

        public override int GetHashCode()
            => HashCode.Combine(RuntimeHelpers.GetHashCode(Source), Hdr);
    }

    // A camera item retains its own committed background snapshot and its lifetime lease.
    private sealed class PreparedCameraBackground : IDisposable
    {
        /// <summary>
        /// The reference count starts at 1 for the cache entry itself; each lifetime handle handed
        /// out adds one, and the lease is disposed when the count reaches zero. Example: with one
        /// outstanding handle, Dispose drops 2 to 1, and the lease stays until the handle is
        /// disposed. Once the count is zero, AcquireLifetime returns null.
        /// </summary>
        private readonly IDisposable _lifetime;
        private bool _retired;
        public ICudaFrameSource CudaSource;
        public CameraFrameProvider Provider { get; }
        public CameraBackgroundSnapshot Snapshot { get; }
        public Func<IDisposable> AcquirePreparedLifetime { get; }
        private int _references = 1;

        public PreparedCameraBackground(
            CameraFrameProvider provider,
            CameraBackgroundSnapshot snapshot,
            IDisposable lifetime)
        {
            Provider = provider;
            Snapshot = snapshot;
            _lifetime = lifetime;
            AcquirePreparedLifetime = AcquireLifetime;
        }

        private IDisposable AcquireLifetime()
        {
            if (_references == 0) return null;
            _references++;
            return new LifetimeReference(this);
        }

        public void Dispose()
        {
            // Retires the cache's own reference once; repeated calls do nothing.
            if (_retired) return;
            _retired = true;
            Release();
        }

        private void Release()
        {
            if (--_references != 0) return;
            // A lease disposal failure is wrapped, the instance is quarantined, and the wrapped
            // failure is thrown.
            try { _lifetime?.Dispose(); }
            catch (Exception exception)
            {
                var failure = new CudaGpuCompletionException(
                    "Camera background lifetime retirement failed.", exception);
                CompositorResourceQuarantine.Retain(this, failure);
                throw failure;
            }
        }
        /// <summary>
        /// Disposing a handle more than once releases only one reference.
        /// </summary>
        private sealed class LifetimeReference(PreparedCameraBackground owner) : IDisposable
        {
            private bool _disposed;
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                owner.Release();
            }
        }
    }

    private sealed class CudaPreparedSource(ICudaFrameImporter importer)
    {
        public ICudaFrameImporter Importer { get; } = importer;
        public CudaFramePreparation State;
    }

    /// <summary>
    /// Holds the replacement canvas resources until Apply swaps them into the compositor; Restore
    /// swaps them back. Dispose releases whatever is on the other side at that time: the old
    /// resources after Apply, or the unused replacement otherwise. Every operation requires this
    /// exchange to be the compositor's pending one.
    /// </summary>
    internal sealed class CanvasExchange : IDisposable
    {
        private readonly SkiaGpuCompositor _owner;
        private readonly SkiaReadbackCompositorBackend.OutputSurfaceExchange _backendExchange;
        private CanvasResources _other;
        private bool _applied;
        private bool _disposed;

        internal CanvasExchange(
            SkiaGpuCompositor owner,
            int width,
            int height,
            SKSurface surface,
            SkiaReadbackCompositorBackend.OutputSurfaceExchange backendExchange)
        {
            _owner = owner;
            _backendExchange = backendExchange;
            _other = new CanvasResources { Width = width, Height = height, Surface = surface };
        }

        internal void Apply()
        {
            Verify();
            if (_applied) throw new InvalidOperationException("The canvas exchange is already applied.");
            _backendExchange?.Apply();
            Swap();
            _applied = true;
        }

        internal void Restore()
        {
            Verify();
            if (!_applied) return;
            _backendExchange?.Restore();
            Swap();
            _applied = false;
        }

        private void Verify()
        {
            _owner._renderAccess.VerifyAccess();
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!ReferenceEquals(_owner._canvasExchange, this))
                throw new InvalidOperationException("The canvas exchange does not own this compositor.");
        }

        /// <summary>
        /// Swaps every size-dependent field in one place, so the compositor and the other side each
        /// stay internally consistent, then takes the canvas from the new surface.
        /// </summary>
        private void Swap()
        {
            (_owner._width, _other.Width) = (_other.Width, _owner._width);
            (_owner._height, _other.Height) = (_other.Height, _owner._height);
            (_owner._surface, _other.Surface) = (_other.Surface, _owner._surface);
            (_owner._retainedProgramFrame, _other.Program) = (_other.Program, _owner._retainedProgramFrame);
            (_owner._currentDisplaySource, _other.Current) = (_other.Current, _owner._currentDisplaySource);
            (_owner._operatorPreviewSurface, _other.OperatorSurface) = (_other.OperatorSurface, _owner._operatorPreviewSurface);
            (_owner._projectionSurface, _other.ProjectionSurface) = (_other.ProjectionSurface, _owner._projectionSurface);
            (_owner._operatorPreviewFrame, _other.OperatorFrame) = (_other.OperatorFrame, _owner._operatorPreviewFrame);
            (_owner._projectionFrame, _other.ProjectionFrame) = (_other.ProjectionFrame, _owner._projectionFrame);
            (_owner._operatorPreviewAvailable, _other.OperatorAvailable) =
                (_other.OperatorAvailable, _owner._operatorPreviewAvailable);
            (_owner._projectionAvailable, _other.ProjectionAvailable) =
                (_other.ProjectionAvailable, _owner._projectionAvailable);
            (_owner._programDisplayConverter, _other.ProgramConverter) =
                (_other.ProgramConverter, _owner._programDisplayConverter);
            (_owner._currentDisplayConverter, _other.CurrentConverter) =
                (_other.CurrentConverter, _owner._currentDisplayConverter);
            (_owner._operatorDisplayConverter, _other.OperatorConverter) =
                (_other.OperatorConverter, _owner._operatorDisplayConverter);
            (_owner._projectionDisplayConverter, _other.ProjectionConverter) =
                (_other.ProjectionConverter, _owner._projectionDisplayConverter);
            (_owner._outputScaleSource, _other.ScaleSource) = (_other.ScaleSource, _owner._outputScaleSource);
            _owner._canvas = _owner._surface.Canvas;
        }

        public void Dispose()
        {
            if (_disposed) return;
            Verify();
            var borrowed = _owner._backend?.BeginCleanup();
            Exception cleanupFailure = null;
            try
            {
                _owner._backend?.GrContext?.Flush(true, true);
                // The surface is disposed here only when no backend exchange owns it; the backend
                // exchange is disposed afterwards.
                _other.Dispose(ownsSurface: _backendExchange == null);
                _backendExchange?.Dispose();
            }
            catch (Exception exception)
            {
                cleanupFailure = exception;
                CompositorResourceQuarantine.Retain(this, exception);
                throw;
            }
            finally
            {
                CompositorResourceQuarantine.CloseRenderScope(
                    borrowed, cleanupFailure, _owner, ref _owner._cleanupFailure);
            }
            // Reached only when cleanup succeeded; after a failure the exchange stays pending and
            // the compositor still refuses disposal.
            _owner._canvasExchange = null;
            _disposed = true;
        }
    }

    /// <summary>
    /// Holder for one side of a canvas exchange. Dispose releases its converters, frames and
    /// variant surfaces, and the main surface only when it is owned.
    /// </summary>
    private sealed class CanvasResources
    {
        internal int Width, Height;
        internal SKSurface Surface;
        internal SKImage Program, Current;
        internal SKSurface OperatorSurface, ProjectionSurface;
        internal SKImage OperatorFrame, ProjectionFrame;
        internal bool OperatorAvailable, ProjectionAvailable;
        internal SkiaHdrDisplayConverter ProgramConverter, CurrentConverter;
        internal SkiaHdrDisplayConverter OperatorConverter, ProjectionConverter;
        internal SkiaOutputScaleSource ScaleSource;

        internal void Dispose(bool ownsSurface)
        {
            ScaleSource?.Dispose();
            ScaleSource = null;
            ProgramConverter?.Dispose();
            ProgramConverter = null;
            CurrentConverter?.Dispose();
            CurrentConverter = null;
            OperatorConverter?.Dispose();
            OperatorConverter = null;
            ProjectionConverter?.Dispose();
            ProjectionConverter = null;
            // Program and Current may reference the same image.
            if (ReferenceEquals(Program, Current)) Current = null;
            Program?.Dispose();
            Program = null;
            Current?.Dispose();
            Current = null;
            OperatorFrame?.Dispose();
            OperatorFrame = null;
            ProjectionFrame?.Dispose();
            ProjectionFrame = null;
            OperatorSurface?.Dispose();
            OperatorSurface = null;
            ProjectionSurface?.Dispose();
            ProjectionSurface = null;
            if (ownsSurface) Surface?.Dispose();
            Surface = null;
        }
    }

    /// <summary>
    /// Cached native copy for one item, valid only for the recorded source object, kind, version
    /// and generation.
    /// </summary>
    private readonly record struct NativeFrameCacheEntry(
        object Source,
        NativeFrameKind Kind,
        long Version,
        long Generation,
        SKImage Image);

    private enum NativeFrameKind : byte { DmaBuf, Iosurface }

    /// <summary>
    /// Stack-only scopes for using statements; disposing one runs its frame-completion step.
    /// </summary>
    private readonly ref struct NativeDemandFrameScope(SkiaGpuCompositor owner)
    {
        public void Dispose() => owner.CompleteNativeDemandFrame();
    }

    private readonly ref struct CameraDemandFrameScope(SkiaGpuCompositor owner)
    {
        public void Dispose() => owner.CompleteCameraDemandFrame();
    }

    /// <summary>
    /// Captured presentation, transition and scene size for the transition callbacks, plus the
    /// render context that was current when the pass began.
    /// </summary>
    private readonly record struct TransitionPass(
        ScenePresentationSnapshot Presentation,
        ISceneTransition Transition,
        Size2D SceneSize,
        SceneItemRenderContext Saved);
}
