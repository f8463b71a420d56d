/*
 * Holds per-camera GPU state for a compositor. It takes camera frames by device key, either as CPU
 * buffers or as D3D11 decoder textures. CPU buffers are uploaded as NV12 planes, or turned into
 * NV12 on the GPU. Decoder textures are bound through cached shader resource views. Each path
 * leaves a Y/UV view pair in that key's DeviceState. Optional denoise and AI-mask passes decode
 * those planes into per-device BGRA targets and pass native pointers to external processors,
 * caching each attempt by source and configuration version. RenderElementCanon draws the planes
 * with per-element LUT and mask textures, the AI mask and an image or media background, and
 * ReadCanon copies that result back to the CPU as RGBA. Frame stamps drive a periodic sweep of
 * idle devices, decoder views and pooled targets.
 */
using SkiaSharp;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;
using CallaVia.Studio.Engine.Windows.Interfaces;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.MediaPlayer.Interfaces;
using CallaVia.Studio.Engine.Providers;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Components;

public sealed class CameraFilterCompositor : ICameraFilterCompositor, IDisposable
{
    /// <summary>
    /// Shared by all instances. NextNonZero turns it into a distinct nonzero generation per
    /// compositor. That generation goes into every denoise and AI-mask request and into every
    /// ReleaseDevice call on a processor.
    /// </summary>
    private static long s_nextDeviceGeneration;
    private readonly D3D11CompositorDevice _device;
    private readonly long _deviceGeneration = NextNonZero(ref s_nextDeviceGeneration);
    private ID3D11Texture2D? _backgroundTexture;
    private ID3D11ShaderResourceView? _backgroundSrv;
    private int _backgroundWidth, _backgroundHeight;
    /// <summary>
    /// Keyed by device key. Entries are created lazily by GetOrCreateDevice and removed only by
    /// SweepStale or Dispose.
    /// </summary>
    private readonly Dictionary<string, DeviceState> _devices = [];
    /// <summary>
    /// Per item id LUT and mask textures. An entry leaves only through EvictElement or Dispose; the
    /// stamp sweep never touches it.
    /// </summary>
    private readonly Dictionary<int, ElementState> _elements = [];
    /// <summary>
    /// BGRA render targets keyed by exact size, used by RenderElementCanon when the device's AI
    /// input target has a different size. Holds at most MaxPooledRts entries; the entry with the
    /// lowest LastUsedStamp is evicted first.
    /// </summary>
    private readonly Dictionary<(int W, int H), RtEntry> _rtPool = [];
    /// <summary>
    /// long.MinValue means no background has been recorded, so any real snapshot version differs
    /// from it and forces an upload.
    /// </summary>
    private long _backgroundVersion = long.MinValue;
    /// <summary>
    /// Both values are in compositor frame stamps. A sweep runs once at least 300 stamps have
    /// passed since the last one. An entry last used at stamp 100 is dropped by a sweep at 701 (601
    /// &gt; 600) but kept at 700.
    /// </summary>
    private const long SweepIntervalStamps = 300L;
    private const long StaleAfterStamps = 600L;
    private const int MaxPooledRts = 4;
    /// <summary>
    /// Media backgrounds must be at most 8192 on each side and at most 33,554,432 pixels in area,
    /// which is 8192×4096. So 8192×8192 is rejected even though each side passes.
    /// </summary>
    private const int MaxMediaBackgroundDimension = 8192;
    private const long MaxMediaBackgroundPixels = 33_554_432L;
    /// <summary>
    /// The warning for P010 frames without tone-map metadata is written at most once per 5000 ms of
    /// Environment.TickCount64.
    /// </summary>
    private const long P010BackgroundFailureLogIntervalMs = 5000L;
    private long _lastSweepStamp;
    private long _latestFrameStamp;
    private bool _disposed;
    /// <summary>
    /// Last format warned about. Only a change of format warns again, so a stream that alternates
    /// between two unsupported formats warns on every switch.
    /// </summary>
    private VideoPixelFormat _reportedUnsupportedFormat;
    /// <summary>
    /// The media snapshot whose frame is in the background texture. It is compared by reference to
    /// decide whether an upload continues the current source.
    /// </summary>
    private CameraBackgroundMediaSnapshot? _backgroundMediaOwner;
    /// <summary>
    /// Lease obtained from the owning snapshot's TryAcquireLifetimeLease. It is disposed when
    /// another snapshot's lease replaces it or when the background is released with its media
    /// lifetime.
    /// </summary>
    private IDisposable? _backgroundMediaLifetime;
    /// <summary>
    /// Publication token of the last frame copied through the D3D11 read path. It is only compared
    /// while _backgroundUsesD3D11Publication is true.
    /// </summary>
    private long _backgroundD3D11Publication;
    private bool _backgroundUsesD3D11Publication;
    private bool _backgroundIsMedia;
    private ResourceUsage _backgroundMediaUsage;
    /// <summary>
    /// NV12 plane textures for CPU media backgrounds. EnsureAndUploadNv12 updates them by ref and
    /// reuses them across frames of equal size.
    /// </summary>
    private ID3D11Texture2D? _backgroundYTexture, _backgroundUvTexture;
    private ID3D11ShaderResourceView? _backgroundYSrv, _backgroundUvSrv;
    private int _backgroundPlaneWidth, _backgroundPlaneHeight;
    /// <summary>
    /// P010 plane cache filled by RenderCpuP010ToBackground. HasFrame is cleared when a different
    /// snapshot starts uploading.
    /// </summary>
    private D3D11CompositorDevice.CachedNv12Textures? _backgroundP010Planes;
    private long _lastP010BackgroundFailureLog;
    /// <summary>
    /// Scratch lists reused by SweepStale. Keys are gathered first and removed afterwards, because
    /// a Dictionary cannot be modified while it is enumerated.
    /// </summary>
    private readonly List<string> _staleDeviceKeys = [];
    private readonly List<(int, int)> _staleRtKeys = [];
    /// <summary>
    /// Frame version of the last CPU-path media upload. long.MinValue means none, so the first
    /// frame is never skipped.
    /// </summary>
    private long _backgroundFrameVersion = long.MinValue;
    public CameraFilterCompositor(D3D11CompositorDevice device)
        => _device = device ?? throw new ArgumentNullException(nameof(device));

    /// <summary>
    /// Uploads a per-slot CPU camera frame as planar NV12, normalizing other supported layouts on the GPU.
    /// </summary>
    public bool UploadDeviceFrame(string deviceKey, long sourceFrameVersion, long compositorFrameStamp,
        nint framePtr, int srcWidth, int srcHeight, int srcStride, VideoSurfaceDescriptor surface)
    {
        // These checks return false before any device state is created or changed.
        if (_device.Context is null || framePtr == IntPtr.Zero
            || srcWidth <= 0 || srcHeight <= 0 || string.IsNullOrEmpty(deviceKey))
            return false;

        // NV12 is uploaded as is. Any other layout needs CameraPlaneNormalizer support; otherwise
        // it is warned about and not drawn.
        bool isNv12 = surface.PixelFormat == VideoPixelFormat.Nv12;
        if (!isNv12 && !CameraPlaneNormalizer.Supports(surface))
        {
            ReportUnsupportedSurface(surface);
            return false;
        }

        int requiredBytes;
        // Unlike an unsupported format, a size and stride combination that CpuVideoFrameLayout
        // rejects throws ArgumentException instead of returning false.
        if (!CpuVideoFrameLayout.TryGetRequiredBytes(srcWidth, srcHeight, srcStride, surface, out requiredBytes))
            throw new ArgumentException($"Camera frame layout {surface.PixelFormat} {srcWidth}x{srcHeight} stride {srcStride} is invalid.", nameof(srcStride));

        var dev = GetOrCreateDevice(deviceKey);
        // DisposeDecoderViews also sets DecoderTelemetry to null. The value is saved and put back
        // so telemetry set through SetDeviceTelemetry survives the switch from decoder textures to
        // CPU uploads.
        var previousTelemetry = dev.DecoderTelemetry;
        if (dev.DecoderViews.Count > 0 || dev.ActiveDecoderViews is not null)
        {
            dev.DisposeDecoderViews();
            dev.DecoderTelemetry = previousTelemetry;
        }
        // The stamp is set before SweepStale runs, so the device being uploaded can never be swept
        // as stale in this call.
        dev.LastUsedStamp = compositorFrameStamp;
        SweepStale(compositorFrameStamp);
        // A CPU frame replaces any normalized decoder RGB frame. Clearing the version makes a
        // later RGB bind normalize again even if it repeats the same source version.
        dev.NormalizedD3D11FrameVersion = 0;

        // A repeat of the same version, size, stride and surface, with views present, returns true
        // without GPU work and without counting an upload. Calling twice with version 42 and
        // identical geometry leaves UploadCount unchanged after the second call.
        if (dev.LastUploadVersion == sourceFrameVersion
            && dev.TexW == srcWidth && dev.TexH == srcHeight
            && dev.LastUploadStride == srcStride && dev.LastUploadSurface == surface
            && dev.YSrv is not null && dev.UvSrv is not null)
            return true;

        if (isNv12)
        {
            // YSrv and UvSrv may still point at normalizer-owned views. Disposing the normalizer
            // first clears those aliases before EnsureAndUploadNv12 fills the fields by ref with
            // device-owned plane textures.
            dev.DisposeNormalizer();
            if (!_device.EnsureAndUploadNv12(framePtr, srcWidth, srcHeight, srcStride,
                ref dev.YTex, ref dev.UvTex, ref dev.YSrv, ref dev.UvSrv, ref dev.TexW, ref dev.TexH))
                return false;
        }
        else
        {
            // Device-owned plane textures are released so YSrv and UvSrv can borrow the
            // normalizer's views. ReleaseCpuNv12Planes does nothing when no CPU plane textures
            // exist.
            dev.ReleaseCpuNv12Planes();
            dev.Normalizer ??= new CameraPlaneNormalizer();
            if (!dev.Normalizer.Normalize(_device, framePtr, srcWidth, srcHeight, srcStride, surface))
            {
                // On failure the normalizer is dropped entirely, which also clears any views that
                // pointed at it. The next frame then starts from a fresh normalizer.
                dev.DisposeNormalizer();
                return false;
            }
            // These views belong to the normalizer, not to DeviceState. DisposeNormalizer clears
            // them before disposing.
            dev.YSrv = dev.Normalizer.YSrv;
            dev.UvSrv = dev.Normalizer.UvSrv;
            dev.TexW = srcWidth;
            dev.TexH = srcHeight;
        }
        // Bookkeeping is updated only after a successful upload. A failed upload keeps the older
        // version, so the same frame is tried again on the next call.
        dev.LastUploadVersion = sourceFrameVersion;
        dev.LastUploadStride = srcStride;
        dev.LastUploadSurface = surface;
        dev.UploadCount++;
        // Telemetry is given the tightly packed payload size from CameraPayloadBytes, not
        // srcStride × height.
        dev.DecoderTelemetry?.RecordCompositorCpuUpload(CameraPayloadBytes(srcWidth, srcHeight, surface.PixelFormat));
        return true;
    }

    /// <summary>
    /// Size of a tightly packed frame. For 1920×1080 NV12: 1920·1080·3 = 6,220,800, and halving
    /// gives 3,110,400 bytes. For V210 it is the minimum row bytes times height. The
    /// multiplications are checked, so they throw OverflowException instead of wrapping. An
    /// unlisted format throws ArgumentOutOfRangeException.
    /// </summary>
    internal static long CameraPayloadBytes(int width, int height, VideoPixelFormat format) =>
        format switch
        {
            VideoPixelFormat.Nv12 or VideoPixelFormat.I420 => checked((long)width * height * 3) / 2,
            VideoPixelFormat.Uyvy422 or VideoPixelFormat.P010 or VideoPixelFormat.P016 =>
                checked((long)width * height * 2),
            VideoPixelFormat.Rgba32 => checked((long)width * height * 4),
            VideoPixelFormat.V210 => checked(V210Layout.MinimumRowBytes(width) * height),
            VideoPixelFormat.Gray8 => checked((long)width * height),
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };

    private void ReportUnsupportedSurface(VideoSurfaceDescriptor surface)
    {
        // Only the most recent format is remembered. Repeats of that format stay silent until a
        // different unsupported format is reported.
        if (_reportedUnsupportedFormat == surface.PixelFormat) return;
        _reportedUnsupportedFormat = surface.PixelFormat;
        System.Diagnostics.Trace.TraceWarning(
            $"[CameraFilterCompositor] Camera frame layout {surface.PixelFormat} ({surface.AlphaMode}) has no GPU route; the frame is not drawn.");
    }

    public void SetDeviceTelemetry(string deviceKey, CameraGpuPathTelemetry telemetry)
    {
        if (string.IsNullOrEmpty(deviceKey)) return;
        // Creates the device state if needed. Decoder-view disposal and the next successful bind
        // can replace or clear this telemetry.
        GetOrCreateDevice(deviceKey).DecoderTelemetry = telemetry;
    }

    /// <summary>
    /// Creates per-producer views for a checked decoder texture and publishes them only together
    /// with the immutable device snapshot that passed keyed-mutex acquisition.
    /// </summary>
    public bool BindD3D11DeviceFrame(string deviceKey, long sourceFrameVersion, long compositorFrameStamp,
        in CameraD3D11FrameReadAccess frame, in CameraD3D11DeviceBinding consumerBinding)
    {
        var device = _device.RawDevice;
        // The decoder's adapter LUID and device epoch must match the consumer binding. A mismatch,
        // or an invalid frame, returns false without publishing any fallback telemetry.
        if (device is null || _device.Context is null || string.IsNullOrEmpty(deviceKey) || !frame.IsValid
            || !consumerBinding.IsAvailable
            || frame.DecoderAdapterLuid != consumerBinding.AdapterLuid || frame.DeviceEpoch != consumerBinding.DeviceEpoch)
            return false;

        var dev = GetOrCreateDevice(deviceKey);
        // Stamping before the sweep keeps this device alive through it. CPU plane textures are
        // released because decoder views take over YSrv and UvSrv.
        dev.LastUsedStamp = compositorFrameStamp;
        SweepStale(compositorFrameStamp);
        dev.ReleaseCpuNv12Planes();
        // When DecoderViews.SetProducer reports true for the frame's owner generation, decoder
        // generation and epoch, denoise resources and the active views are dropped before any
        // lookup.
        dev.SetDecoderProducer(in frame);
        // Views are cached per texture pointer and array slice. A decoder that cycles through a
        // fixed texture array gets hits after the first pass through each slot.
        var cachedViews = dev.DecoderViews.Find(frame.TexturePointer, frame.ArraySlice, compositorFrameStamp);
        if (cachedViews is null)
        {
            ID3D11ShaderResourceView1? luma = null, chroma = null;
            // The caller owns one COM reference for this call.  Dispose only that temporary RCW
            // wrapper; the decoder remains owned by its node/keyed-mutex lease.
            try
            {
                using var borrowedTexture = D3D11BorrowedResource.OwnTexture2D(frame.TexturePointer);
                // The texture's own format decides the route. The frame descriptor is not
                // consulted for this choice.
                var d = borrowedTexture.Description;
                // BGRA and BGRX textures take the RGB route. There a single view is cached and
                // converted to NV12 by the normalizer.
                if (d.Format is Format.B8G8R8A8_UNorm or Format.B8G8R8X8_UNorm)
                    return BindRgbTexture(dev, borrowedTexture, in d, sourceFrameVersion, compositorFrameStamp, in frame, in consumerBinding);
                // Any other format besides NV12 is reported as a CPU fallback with
                // UnsupportedPixelFormat and not bound.
                if (d.Format != Format.NV12)
                {
                    PublishD3D11AdmissionFailure(in frame, in consumerBinding,
                        CameraGpuFallbackReason.UnsupportedPixelFormat);
                    return false;
                }
                // CreateShaderResourceView1 from ID3D11Device3 is used because its view
                // description carries a plane slice, which selects NV12's luma or chroma plane.
                using var device3 = device.QueryInterface<ID3D11Device3>();
                // Both views cover mip 0 and only the frame's array slice. Luma reads plane 0 as
                // R8 and chroma reads plane 1 as R8G8, so each sample returns Y or the interleaved
                // UV pair.
                var lumaDescription = new ShaderResourceViewDescription1(
                    borrowedTexture, ShaderResourceViewDimension.Texture2DArray, Format.R8_UNorm,
                    0, 1, (uint)frame.ArraySlice, 1, 0);
                var chromaDescription = new ShaderResourceViewDescription1(
                    borrowedTexture, ShaderResourceViewDimension.Texture2DArray, Format.R8G8_UNorm,
                    0, 1, (uint)frame.ArraySlice, 1, planeSlice: 1);
                luma = device3.CreateShaderResourceView1(borrowedTexture, lumaDescription);
                // Chroma is created only if luma succeeded, so at most one view has to be cleaned
                // up on this path.
                chroma = luma is null ? null
                    : device3.CreateShaderResourceView1(borrowedTexture, chromaDescription);
                if (luma is null || chroma is null)
                {
                    chroma?.Dispose();
                    luma?.Dispose();
                    // View creation failure is published with the KeyedMutexFailed reason, the
                    // same reason the exception path below uses.
                    PublishD3D11AdmissionFailure(in frame, in consumerBinding,
                        CameraGpuFallbackReason.KeyedMutexFailed);
                    return false;
                }
                // Ownership moves into CameraTextureViews. Nulling the locals keeps the catch
                // block from disposing views the cache now holds.
                cachedViews = CameraTextureViews.Nv12(luma, chroma);
                luma = chroma = null;
                dev.DecoderViews.Add(frame.TexturePointer, frame.ArraySlice, compositorFrameStamp, cachedViews);
            }
            catch (Exception ex)
            {
                chroma?.Dispose();
                luma?.Dispose();
                PublishD3D11AdmissionFailure(in frame, in consumerBinding,
                    CameraGpuFallbackReason.KeyedMutexFailed);
                System.Diagnostics.Trace.TraceWarning(
                    $"Camera D3D11 decoder SRV admission failed: {ex.Message}");
                return false;
            }
        }
        // Cache hits and newly created views take the same activation path.
        return ActivateTextureViews(dev, cachedViews, sourceFrameVersion, in frame, in consumerBinding);
    }

    private bool BindRgbTexture(DeviceState dev, ID3D11Texture2D texture, in Texture2DDescription description,
        long sourceFrameVersion, long compositorFrameStamp, in CameraD3D11FrameReadAccess frame,
        in CameraD3D11DeviceBinding consumerBinding)
    {
        // Only single-slice RGB textures whose frame size fits inside the texture are accepted.
        // The RGB route does not take array slices.
        if (description.ArraySize != 1 || frame.ArraySlice != 0 || frame.Width > description.Width || frame.Height > description.Height)
        {
            PublishD3D11AdmissionFailure(in frame, in consumerBinding,
                CameraGpuFallbackReason.UnsupportedPixelFormat);
            return false;
        }
        // The view spans mip 0 of the whole texture. Which part is used is decided later by
        // frame.Width and frame.Height in NormalizeRgbTexture.
        var srv = _device.RawDevice.CreateShaderResourceView(texture,
            new ShaderResourceViewDescription(ShaderResourceViewDimension.Texture2D, description.Format,
                mostDetailedMip: 0, mipLevels: 1, firstArraySlice: 0, arraySize: uint.MaxValue));
        if (srv is null)
        {
            PublishD3D11AdmissionFailure(in frame, in consumerBinding,
                CameraGpuFallbackReason.KeyedMutexFailed);
            return false;
        }
        var views = CameraTextureViews.ForRgb(srv);
        // The RGB view is cached like NV12 views, so later frames from the same texture pointer
        // and slice reuse it.
        dev.DecoderViews.Add(frame.TexturePointer, frame.ArraySlice, compositorFrameStamp, views);
        return ActivateTextureViews(dev, views, sourceFrameVersion, in frame, in consumerBinding);
    }

    /// <summary>
    /// RGB views are converted to NV12 planes by the normalizer at most once per source frame
    /// version. NV12 views are bound directly with no conversion.
    /// </summary>
    private bool ActivateTextureViews(DeviceState dev, CameraTextureViews views, long sourceFrameVersion,
        in CameraD3D11FrameReadAccess frame, in CameraD3D11DeviceBinding consumerBinding)
    {
        if (views.Rgb is { } rgb)
        {
            dev.Normalizer ??= new CameraPlaneNormalizer();
            if (dev.NormalizedD3D11FrameVersion != sourceFrameVersion)
            {
                // The version is cleared before normalizing. A failed pass then leaves no match,
                // and the next bind retries instead of reusing half-written planes.
                dev.NormalizedD3D11FrameVersion = 0L;
                if (!dev.Normalizer.NormalizeRgbTexture(_device, rgb, frame.Width, frame.Height))
                {
                    PublishD3D11AdmissionFailure(in frame, in consumerBinding,
                        CameraGpuFallbackReason.KeyedMutexFailed);
                    return false;
                }
                dev.NormalizedD3D11FrameVersion = sourceFrameVersion;
            }
            dev.ActiveDecoderViews = views;
            // As in the CPU path, the Y/UV views are borrowed from the normalizer, while
            // ActiveDecoderViews keeps the RGB source view marked active for sweeps.
            dev.YSrv = dev.Normalizer.YSrv;
            dev.UvSrv = dev.Normalizer.UvSrv;
        }
        else
        {
            // NV12 decoder views make the normalizer unnecessary. Disposing it first clears YSrv
            // and UvSrv if they were aliasing it, before the decoder views are assigned.
            dev.DisposeNormalizer();
            dev.ActiveDecoderViews = views;
            dev.YSrv = views.Y;
            dev.UvSrv = views.Uv;
        }
        // TexW and TexH take the frame's reported size, not the texture's. The denoise and AI-mask
        // passes compare their width and height arguments against these values.
        dev.TexW = frame.Width;
        dev.TexH = frame.Height;
        dev.LastUploadVersion = sourceFrameVersion;
        // The frame's telemetry replaces whatever was set before. Later filter and transfer counts
        // go to this decoder's telemetry.
        dev.DecoderTelemetry = frame.Telemetry;
        return true;
    }

    private static void PublishD3D11AdmissionFailure(in CameraD3D11FrameReadAccess frame,
        in CameraD3D11DeviceBinding consumerBinding, CameraGpuFallbackReason reason)
    {
        // The previous backend is kept and only the route becomes CpuFallback. The snapshot also
        // records both adapter LUIDs and the device epoch, and is passed by ref to
        // PublishRouteTransitionIfChanged.
        var previous = frame.Telemetry.Snapshot().Route;
        var failure = new CameraGpuRouteSnapshot(previous.Backend, CameraGpuRoute.CpuFallback, reason,
            frame.DecoderAdapterLuid, consumerBinding.AdapterLuid, frame.DeviceEpoch);
        frame.Telemetry.PublishRouteTransitionIfChanged(ref failure);
    }

    public bool DrawD3D11DeviceFrameDirect(string deviceKey, in CameraFilterConstants filters, float dx, float dy,
        float dw, float dh, float opacity, float rotationDeg, float renderTargetAspect)
    {
        var ctx = _device.Context;
        // Direct drawing needs active decoder views, so CPU-uploaded frames never take this path.
        // It is refused when an HDR10 scene output is configured. In both cases the method returns
        // false and draws nothing.
        if (ctx is null || _device.Nv12ToRgbaPS is null || _device.SceneHdr10Output is not null
            || !_devices.TryGetValue(deviceKey, out var dev) || dev.ActiveDecoderViews is null
            || dev.YSrv is null || dev.UvSrv is null)
            return false;
        // The scene draw target must be restored before any pipeline state is bound. If it cannot
        // be restored, nothing else is touched.
        if (!_device.RestoreSceneDrawTarget()) return false;

        using var immediateScope = _device.EnterImmediateContextScope();
        _device.BindSceneQuadDrawState();
        _device.WriteFilterCB(in filters);
        ctx.OMSetBlendState(_device.AlphaBlend);
        // Positions the quad at dx, dy with size dw × dh, and applies opacity and rotation
        // relative to the render target aspect.
        _device.UpdateSourceCB(dx, dy, dw, dh, opacity, 1, 1, rotationDeg, renderTargetAspect);
        ctx.PSSetShader(_device.Nv12ToRgbaPS);
        try
        {
            // Slots 0 and 1 are unbound in the finally block, so the decoder's views are not left
            // bound on the immediate context after the draw or after an exception.
            ctx.PSSetShaderResource(0, dev.YSrv);
            ctx.PSSetShaderResource(1, dev.UvSrv);
            ctx.Draw(6, 0);
        }
        finally
        {
            ctx.PSSetShaderResource(0, null);
            ctx.PSSetShaderResource(1, null);
        }
        return true;
    }

    /// <summary>
    /// Drops cached and active decoder views and their telemetry. An unknown key is ignored, and
    /// CPU plane textures are not released here.
    /// </summary>
    public void RevokeD3D11DeviceFrame(string deviceKey)
    {
        if (_devices.TryGetValue(deviceKey, out var dev))
            dev.DisposeDecoderViews();
    }

    /// <summary>
    /// Uploads a CPU-produced 8-bit AI mask into a dynamic A8 texture. r8Data must hold at least
    /// width × height bytes in tightly packed rows; otherwise the call returns without doing
    /// anything.
    /// </summary>
    public unsafe void UploadDeviceAiMask(string deviceKey, long maskVersion, byte[] r8Data, int width, int height)
    {
        var device = _device.RawDevice; var ctx = _device.Context;
        if (device is null || ctx is null || r8Data is null || width <= 0 || height <= 0
            || (long)width * height > r8Data.Length || string.IsNullOrEmpty(deviceKey))
            return;
        var dev = GetOrCreateDevice(deviceKey);
        // A CPU mask replaces any GPU mask processor. The processor releases this compositor's
        // generation, and all cached attempt state is reset. ActiveGpuAiMaskIndex becomes -1 so
        // RenderElementCanon falls back to AiMaskSrv.
        if (dev.GpuAiProcessor is not null)
        {
            dev.GpuAiProcessor.ReleaseDevice(_deviceGeneration);
            dev.GpuAiProcessor = null;
            dev.ActiveGpuAiMaskIndex = -1;
            dev.LastGpuSourceFrameVersion = long.MinValue;
            dev.LastGpuConfigurationVersion = long.MinValue;
            dev.LastGpuAttempt = default;
            dev.LastGpuMask = default;
            dev.ConsecutiveGpuFailures = 0;
        }
        // The same version at the same size with a live view skips the copy.
        if (dev.AiMaskVersion == maskVersion && dev.AiMaskW == width && dev.AiMaskH == height
            && dev.AiMaskSrv is not null)
            return;
        // The texture is recreated only when missing or when the size changes. For a new size, the
        // old view and texture are disposed before the new pair is created.
        if (dev.AiMaskTex is null || dev.AiMaskW != width || dev.AiMaskH != height)
        {
            dev.AiMaskSrv?.Dispose(); dev.AiMaskSrv = null;
            dev.AiMaskTex?.Dispose(); dev.AiMaskTex = null;
            dev.AiMaskTex = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic, BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write,
            });
            if (dev.AiMaskTex is null) return;
            dev.AiMaskSrv = device.CreateShaderResourceView(dev.AiMaskTex);
            if (dev.AiMaskSrv is null) return;
            dev.AiMaskW = width; dev.AiMaskH = height;
        }
        fixed (byte* source = r8Data)
        {
            // WriteDiscard gives fresh texture memory. CopyPlane writes width bytes per row into
            // rows spaced by RowPitch, and Unmap runs in finally even if the copy throws.
            var mapped = ctx.Map(dev.AiMaskTex, 0, MapMode.WriteDiscard, MapFlags.None);
            try { D3D11CompositorDevice.CopyPlane(source, width, height, (byte*)mapped.DataPointer,
                (int)mapped.RowPitch, 1); }
            finally { ctx.Unmap(dev.AiMaskTex, 0); }
        }
        dev.AiMaskVersion = maskVersion;
        // Set to -1 again so the CPU mask is the one sampled, even if another GPU path had set an
        // index in between.
        dev.ActiveGpuAiMaskIndex = -1;
    }

    public GpuD3D11AiMaskProcessResult ProcessDeviceGpuAiMask(string deviceKey, long sourceFrameVersion,
        long compositorFrameStamp, int width, int height, bool isFullRange, bool isBt709,
        VideoRotation rotation, IGpuD3D11AiMaskProcessor processor)
    {
        ArgumentNullException.ThrowIfNull(processor);
        var device = _device.RawDevice;
        var context = _device.Context;
        if (device is null || context is null || _device.Nv12ToRgbaPS is null || string.IsNullOrEmpty(deviceKey)
            || sourceFrameVersion <= 0 || width <= 0 || height <= 0)
            return new GpuD3D11AiMaskProcessResult(GpuD3D11AiMaskProcessStatus.Failed,
                GpuD3D11AiMaskDiagnostic.InvalidInput, 0, 0, 0, 0, 0, default);

        var dev = GetOrCreateDevice(deviceKey);
        dev.LastUsedStamp = compositorFrameStamp;
        var configurationVersion = processor.ConfigurationVersion;
        // A denoise output counts only if it belongs to this exact source version. Its
        // OutputVersion becomes part of the cache key, and 0 means decoded planes are the input.
        var denoiseOutputVersion = HasDenoiseOutput(dev, sourceFrameVersion) ? dev.DenoiseAttempt.OutputVersion : 0L;
        // Same processor, source version, configuration and denoise output returns the cached
        // result without any GPU work.
        if (dev.GpuAiProcessor == processor && dev.LastGpuSourceFrameVersion == sourceFrameVersion
            && dev.LastGpuConfigurationVersion == configurationVersion
            && dev.LastAiDenoiseOutputVersion == denoiseOutputVersion)
            return dev.LastGpuAttempt;

        // Switching between decoded and denoised input, or getting a new denoise output for the
        // same frame, makes the processor release its resources. For example, a cached denoise
        // version of 0 followed by 5 counts as an input-kind change.
        var inputKindChanged = (dev.LastAiDenoiseOutputVersion > 0) != (denoiseOutputVersion > 0);
        var denoiseOutputReplaced = dev.LastGpuSourceFrameVersion == sourceFrameVersion
            && dev.LastAiDenoiseOutputVersion != denoiseOutputVersion;
        if (inputKindChanged || denoiseOutputReplaced)
        {
            processor.ReleaseDevice(_deviceGeneration);
            dev.LastGpuSourceFrameVersion = dev.LastGpuConfigurationVersion = long.MinValue;
            dev.ActiveGpuAiMaskIndex = -1;
            dev.LastGpuMask = default;
        }
        // A different processor replaces the old one. The old one releases this generation first,
        // and all attempt state starts over.
        if (dev.GpuAiProcessor != processor)
        {
            dev.GpuAiProcessor?.ReleaseDevice(_deviceGeneration);
            dev.GpuAiProcessor = processor;
            dev.ActiveGpuAiMaskIndex = -1;
            dev.LastGpuSourceFrameVersion = long.MinValue;
            dev.LastGpuConfigurationVersion = long.MinValue;
            dev.LastGpuAttempt = default;
            dev.LastGpuMask = default;
            dev.ConsecutiveGpuFailures = 0;
        }

        // Plane views must exist and match width × height. The failure is cached, so repeats with
        // the same version and configuration return it at once.
        if (dev.YSrv is null || dev.UvSrv is null || dev.TexW != width || dev.TexH != height)
        {
            var missing = new GpuD3D11AiMaskProcessResult(GpuD3D11AiMaskProcessStatus.Failed,
                GpuD3D11AiMaskDiagnostic.InvalidInput, 0, 0, 0, 0, 0, default);
            return CacheGpuAttempt(dev, sourceFrameVersion, configurationVersion, in missing);
        }

        var (visibleWidth, visibleHeight) = VideoRotations.VisibleSize(rotation, width, height);
        // Per-device input target and mask textures are sized to the visible, rotation-adjusted
        // dimensions.
        var inputRt = EnsureDeviceGpuAiResources(dev, visibleWidth, visibleHeight, processor, device);
        if (inputRt is null)
        {
            var allocationFailure = new GpuD3D11AiMaskProcessResult(GpuD3D11AiMaskProcessStatus.Failed,
                GpuD3D11AiMaskDiagnostic.ResourceAllocationFailed, 0, 0, 0, 0, 0, default);
            return CacheGpuAttempt(dev, sourceFrameVersion, configurationVersion, in allocationFailure);
        }

        // The decode pass runs only when no denoise output is used as input. Rotation goes through
        // the filter constants, the target is cleared to transparent black, and slots 2–4 are
        // nulled so no LUT, element mask or earlier AI mask affects this decode.
        if (denoiseOutputVersion == 0)
        {
            var decodeFilter = CameraFilterConstants.Default;
            decodeFilter.IsFullRange = isFullRange ? 1f : 0f;
            decodeFilter.IsBt709 = isBt709 ? 1f : 0f;
            decodeFilter.VideoSizeX = width;
            decodeFilter.VideoSizeY = height;
            decodeFilter.Rotation = (int)rotation;
            using var immediateScope = _device.EnterImmediateContextScope();
            _device.WriteFilterCB(in decodeFilter);
            _device.BindQuadDrawState();
            context.OMSetRenderTargets(inputRt.Rtv, null);
            context.RSSetViewport(0, 0, visibleWidth, visibleHeight);
            context.ClearRenderTargetView(inputRt.Rtv, new Vortice.Mathematics.Color4(0, 0, 0, 0));
            context.OMSetBlendState(_device.AlphaBlend);
            _device.UpdateSourceCB(0, 0, 1, 1, 1, 1, 1);
            context.PSSetShader(_device.Nv12ToRgbaPS);
            try
            {
                context.PSSetShaderResource(0, dev.YSrv);
                context.PSSetShaderResource(1, dev.UvSrv);
                context.PSSetShaderResource(2, null);
                context.PSSetShaderResource(3, null);
                context.PSSetShaderResource(4, null);
                context.Draw(6, 0);
            }
            finally
            {
                context.PSSetShaderResource(0, null);
                context.PSSetShaderResource(1, null);
                // The render target is unbound after the pass, so the processor can use the input
                // texture without it being bound as an output on the immediate context.
                context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
            }
        }

        // Mask textures are double buffered, so the processor never writes into the mask currently
        // being sampled. If index 0 is active it writes texture 1; if 1 or -1 is active it writes
        // texture 0.
        var maskIndex = dev.ActiveGpuAiMaskIndex == 0 ? 1 : 0;
        var maskTexture = maskIndex == 0 ? dev.GpuAiMaskTex0 : dev.GpuAiMaskTex1;
        var request = new GpuD3D11AiMaskProcessRequest(
            denoiseOutputVersion > 0 ? dev.DenoiseOutputRt!.Rt.NativePointer : inputRt.Rt.NativePointer,
            maskTexture!.NativePointer, visibleWidth, visibleHeight, sourceFrameVersion, _deviceGeneration)
        {
            Rotation = rotation,
        };
        var result = processor.Process(ref request);
        // A returned mask is rejected if its source version is not positive, is newer than
        // requested, or its size differs from the visible size. It becomes Failed with
        // InvalidInput while keeping NativeStatus. An older source version is accepted.
        if (result.HasMask
            && (result.SourceFrameVersion <= 0 || result.SourceFrameVersion > sourceFrameVersion
                || result.Width != visibleWidth || result.Height != visibleHeight))
            result = new GpuD3D11AiMaskProcessResult(GpuD3D11AiMaskProcessStatus.Failed,
                GpuD3D11AiMaskDiagnostic.InvalidInput, result.NativeStatus, 0, 0, 0, 0, default);

        if (result.Status == GpuD3D11AiMaskProcessStatus.Produced && result.HasMask)
        {
            // A produced mask flips the active index to the texture just written. The mask is
            // stamped with the requested rotation and remembered, and the failure count is reset.
            result = result with { Rotation = rotation };
            dev.ActiveGpuAiMaskIndex = maskIndex;
            dev.LastGpuMask = result;
            dev.ConsecutiveGpuFailures = 0;
        }
        else if (result.Status == GpuD3D11AiMaskProcessStatus.Pending)
        {
            dev.ConsecutiveGpuFailures = 0;
            // While Pending, the previous mask stays active and keeps its own rotation. Without a
            // previous mask, the result becomes None with MaskNotReady.
            if (dev.ActiveGpuAiMaskIndex >= 0 && dev.LastGpuMask.HasMask)
            {
                result = result with { Rotation = dev.LastGpuMask.Rotation };
                dev.LastGpuMask = result;
            }
            else
            {
                result = new GpuD3D11AiMaskProcessResult(GpuD3D11AiMaskProcessStatus.None,
                    GpuD3D11AiMaskDiagnostic.MaskNotReady, result.NativeStatus, 0, 0, 0, 0, default);
            }
        }
        else if (result.Status == GpuD3D11AiMaskProcessStatus.Disabled)
        {
            // Disabled drops the active mask but leaves the textures allocated.
            dev.ActiveGpuAiMaskIndex = -1;
            dev.LastGpuMask = default;
            dev.ConsecutiveGpuFailures = 0;
        }
        else if (dev.ActiveGpuAiMaskIndex >= 0 && dev.LastGpuMask.HasMask)
        {
            dev.ConsecutiveGpuFailures++;
            if (dev.ConsecutiveGpuFailures == 1)
            {
                var last = dev.LastGpuMask;
                result = new GpuD3D11AiMaskProcessResult(GpuD3D11AiMaskProcessStatus.Pending, result.Diagnostic,
                    result.NativeStatus, last.MaskVersion, last.SourceFrameVersion, last.Width, last.Height,
                    last.Settings)
                {
                    Rotation = last.Rotation,
                };
            }
            else
            {
                dev.ActiveGpuAiMaskIndex = -1;
                dev.LastGpuMask = default;
            }
        }
        // Every outcome is cached here, including failures without a prior mask, which pass
        // through unchanged.
        return CacheGpuAttempt(dev, sourceFrameVersion, configurationVersion, in result);
    }

    public unsafe bool UploadLutTexture(int itemId, nint bgraPtr, int width, int height)
    {
        var device = _device.RawDevice; var ctx = _device.Context;
        // The LUT is copied byte for byte into an R8G8B8A8 texture, four bytes per pixel, with no
        // channel reordering. Rows are read packed at width × 4 bytes.
        if (device is null || ctx is null || bgraPtr == IntPtr.Zero || width <= 0 || height <= 0)
            return false;
        var el = GetOrCreateElement(itemId);
        // Recreated only when missing or resized. Otherwise a new upload reuses the texture with
        // WriteDiscard.
        if (el.LutTex is null || el.LutSrv is null || el.LutW != width || el.LutH != height)
        {
            el.LutSrv?.Dispose(); el.LutSrv = null;
            el.LutTex?.Dispose(); el.LutTex = null;
            el.LutTex = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write,
            });
            if (el.LutTex is null) return false;
            el.LutSrv = device.CreateShaderResourceView(el.LutTex);
            if (el.LutSrv is null) return false;
            el.LutW = width; el.LutH = height;
        }
        var mapped = ctx.Map(el.LutTex, 0, MapMode.WriteDiscard, MapFlags.None);
        D3D11CompositorDevice.CopyPlane((byte*)bgraPtr, width * 4, height,
            (byte*)mapped.DataPointer, (int)mapped.RowPitch, 1);
        ctx.Unmap(el.LutTex, 0);
        return true;
    }

    public unsafe bool UploadMaskTexture(int itemId, nint rgbaPtr, int width, int height)
    {
        var device = _device.RawDevice; var ctx = _device.Context;
        // Same scheme as the LUT: packed rows of width × 4 bytes copied unchanged into a dynamic
        // R8G8B8A8 texture per element.
        if (device is null || ctx is null || rgbaPtr == IntPtr.Zero || width <= 0 || height <= 0)
            return false;
        var el = GetOrCreateElement(itemId);
        if (el.MaskTex is null || el.MaskSrv is null || el.MaskW != width || el.MaskH != height)
        {
            el.MaskSrv?.Dispose(); el.MaskSrv = null;
            el.MaskTex?.Dispose(); el.MaskTex = null;
            el.MaskTex = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic, BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write,
            });
            if (el.MaskTex is null) return false;
            el.MaskSrv = device.CreateShaderResourceView(el.MaskTex);
            if (el.MaskSrv is null) return false;
            el.MaskW = width; el.MaskH = height;
        }
        var mapped = ctx.Map(el.MaskTex, 0, MapMode.WriteDiscard, MapFlags.None);
        D3D11CompositorDevice.CopyPlane((byte*)rgbaPtr, width * 4, height,
            (byte*)mapped.DataPointer, (int)mapped.RowPitch, 1);
        ctx.Unmap(el.MaskTex, 0);
        return true;
    }

    public unsafe bool UploadCameraBackground(CameraBackgroundSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Media snapshots take a separate path. A still image arriving after a media background
        // releases the media texture, planes and lifetime lease first.
        if (snapshot is CameraBackgroundMediaSnapshot mediaSnapshot)
            return UploadCameraBackgroundMedia(mediaSnapshot);
        if (_backgroundIsMedia) ReleaseBackgroundTexture();
        // Non-image modes keep no texture, but the version is still recorded so a later image
        // snapshot compares against it.
        if (snapshot.Mode != CameraBackgroundMode.Image)
        {
            if (_backgroundTexture is not null || _backgroundSrv is not null)
                ReleaseBackgroundTexture();
            _backgroundVersion = snapshot.Version;
            return true;
        }
        var device = _device.RawDevice;
        var context = _device.Context;
        int width = snapshot.Width, height = snapshot.Height;
        var rgba = snapshot.RgbaPixels.Span;
        // The pixel span must be exactly width × height × 4 bytes. The checked multiply throws on
        // overflow instead of passing a wrapped length.
        if (device is null || context is null || width <= 0 || height <= 0 || rgba.Length != checked(width * height * 4)) return false;
        // The same snapshot version at the same size with a live view returns true without
        // copying.
        if (_backgroundVersion == snapshot.Version && _backgroundSrv is not null
            && _backgroundWidth == width && _backgroundHeight == height) return true;
        if (_backgroundTexture is null || _backgroundWidth != width || _backgroundHeight != height)
        {
            ReleaseBackgroundTexture();
            _backgroundTexture = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write,
            });
            if (_backgroundTexture is null) return false;
            _backgroundSrv = device.CreateShaderResourceView(_backgroundTexture);
            // If the view cannot be created, the texture is released as well, so the background
            // never has a texture without a view.
            if (_backgroundSrv is null) { ReleaseBackgroundTexture(); return false; }
            _backgroundWidth = width; _backgroundHeight = height;
        }
        // Pins the span so CopyPlane can read it through a pointer. Rows are width × 4 bytes, and
        // the copy follows the texture's RowPitch.
        fixed (byte* source = &rgba.GetPinnableReference())
        {
            var mapped = context.Map(_backgroundTexture, 0, MapMode.WriteDiscard, MapFlags.None);
            try { D3D11CompositorDevice.CopyPlane(source, width * 4, height, (byte*)mapped.DataPointer,
                (int)mapped.RowPitch, 1); }
            finally { context.Unmap(_backgroundTexture, 0); }
        }
        _backgroundVersion = snapshot.Version;
        return true;
    }

    public ID3D11ShaderResourceView? RenderElementCanon(string deviceKey, int itemId, in CameraFilterConstants filters,
        int srcWidth, int srcHeight)
    {
        // Needs decoded planes for this device and the NV12-to-RGBA shader; otherwise it returns
        // null.
        var ctx = _device.Context;
        if (ctx is null || srcWidth <= 0 || srcHeight <= 0 || string.IsNullOrEmpty(deviceKey)) return null;
        if (_device.Nv12ToRgbaPS is null) return null;
        if (!_devices.TryGetValue(deviceKey, out var dev) || dev.YSrv is null || dev.UvSrv is null) return null;
        // Output goes into the device's AI input target when its size equals srcWidth × srcHeight,
        // otherwise into a pooled target of that size. The returned view shows whatever was last
        // drawn into that target.
        var outputRt = dev.GpuAiInputRt;
        if (outputRt is null || dev.GpuAiMaskW != srcWidth || dev.GpuAiMaskH != srcHeight)
            outputRt = EnsurePooledRt(srcWidth, srcHeight, dev.LastUsedStamp);
        if (outputRt is null) return null;
        // A missing element leaves el null, which binds no LUT and no mask.
        _elements.TryGetValue(itemId, out var el);

        if (dev.ActiveDecoderViews is not null)
            dev.DecoderTelemetry?.RecordFilterIntermediate();
        var effectiveFilters = filters;
        // InputBgraOn stays on only when a denoise output exists for the last uploaded version.
        // That condition also guarantees DenoiseOutputRt is not null where it is read below.
        effectiveFilters.InputBgraOn = filters.InputBgraOn > 0f && HasDenoiseOutput(dev, dev.LastUploadVersion) ? 1 : 0;
        var yView = dev.YSrv;
        var uvView = dev.UvSrv;
        var lutView = el?.LutSrv;
        var maskView = el?.MaskSrv;
        // An active GPU mask takes precedence. Otherwise the CPU-uploaded AI mask is used, which
        // may itself be null.
        var gpuAiMaskView = dev.ActiveGpuAiMaskIndex >= 0
            ? (dev.ActiveGpuAiMaskIndex == 0 ? dev.GpuAiMaskSrv0 : dev.GpuAiMaskSrv1)
            : dev.AiMaskSrv;
        var inputBgraView = effectiveFilters.InputBgraOn > 0f
            ? dev.DenoiseOutputRt!.Srv
            : null;

        using var immediateScope = _device.EnterImmediateContextScope();
        _device.WriteFilterCB(in effectiveFilters);
        _device.BindQuadDrawState();
        ctx.OMSetRenderTargets(outputRt.Rtv, null);
        ctx.RSSetViewport(0, 0, srcWidth, srcHeight);
        ctx.ClearRenderTargetView(outputRt.Rtv, new Vortice.Mathematics.Color4(0, 0, 0, 0));
        ctx.OMSetBlendState(_device.AlphaBlend);
        _device.UpdateSourceCB(0, 0, 1, 1, 1, 1, 1);
        ctx.PSSetShader(_device.Nv12ToRgbaPS);
        try
        {
            // Slot layout shared with the other passes: 0 Y, 1 UV, 2 LUT, 3 element mask, 4 AI
            // mask, 5 background, 6 denoised BGRA.
            ctx.PSSetShaderResource(0, yView);
            ctx.PSSetShaderResource(1, uvView);
            ctx.PSSetShaderResource(2, lutView);
            ctx.PSSetShaderResource(3, maskView);
            ctx.PSSetShaderResource(4, gpuAiMaskView);
            ctx.PSSetShaderResource(5, _backgroundSrv);
            ctx.PSSetShaderResource(6, inputBgraView);
            ctx.Draw(6, 0);
        }
        finally
        {
            // All seven slots are unbound so none of these textures stays bound after the draw.
            // The render target itself stays bound; ReadCanon unbinds it before copying.
            ctx.PSSetShaderResource(0, null);
            ctx.PSSetShaderResource(1, null);
            ctx.PSSetShaderResource(2, null);
            ctx.PSSetShaderResource(3, null);
            ctx.PSSetShaderResource(4, null);
            ctx.PSSetShaderResource(5, null);
            ctx.PSSetShaderResource(6, null);
        }
        return outputRt.Srv;
    }

    public bool RunCanonReadback(string deviceKey, int itemId, long frameStamp,
        in CameraFilterConstants filters, nint nv12Ptr, int srcWidth, int srcHeight, byte[] rgbaOut)
    {
        // Treats nv12Ptr as tightly packed NV12 with stride equal to srcWidth. frameStamp serves
        // as both source version and compositor stamp. Range and matrix come from the filter
        // flags, compared against 0.5.
        if (_device.RawDevice is null || _device.Context is null
            || nv12Ptr == IntPtr.Zero || srcWidth <= 0 || srcHeight <= 0
            || rgbaOut.Length < srcWidth * srcHeight * 4) return false;
        return UploadDeviceFrame(deviceKey, frameStamp, frameStamp, nv12Ptr, srcWidth, srcHeight, srcWidth,
                VideoSurfaceDescriptor.CreateNv12Srgb(filters.IsFullRange > 0.5f, filters.IsBt709 > 0.5f))
            && ReadCanon(deviceKey, itemId, in filters, srcWidth, srcHeight, rgbaOut);
    }

    /// <summary>
    /// Reads the rendered result back as RGBA bytes into rgbaOut, which must hold at least srcWidth
    /// × srcHeight × 4 bytes.
    /// </summary>
    internal unsafe bool ReadCanon(string deviceKey, int itemId, in CameraFilterConstants filters,
        int srcWidth, int srcHeight, byte[] rgbaOut)
    {
        var device = _device.RawDevice; var ctx = _device.Context;
        if (device is null || ctx is null
            || srcWidth <= 0 || srcHeight <= 0 || rgbaOut.Length < srcWidth * srcHeight * 4)
            return false;

        if (RenderElementCanon(deviceKey, itemId, in filters, srcWidth, srcHeight) is null)
            return false;

        if (!_devices.TryGetValue(deviceKey, out var dev)) return false;
        // Finds the target RenderElementCanon just drew into, using the same size rule. The pool
        // is only queried here, because that render already created the entry.
        var outputRt = dev.GpuAiInputRt;
        if ((outputRt is null || dev.GpuAiMaskW != srcWidth || dev.GpuAiMaskH != srcHeight)
            && !_rtPool.TryGetValue((srcWidth, srcHeight), out outputRt)) return false;

        // The render target is unbound before CopyResource reads the texture.
        ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        // A staging texture is created for every call and disposed in the outer finally, whichever
        // way the method exits.
        var staging = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)srcWidth, Height = (uint)srcHeight, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
        });
        try
        {
            if (staging is null) return false;
            ctx.CopyResource(staging, outputRt.Rt);
            dev.DecoderTelemetry?.RecordHardwareFrameTransfer((long)srcWidth * srcHeight * 4);
            var mapped = ctx.Map(staging, 0, MapMode.Read, MapFlags.None);
            // A null data pointer or zero pitch means the mapping is unusable. The texture is
            // unmapped and the call fails.
            if (mapped.DataPointer == IntPtr.Zero || mapped.RowPitch == 0)
            {
                ctx.Unmap(staging, 0); return false;
            }
            try
            {
                var src = (byte*)mapped.DataPointer;
                // Converts BGRA to RGBA per pixel by swapping bytes 0 and 2. A source pixel B=10,
                // G=20, R=30, A=255 is written as 30, 20, 10, 255. Source rows advance by
                // RowPitch, output rows by srcWidth × 4.
                for (var y = 0; y < srcHeight; y++)
                {
                    var row = (byte*)((IntPtr)src + (nint)y * mapped.RowPitch);
                    for (var x = 0; x < srcWidth; x++)
                    {
                        var pi = (y * srcWidth + x) * 4;
                        rgbaOut[pi] = row[x * 4 + 2]; rgbaOut[pi + 1] = row[x * 4 + 1];
                        rgbaOut[pi + 2] = row[x * 4]; rgbaOut[pi + 3] = row[x * 4 + 3];
                    }
                }
            }
            finally { ctx.Unmap(staging, 0); }
            dev.DecoderTelemetry?.RecordCpuConversion((long)srcWidth * srcHeight * 4);
            return true;
        }
        finally { staging?.Dispose(); }
    }

    public void EvictElement(int itemId)
    {
        // Disposes the element's LUT and mask textures. Unknown ids are ignored.
        if (_elements.Remove(itemId, out var el))
            el.Dispose();
    }

    private DeviceState GetOrCreateDevice(string deviceKey)
    {
        if (!_devices.TryGetValue(deviceKey, out var dev))
        {
            // A new state is stamped with the latest stamp SweepStale has seen, so a device
            // created by a call that does not sweep is not immediately stale.
            dev = new DeviceState(_deviceGeneration);
            dev.LastUsedStamp = _latestFrameStamp;
            _devices[deviceKey] = dev;
        }
        return dev;
    }

    private static GpuD3D11AiMaskProcessResult CacheGpuAttempt(DeviceState dev,
        long sourceFrameVersion, long configurationVersion, in GpuD3D11AiMaskProcessResult result)
    {
        dev.LastGpuSourceFrameVersion = sourceFrameVersion;
        dev.LastGpuConfigurationVersion = configurationVersion;
        dev.LastGpuAttempt = result;
        // The denoise output version used as input is stored with the attempt. This is the third
        // part of the cache key checked at the start of ProcessDeviceGpuAiMask.
        dev.LastAiDenoiseOutputVersion = HasDenoiseOutput(dev, sourceFrameVersion)
            ? dev.DenoiseAttempt.OutputVersion : 0L;
        return result;
    }

    /// <summary>
    /// True when this device has an active GPU AI mask with a current result.
    /// </summary>
    internal bool HasDeviceGpuAiMask(string deviceKey)
    {
        // The active index alone is not enough; the selected view must exist and the last mask
        // must report HasMask.
        if (!_devices.TryGetValue(deviceKey, out var dev) || dev.ActiveGpuAiMaskIndex < 0)
            return false;
        var view = dev.ActiveGpuAiMaskIndex == 0 ? dev.GpuAiMaskSrv0 : dev.GpuAiMaskSrv1;
        return view is not null && dev.LastGpuMask.HasMask;
    }

    /// <summary>
    /// Both counters return 0 for unknown keys.
    /// </summary>
    internal long GetDeviceFrameUploadCount(string deviceKey) =>
        _devices.TryGetValue(deviceKey, out var dev) ? dev.UploadCount : 0L;

    internal int GetDeviceTextureViewCount(string deviceKey) =>
        _devices.TryGetValue(deviceKey, out var dev) ? dev.DecoderViews.Count : 0;
    /// <summary>
    /// Atomic increment that skips 0. If the counter stands at -1, the first increment gives 0 and
    /// the second gives 1.
    /// </summary>
    private static long NextNonZero(ref long value)
    {
        var next = Interlocked.Increment(ref value);
        return next == 0 ? Interlocked.Increment(ref value) : next;
    }

    private ElementState GetOrCreateElement(int itemId)
    {
        if (!_elements.TryGetValue(itemId, out var el))
        {
            // Elements are created lazily by the first LUT or mask upload for an id.
            el = new ElementState();
            _elements[itemId] = el;
        }
        return el;
    }

    /// <summary>
    /// Creates per-device AI mask resources independent of element IDs.
    /// </summary>
    private RtEntry? EnsureDeviceGpuAiResources(DeviceState dev, int width, int height,
        IGpuD3D11AiMaskProcessor processor, ID3D11Device rawDevice)
    {
        // All five resources exist at the requested size, so the existing input target is
        // returned.
        if (dev.GpuAiInputRt is not null
            && dev.GpuAiMaskTex0 is not null && dev.GpuAiMaskSrv0 is not null
            && dev.GpuAiMaskTex1 is not null && dev.GpuAiMaskSrv1 is not null
            && dev.GpuAiMaskW == width && dev.GpuAiMaskH == height)
            return dev.GpuAiInputRt;

        // The processor is told to release this generation before any texture it may hold is
        // disposed. Any existing resource triggers the release.
        if (dev.GpuAiInputRt is not null || dev.GpuAiMaskTex0 is not null || dev.GpuAiMaskSrv0 is not null
            || dev.GpuAiMaskTex1 is not null || dev.GpuAiMaskSrv1 is not null)
            processor.ReleaseDevice(_deviceGeneration);
        // Any active mask refers to textures about to be destroyed, so the mask state is reset
        // first.
        dev.ActiveGpuAiMaskIndex = -1;
        dev.LastGpuMask = default;
        dev.ConsecutiveGpuFailures = 0;
        dev.GpuAiMaskSrv1?.Dispose(); dev.GpuAiMaskSrv1 = null;
        dev.GpuAiMaskTex1?.Dispose(); dev.GpuAiMaskTex1 = null;
        dev.GpuAiMaskSrv0?.Dispose(); dev.GpuAiMaskSrv0 = null;
        dev.GpuAiMaskTex0?.Dispose(); dev.GpuAiMaskTex0 = null;
        dev.GpuAiInputRt?.Dispose(); dev.GpuAiInputRt = null;
        dev.GpuAiMaskW = 0;
        dev.GpuAiMaskH = 0;

        ID3D11Texture2D? inputTexture = null;
        ID3D11RenderTargetView? inputRtv = null;
        ID3D11ShaderResourceView? inputSrv = null;
        // The BGRA input target is both render target and shader resource, because the decode pass
        // draws into it and the processor reads it.
        inputTexture = rawDevice.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
        });
        inputRtv = inputTexture is null ? null : rawDevice.CreateRenderTargetView(inputTexture);
        inputSrv = inputTexture is null ? null : rawDevice.CreateShaderResourceView(inputTexture);
        // On partial failure, whatever was created is disposed. The device keeps no AI resources
        // and the caller reports ResourceAllocationFailed.
        if (inputTexture is null || inputRtv is null || inputSrv is null)
        {
            inputSrv?.Dispose();
            inputRtv?.Dispose();
            inputTexture?.Dispose();
            return null;
        }

        // Both masks share one A8 description with Default usage and no CPU access. They are
        // written only by the processor on the GPU.
        var maskDescription = new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = Format.A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
        };
        var tex0 = rawDevice.CreateTexture2D(maskDescription);
        var srv0 = tex0 is null ? null : rawDevice.CreateShaderResourceView(tex0);
        var tex1 = rawDevice.CreateTexture2D(maskDescription);
        var srv1 = tex1 is null ? null : rawDevice.CreateShaderResourceView(tex1);
        if (tex0 is null || srv0 is null || tex1 is null || srv1 is null)
        {
            srv1?.Dispose();
            tex1?.Dispose();
            srv0?.Dispose();
            tex0?.Dispose();
            inputSrv.Dispose();
            inputRtv.Dispose();
            inputTexture.Dispose();
            return null;
        }

        // Resources are published to the device only after every creation succeeded, so the
        // fast-path check above sees either all or none.
        dev.GpuAiInputRt = new RtEntry(inputTexture, inputRtv, inputSrv);
        dev.GpuAiMaskTex0 = tex0;
        dev.GpuAiMaskSrv0 = srv0;
        dev.GpuAiMaskTex1 = tex1;
        dev.GpuAiMaskSrv1 = srv1;
        dev.GpuAiMaskW = width;
        dev.GpuAiMaskH = height;
        return dev.GpuAiInputRt;
    }

    private RtEntry? EnsurePooledRt(int w, int h, long stamp)
    {
        // A hit refreshes the entry's stamp. An entry missing either view is removed and disposed,
        // then rebuilt below.
        if (_rtPool.TryGetValue((w, h), out var existing))
        {
            if (existing.Rtv is not null && existing.Srv is not null)
            {
                existing.LastUsedStamp = stamp; return existing;
            }
            _rtPool.Remove((w, h)); existing.Dispose();
        }
        var device = _device.RawDevice;
        if (device is null) return null;
        // At capacity, the least recently stamped entry is disposed before a new one is created.
        // With four entries stamped 10, 20, 30 and 40, the one at 10 goes.
        if (_rtPool.Count >= MaxPooledRts)
            EvictLruRt();
        var tex = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
        });
        if (tex is null) return null;
        var rtv = device.CreateRenderTargetView(tex);
        var srv = device.CreateShaderResourceView(tex);
        // If either view fails, the partial resources are disposed and null is returned, leaving
        // the pool unchanged.
        if (rtv is null || srv is null)
        { srv?.Dispose(); rtv?.Dispose(); tex.Dispose(); return null; }
        var entry = new RtEntry(tex, rtv, srv) { LastUsedStamp = stamp };
        _rtPool[(w, h)] = entry;
        return entry;
    }

    private void EvictLruRt()
    {
        (int, int) lruKey = default;
        // Linear scan with strict less-than, so among equal stamps the first one enumerated is
        // evicted.
        long lruStamp = long.MaxValue;
        var found = false;
        foreach (var kv in _rtPool)
        {
            if (kv.Value.LastUsedStamp < lruStamp)
            {
                lruStamp = kv.Value.LastUsedStamp;
                lruKey = kv.Key;
                found = true;
            }
        }
        if (found && _rtPool.Remove(lruKey, out var entry))
            entry.Dispose();
    }

    private void SweepStale(long frameStamp)
    {
        // The latest stamp is recorded on every call. The sweep itself runs only once 300 stamps
        // have passed, so from 0 a call at 299 returns and a call at 300 sweeps.
        _latestFrameStamp = frameStamp;
        if (frameStamp - _lastSweepStamp < SweepIntervalStamps) return;
        _lastSweepStamp = frameStamp;

        foreach (var kv in _devices)
        {
            // Stale devices are collected for disposal. Live devices only prune decoder views
            // older than the threshold; SweepDecoderViews exempts the active views.
            if (frameStamp - kv.Value.LastUsedStamp > StaleAfterStamps)
                _staleDeviceKeys.Add(kv.Key);
            else
                kv.Value.SweepDecoderViews(frameStamp, StaleAfterStamps);
        }
        // A failure while disposing a device is wrapped, the compositor is handed to
        // CompositorResourceQuarantine.Retain, and the wrapper is thrown. The key list is still
        // cleared, but the pooled-target sweep below does not run.
        try
        {
            foreach (var key in _staleDeviceKeys)
                if (_devices.TryGetValue(key, out var entry)) { entry.Dispose(); _devices.Remove(key); }
        }
        catch (Exception original)
        {
            var cleanup = new Engine.Compositor.CompositorRenderCleanupException(original);
            Engine.Compositor.CompositorResourceQuarantine.Retain(this, cleanup);
            throw cleanup;
        }
        finally { _staleDeviceKeys.Clear(); }

        // Pooled targets get the same 600-stamp threshold, collected first and removed afterwards.
        foreach (var kv in _rtPool)
        {
            if (frameStamp - kv.Value.LastUsedStamp > StaleAfterStamps)
                _staleRtKeys.Add(kv.Key);
        }
        foreach (var key in _staleRtKeys)
            if (_rtPool.Remove(key, out var entry)) entry.Dispose();
        _staleRtKeys.Clear();
    }

    public void Dispose()
    {
        // Teardown order is pooled targets, elements, devices, then the background. _disposed is
        // set only after every step succeeds, so a Dispose that threw can be called again; the
        // failure is wrapped and quarantined as in SweepStale.
        if (_disposed) return;
        try
        {
            foreach (var rt in _rtPool.Values) rt.Dispose();
            _rtPool.Clear();
            foreach (var el in _elements.Values) el.Dispose();
            _elements.Clear();
            foreach (var dev in _devices.Values) dev.Dispose();
            _devices.Clear();
            ReleaseBackgroundTexture();
            _disposed = true;
        }
        catch (Exception original)
        {
            var cleanup = new Engine.Compositor.CompositorRenderCleanupException(original);
            Engine.Compositor.CompositorResourceQuarantine.Retain(this, cleanup);
            throw cleanup;
        }
    }

    private void ReleaseBackgroundTexture(bool releaseMediaLifetime = true)
    {
        // Texture, view, size and media flag are always reset. When releaseMediaLifetime is false,
        // the owner snapshot, lease and versions survive; EnsureMediaBackgroundTexture relies on
        // this when it only resizes. The media plane textures are released in both cases.
        _backgroundSrv?.Dispose(); _backgroundSrv = null;
        _backgroundTexture?.Dispose(); _backgroundTexture = null;
        _backgroundWidth = _backgroundHeight = 0; _backgroundIsMedia = false;
        if (releaseMediaLifetime)
        {
            _backgroundVersion = long.MinValue;
            _backgroundMediaOwner = null;
            _backgroundMediaLifetime?.Dispose(); _backgroundMediaLifetime = null;
            _backgroundFrameVersion = long.MinValue;
        }
        ReleaseBackgroundMediaPlanes();
    }

    public bool HasDeviceGpuDenoise(string deviceKey, long sourceFrameVersion) =>
        _devices.TryGetValue(deviceKey, out var dev) && HasDenoiseOutput(dev, sourceFrameVersion);

    /// <summary>
    /// Denoise output counts only when the last attempt succeeded, the output target exists and the
    /// attempt belongs to this exact source version.
    /// </summary>
    private static bool HasDenoiseOutput(DeviceState dev, long sourceFrameVersion) =>
        dev.DenoiseReady && dev.DenoiseOutputRt is not null
        && dev.DenoiseAttempt.HasOutput
        && dev.DenoiseAttempt.SourceFrameVersion == sourceFrameVersion;

    public GpuD3D11CameraDenoiseResult ProcessDeviceGpuDenoise(string deviceKey, long sourceFrameVersion,
        long compositorFrameStamp, int width, int height, bool isFullRange, bool isBt709,
        VideoRotation rotation, IGpuD3D11CameraDenoiseProcessor? processor)
    {
        if (string.IsNullOrEmpty(deviceKey))
            return DenoiseFailure(GpuD3D11CameraDenoiseDiagnostic.InvalidInput, "Missing camera identity");
        // A null processor turns denoise off. Readiness is cleared, resources are disposed if a
        // processor was attached, and Disposed is returned; no device state is created for an
        // unknown key.
        if (processor is null)
        {
            if (_devices.TryGetValue(deviceKey, out var disposedDevice))
            {
                disposedDevice.DenoiseReady = false;
                if (disposedDevice.DenoiseProcessor is not null)
                {
                    disposedDevice.DisposeDenoiseResources();
                }
            }
            return new GpuD3D11CameraDenoiseResult(GpuD3D11CameraDenoiseStatus.Disposed,
                GpuD3D11CameraDenoiseDiagnostic.None, 0, null, 0, 0, 0, 0);
        }
        var device = _device.RawDevice;
        var context = _device.Context;
        if (device is null || context is null || _device.Nv12ToRgbaPS is null
            || sourceFrameVersion <= 0 || width <= 0 || height <= 0)
            return DenoiseFailure(GpuD3D11CameraDenoiseDiagnostic.InvalidInput, "D3D11 source is unavailable");
        var dev = GetOrCreateDevice(deviceKey);
        dev.LastUsedStamp = compositorFrameStamp;
        var visibleSize = VideoRotations.VisibleSize(rotation, width, height);
        var destinationWidth = visibleSize.Width;
        var destinationHeight = visibleSize.Height;
        var configurationVersion = processor.ConfigurationVersion;
        // An identical request returns the cached attempt, successful or not, without GPU work.
        if (dev.DenoiseProcessor == processor && dev.DenoiseSourceVersion == sourceFrameVersion
            && dev.DenoiseConfigurationVersion == configurationVersion
            && dev.DenoiseW == destinationWidth && dev.DenoiseH == destinationHeight
            && dev.DenoiseRotation == rotation && dev.DenoiseFullRange == isFullRange
            && dev.DenoiseBt709 == isBt709)
            return dev.DenoiseAttempt;
        // A new processor or a change in size, rotation, range or matrix discards everything. This
        // also releases the AI processor's device when an output target existed and resets the AI
        // cache keys, so the next AI call reprocesses.
        if (dev.DenoiseProcessor != processor
            || dev.DenoiseW != destinationWidth || dev.DenoiseH != destinationHeight
            || dev.DenoiseRotation != rotation || dev.DenoiseFullRange != isFullRange
            || dev.DenoiseBt709 != isBt709)
        {
            dev.DisposeDenoiseResources();
            dev.DenoiseProcessor = processor;
            dev.DenoiseRotation = rotation;
            dev.DenoiseFullRange = isFullRange;
            dev.DenoiseBt709 = isBt709;
        }
        // Readiness drops before the new attempt, so HasDenoiseOutput is false during the call and
        // stays false if it fails.
        dev.DenoiseReady = false;
        // Unlike the AI-mask path, the planes must belong to this exact source version, not merely
        // have the right size.
        if (dev.YSrv is null || dev.UvSrv is null
            || dev.LastUploadVersion != sourceFrameVersion
            || dev.TexW != width || dev.TexH != height)
            return CacheDenoiseAttempt(dev, sourceFrameVersion, configurationVersion,
                DenoiseFailure(GpuD3D11CameraDenoiseDiagnostic.InvalidInput,
                    "Camera planes do not describe this source frame"));
        try
        {
            // Both targets are created together. If either fails, both are disposed and the thrown
            // exception is reported below as Unexpected.
            if (dev.DenoiseInputRt is null || dev.DenoiseOutputRt is null)
            {
                var inputRt = CreateDenoiseRt(device, destinationWidth, destinationHeight);
                RtEntry? outputRt = null;
                try
                {
                    outputRt = CreateDenoiseRt(device, destinationWidth, destinationHeight);
                    if (inputRt is null || outputRt is null)
                        throw new InvalidOperationException("Denoise target allocation failed");
                    dev.DenoiseInputRt = inputRt;
                    dev.DenoiseOutputRt = outputRt;
                    dev.DenoiseW = destinationWidth;
                    dev.DenoiseH = destinationHeight;
                }
                catch
                {
                    outputRt?.Dispose();
                    inputRt?.Dispose();
                    throw;
                }
            }
            // The decode is skipped when the input target already holds this source version. This
            // happens when only the configuration version changed for the same frame.
            if (dev.DenoiseDecodedSourceVersion != sourceFrameVersion)
            {
                // Keep the decoded-frame pass independent of the InputBGRA state.
                var decodeFilter = CameraFilterConstants.Default;
                decodeFilter.IsFullRange = isFullRange ? 1 : 0;
                decodeFilter.IsBt709 = isBt709 ? 1 : 0;
                decodeFilter.VideoSizeX = width;
                decodeFilter.VideoSizeY = height;
                decodeFilter.Rotation = (int)rotation;
                decodeFilter.InputBgraOn = 0;
                var inputRt = dev.DenoiseInputRt;
                using (var immediateScope = _device.EnterImmediateContextScope())
                {
                    _device.WriteFilterCB(in decodeFilter);
                    _device.BindQuadDrawState();
                    context.OMSetRenderTargets(inputRt.Rtv, null);
                    context.RSSetViewport(0, 0, destinationWidth, destinationHeight);
                    context.ClearRenderTargetView(inputRt.Rtv, new Vortice.Mathematics.Color4(0, 0, 0, 0));
                    context.OMSetBlendState(_device.AlphaBlend);
                    _device.UpdateSourceCB(0, 0, 1, 1, 1, 1, 1);
                    context.PSSetShader(_device.Nv12ToRgbaPS);
                    try
                    {
                        context.PSSetShaderResource(0, dev.YSrv);
                        context.PSSetShaderResource(1, dev.UvSrv);
                        context.PSSetShaderResource(2, null);
                        context.PSSetShaderResource(3, null);
                        context.PSSetShaderResource(4, null);
                        context.PSSetShaderResource(5, null);
                        context.PSSetShaderResource(6, null);
                        context.Draw(6, 0);
                    }
                    finally
                    {
                        context.PSSetShaderResource(0, null);
                        context.PSSetShaderResource(1, null);
                        // Unbinding the render target lets the processor read the input texture
                        // without it still being bound as an output.
                        context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
                    }
                }
                dev.DenoiseDecodedSourceVersion = sourceFrameVersion;
                dev.DecoderTelemetry?.RecordFilterIntermediate();
            }
            var request = new GpuD3D11CameraDenoiseRequest(dev.DenoiseInputRt!.Rt.NativePointer,
                dev.DenoiseOutputRt!.Rt.NativePointer, destinationWidth, destinationHeight,
                sourceFrameVersion, _deviceGeneration);
            var result = processor.Process(ref request);
            // An output is rejected if it belongs to another source version, has a non-positive
            // output version, has the wrong size, or if the processor's configuration version
            // changed during Process.
            if (result.HasOutput
                && (result.SourceFrameVersion != sourceFrameVersion || result.OutputVersion <= 0
                    || result.Width != destinationWidth || result.Height != destinationHeight
                    || configurationVersion != processor.ConfigurationVersion))
                result = DenoiseFailure(GpuD3D11CameraDenoiseDiagnostic.InvalidInput,
                    "Denoise result does not match the exact source/configuration");
            dev.DenoiseReady = result.HasOutput;
            return CacheDenoiseAttempt(dev, sourceFrameVersion, configurationVersion, result);
        }
        catch (Exception ex)
        {
            // Exceptions are cached like other failures. A repeat with the same version and
            // configuration is answered from the cache when the geometry checks at the start also
            // match.
            return CacheDenoiseAttempt(dev, sourceFrameVersion, configurationVersion,
                DenoiseFailure(GpuD3D11CameraDenoiseDiagnostic.Unexpected, ex.Message));
        }
    }
    private static GpuD3D11CameraDenoiseResult CacheDenoiseAttempt(DeviceState dev, long source,
        long configuration, GpuD3D11CameraDenoiseResult result)
    {
        dev.DenoiseSourceVersion = source; dev.DenoiseConfigurationVersion = configuration;
        dev.DenoiseAttempt = result; return result;
    }
    private static GpuD3D11CameraDenoiseResult DenoiseFailure(GpuD3D11CameraDenoiseDiagnostic diagnostic, string detail) =>
        new(GpuD3D11CameraDenoiseStatus.Failed, diagnostic, 0, detail, 0, 0, 0, 0);
    private static RtEntry? CreateDenoiseRt(ID3D11Device device, int width, int height)
    {
        // Locals are nulled once the RtEntry owns them. The finally block therefore disposes only
        // resources that never reached an entry.
        ID3D11Texture2D? texture = null;
        ID3D11RenderTargetView? rtv = null;
        ID3D11ShaderResourceView? srv = null;
        try
        {
            texture = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
            });
            if (texture is null) return null;
            rtv = device.CreateRenderTargetView(texture);
            srv = device.CreateShaderResourceView(texture);
            if (rtv is null || srv is null) return null;
            var entry = new RtEntry(texture, rtv, srv);
            texture = null;
            rtv = null;
            srv = null;
            return entry;
        }
        finally
        {
            srv?.Dispose();
            rtv?.Dispose();
            texture?.Dispose();
        }
    }

    private bool UploadCameraBackgroundMedia(CameraBackgroundMediaSnapshot snapshot)
    {
        // The snapshot counts as current only while it owns a live background view. Any other
        // snapshot invalidates the cached P010 frame.
        var isCurrent = ReferenceEquals(_backgroundMediaOwner, snapshot) && _backgroundSrv is not null;
        if (!isCurrent && _backgroundP010Planes is not null)
            _backgroundP010Planes.HasFrame = false;
        IDisposable? candidateLifetime = null;
        // A new snapshot must first grant a lifetime lease. The lease stays in candidateLifetime
        // until an upload succeeds, and the outer finally disposes it if it was never adopted.
        if (!isCurrent && !snapshot.TryAcquireLifetimeLease(out candidateLifetime))
            return false;
        var source = snapshot.FrameSource;
        try
        {
            // GPU-published frames are tried first. ExitD3D11Read runs in finally for every exit
            // from this block.
            if (source is VideoFrameProvider provider
                && provider.TryEnterD3D11Read(out var texture, out var arraySlice, out var width, out var height,
                    out _, out var planes, out var surface, out var toneMap, out var publication))
            {
                try
                {
                    // The same publication already shown needs no copy.
                    if (isCurrent && _backgroundUsesD3D11Publication && _backgroundD3D11Publication == publication)
                        return true;
                    var frameVersion = source.FrameVersion;
                    if (!EnsureMediaBackgroundTexture(width, height, ResourceUsage.Default))
                        return false;
                    SetMediaBackgroundFilterParams(surface, width, height);
                    // The frame is rendered to an intermediate and copied into the background. On
                    // failure, a current snapshot still returns true and keeps its last frame,
                    // while a new snapshot returns false.
                    if (_device.RenderBiPlanarTextureToRgbaForFilter(texture, arraySlice, in planes, surface, toneMap,
                            width, height, false) is null
                        || !_device.CopyVideoIntermediateToBackground(_backgroundTexture!, width, height))
                        return isCurrent && ReferenceEquals(_backgroundMediaOwner, snapshot);
                    CompleteMediaBackgroundUpload(snapshot, frameVersion, ref candidateLifetime);
                    // CompleteMediaBackgroundUpload sets the publication flag to false, so it is
                    // set back to true after that call.
                    _backgroundD3D11Publication = publication;
                    _backgroundUsesD3D11Publication = true;
                    return true;
                }
                finally { provider.ExitD3D11Read(); }
            }

            // The CPU path skips frames already uploaded by it. A version match after a GPU upload
            // does not count, because the flag records which path set it.
            if (isCurrent && !_backgroundUsesD3D11Publication && _backgroundFrameVersion == source.FrameVersion)
                return true;
            // With no readable frame, a current snapshot keeps showing its previous content, while
            // a new one fails.
            if (!source.TryAcquireRead(out var lease))
                return isCurrent;
            try
            {
                var frame = lease.Frame;
                // Dispatches on the lease's frame format. Bitmap frames need a non-null bitmap,
                // and unknown formats fail.
                var uploaded = frame.Format switch
                {
                    FrameFormat.Nv12 => UploadMediaBackgroundNv12(in frame),
                    FrameFormat.P010 => UploadMediaBackgroundP010(lease.FrameVersion, in frame),
                    FrameFormat.Bgra32 => UploadMediaBackgroundBgra(in frame),
                    FrameFormat.Bitmap when frame.Bitmap is not null => UploadMediaBackgroundBitmap(frame.Bitmap),
                    _ => false,
                };
                if (uploaded)
                    CompleteMediaBackgroundUpload(snapshot, lease.FrameVersion, ref candidateLifetime);
                // Parsed as uploaded || (isCurrent && owner is snapshot). A failed upload on the
                // current snapshot still reports true.
                return uploaded || isCurrent && ReferenceEquals(_backgroundMediaOwner, snapshot);
            }
            finally { lease.Dispose(); }
        }
        finally
        {
            candidateLifetime?.Dispose();
        }
    }

    private void CompleteMediaBackgroundUpload(CameraBackgroundMediaSnapshot snapshot, long frameVersion,
        ref IDisposable? candidateLifetime)
    {
        // The new lease replaces and disposes the previous one. Nulling the ref keeps the caller's
        // finally block from disposing the adopted lease.
        if (candidateLifetime is not null)
        {
            _backgroundMediaLifetime?.Dispose();
            _backgroundMediaLifetime = candidateLifetime;
            candidateLifetime = null;
        }
        _backgroundMediaOwner = snapshot;
        _backgroundVersion = ((CameraBackgroundSnapshot)snapshot).Version;
        _backgroundFrameVersion = frameVersion;
        _backgroundUsesD3D11Publication = false;
    }

    private void SetMediaBackgroundFilterParams(VideoSurfaceDescriptor descriptor, int width, int height)
    {
        var filter = CameraFilterConstants.Default;
        // Only full range and the BT.709 matrix are mapped explicitly. Any other range or matrix
        // sets the flag to 0.
        filter.IsFullRange = descriptor.Color.Range == VideoColorRange.Full ? 1 : 0;
        filter.IsBt709 = descriptor.Color.Matrix == VideoMatrixCoefficients.Bt709 ? 1 : 0;
        filter.VideoSizeX = width;
        filter.VideoSizeY = height;
        _device.SetFilterParams(filter);
    }

    private bool UploadMediaBackgroundNv12(in FrameData frame)
    {
        // NV12 media needs a pointer, a stride of at least the width, even width and height, and a
        // surface the bi-planar shader route supports. It then ensures a Default-usage target the
        // size of the frame.
        if (frame.DataPointer == IntPtr.Zero || frame.Stride < frame.Width || ((frame.Width | frame.Height) & 1) != 0
            || !D3D11MediaBiPlanarRoutePolicy.IsShaderContractSupported(frame.SurfaceDescriptor,
                default(HdrToneMapParameters), false, false)
            || !EnsureMediaBackgroundTexture(frame.Width, frame.Height, ResourceUsage.Default))
            return false;
        // CPU planes are uploaded into the background's own NV12 textures and then rendered into
        // the background target.
        if (!_device.EnsureAndUploadNv12(frame.DataPointer, frame.Width, frame.Height, frame.Stride,
            ref _backgroundYTexture, ref _backgroundUvTexture, ref _backgroundYSrv, ref _backgroundUvSrv,
            ref _backgroundPlaneWidth, ref _backgroundPlaneHeight))
            return false;
        if (_backgroundYSrv is null || _backgroundUvSrv is null)
            return false;
        SetMediaBackgroundFilterParams(frame.SurfaceDescriptor, frame.Width, frame.Height);
        return _device.RenderNv12PlanesToBackground(_backgroundYSrv, _backgroundUvSrv, _backgroundTexture!,
            frame.Width, frame.Height);
    }

    private bool UploadMediaBackgroundBgra(in FrameData frame) =>
        UploadMediaBackgroundPixels(D3D11CpuUploadSource.FromFrame(in frame));

    private bool UploadMediaBackgroundP010(long version, in FrameData frame)
    {
        // Without tone-map metadata a P010 frame is not rendered. The warning fires immediately
        // the first time and then at most once per 5000 ms.
        if (!frame.ToneMapParameters.IsSpecified)
        {
            var now = Environment.TickCount64;
            if (_lastP010BackgroundFailureLog == 0 || now - _lastP010BackgroundFailureLog >= P010BackgroundFailureLogIntervalMs)
            {
                _lastP010BackgroundFailureLog = now;
                DiagnosticsLogger.Warn("CameraFilterCompositor",
                    "CPU P010 camera background requires source peak metadata for its SDR destination.");
            }
            return false;
        }
        if (!EnsureMediaBackgroundTexture(frame.Width, frame.Height, ResourceUsage.Default))
            return false;
        // The frame version is passed so RenderCpuP010ToBackground can work with the cached plane
        // set in _backgroundP010Planes.
        return _device.RenderCpuP010ToBackground(version, in frame, ref _backgroundP010Planes, _backgroundTexture!);
    }

    private bool UploadMediaBackgroundBitmap(SKBitmap bitmap) =>
        UploadMediaBackgroundPixels(D3D11CpuUploadSource.FromSkiaPixels(bitmap.Info, bitmap.GetPixels(),
            bitmap.RowBytes, bitmap.Width, bitmap.Height));

    private bool UploadMediaBackgroundPixels(D3D11CpuUploadSource pixels)
    {
        // Dynamic usage is required because these pixels are written through Map.
        pixels.Validate();
        if (!EnsureMediaBackgroundTexture(pixels.Width, pixels.Height, ResourceUsage.Dynamic))
            return false;
        var context = _device.Context!;
        // Slot 5 is where RenderElementCanon binds the background, so it is unbound before the
        // texture is mapped.
        context.PSSetShaderResource(5, null);
        var mapped = context.Map(_backgroundTexture!, 0, MapMode.WriteDiscard, MapFlags.None);
        try { pixels.CopyStraightTo(mapped.DataPointer, (int)mapped.RowPitch); }
        finally { context.Unmap(_backgroundTexture!, 0); }
        return true;
    }

    private bool EnsureMediaBackgroundTexture(int width, int height, ResourceUsage usage)
    {
        var device = _device.RawDevice;
        // Rejects non-positive sizes and anything over the dimension or pixel caps before touching
        // existing resources.
        if (device is null || _device.Context is null || width <= 0 || height <= 0
            || width > MaxMediaBackgroundDimension || height > MaxMediaBackgroundDimension
            || (long)width * height > MaxMediaBackgroundPixels)
            return false;
        // An existing media texture is reused only when size and usage both match. Switching
        // between CPU-written Dynamic and GPU-written Default usage recreates it.
        if (_backgroundIsMedia && _backgroundTexture is not null && _backgroundSrv is not null
            && _backgroundWidth == width && _backgroundHeight == height && _backgroundMediaUsage == usage)
            return true;
        // Resizing keeps the owner snapshot and lease. A creation failure below releases
        // everything, including the lease.
        ReleaseBackgroundTexture(releaseMediaLifetime: false);
        _backgroundTexture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = usage, BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = usage == ResourceUsage.Dynamic ? CpuAccessFlags.Write : CpuAccessFlags.None,
        });
        if (_backgroundTexture is null) { ReleaseBackgroundTexture(); return false; }
        _backgroundSrv = device.CreateShaderResourceView(_backgroundTexture);
        if (_backgroundSrv is null) { ReleaseBackgroundTexture(); return false; }
        _backgroundWidth = width;
        _backgroundHeight = height;
        _backgroundMediaUsage = usage;
        _backgroundIsMedia = true;
        return true;
    }

    private void ReleaseBackgroundMediaPlanes()
    {
        // Frees the NV12 and P010 plane caches used by media uploads. The next media frame
        // recreates them.
        _backgroundYSrv?.Dispose(); _backgroundYSrv = null;
        _backgroundUvSrv?.Dispose(); _backgroundUvSrv = null;
        _backgroundYTexture?.Dispose(); _backgroundYTexture = null;
        _backgroundUvTexture?.Dispose(); _backgroundUvTexture = null;
        _backgroundPlaneWidth = _backgroundPlaneHeight = 0;
        _backgroundP010Planes?.Dispose(); _backgroundP010Planes = null;
    }

    private sealed class DeviceState : IDisposable
    {
        /// <summary>
        /// Capacity passed to the decoder view cache.
        /// </summary>
        private const int MaxDecoderViews = 64;
        private readonly long _deviceGeneration;
        public ID3D11Texture2D? YTex, UvTex;
        public ID3D11ShaderResourceView? YSrv, UvSrv;
        public CameraPlaneNormalizer? Normalizer;
        public int TexW, TexH;
        /// <summary>
        /// long.MinValue sentinels make the first real version always differ and force work.
        /// </summary>
        public long LastUploadVersion = long.MinValue;
        public int LastUploadStride;
        public VideoSurfaceDescriptor LastUploadSurface;
        public long LastUsedStamp;
        public long UploadCount;
        public readonly CameraTextureViewCache<CameraTextureViews> DecoderViews;
        public CameraTextureViews? ActiveDecoderViews;
        /// <summary>
        /// 0 means no decoder RGB frame has been normalized for the current producer.
        /// </summary>
        public long NormalizedD3D11FrameVersion;
        public CameraGpuPathTelemetry? DecoderTelemetry;
        public ID3D11Texture2D? AiMaskTex;
        public ID3D11ShaderResourceView? AiMaskSrv;
        public int AiMaskW, AiMaskH;
        public long AiMaskVersion = long.MinValue;
        public ID3D11Texture2D? GpuAiMaskTex0, GpuAiMaskTex1;
        public ID3D11ShaderResourceView? GpuAiMaskSrv0, GpuAiMaskSrv1;
        public RtEntry? GpuAiInputRt;
        public int GpuAiMaskW, GpuAiMaskH;
        public IGpuD3D11AiMaskProcessor? GpuAiProcessor;
        public long LastGpuSourceFrameVersion = long.MinValue;
        public long LastGpuConfigurationVersion = long.MinValue;
        public GpuD3D11AiMaskProcessResult LastGpuAttempt;
        public GpuD3D11AiMaskProcessResult LastGpuMask;
        /// <summary>
        /// -1 means no GPU mask is active; 0 or 1 selects GpuAiMaskSrv0 or GpuAiMaskSrv1.
        /// </summary>
        public int ActiveGpuAiMaskIndex = -1;
        public int ConsecutiveGpuFailures;
        public RtEntry? DenoiseInputRt, DenoiseOutputRt;
        public IGpuD3D11CameraDenoiseProcessor? DenoiseProcessor;
        public long DenoiseSourceVersion = long.MinValue;
        public long DenoiseConfigurationVersion = long.MinValue;
        public long DenoiseDecodedSourceVersion = long.MinValue;
        public int DenoiseW, DenoiseH;
        public VideoRotation DenoiseRotation;
        public bool DenoiseFullRange, DenoiseBt709, DenoiseReady;
        public GpuD3D11CameraDenoiseResult DenoiseAttempt;
        /// <summary>
        /// 0 means the last AI attempt read decoded planes rather than a denoise output.
        /// </summary>
        public long LastAiDenoiseOutputVersion;
        public DeviceState(long deviceGeneration)
        {
            _deviceGeneration = deviceGeneration;
            DecoderViews = new CameraTextureViewCache<CameraTextureViews>(MaxDecoderViews);
        }
        public void Dispose()
        {
            // Processors release this generation before the textures they may hold are disposed.
            GpuAiProcessor?.ReleaseDevice(_deviceGeneration);
            GpuAiProcessor = null;
            DisposeDenoiseResources();
            ActiveGpuAiMaskIndex = -1;
            GpuAiMaskSrv1?.Dispose(); GpuAiMaskSrv1 = null;
            GpuAiMaskTex1?.Dispose(); GpuAiMaskTex1 = null;
            GpuAiMaskSrv0?.Dispose(); GpuAiMaskSrv0 = null;
            GpuAiMaskTex0?.Dispose(); GpuAiMaskTex0 = null;
            GpuAiInputRt?.Dispose(); GpuAiInputRt = null;
            AiMaskSrv?.Dispose(); AiMaskSrv = null;
            AiMaskTex?.Dispose(); AiMaskTex = null;
            DisposeDecoderViews();
            DisposeNormalizer();
            ReleaseCpuNv12Planes();
        }

        public void ReleaseCpuNv12Planes()
        {
            // Returns when there are no CPU plane textures, so views borrowed from a normalizer or
            // decoder stay in place.
            if (YTex is null && UvTex is null) return;
            UvSrv?.Dispose(); UvSrv = null;
            UvTex?.Dispose(); UvTex = null;
            YSrv?.Dispose(); YSrv = null;
            YTex?.Dispose(); YTex = null;
            TexW = 0; TexH = 0;
        }

        public void DisposeNormalizer()
        {
            if (Normalizer is null) return;
            // Borrowed normalizer views are cleared before the normalizer disposes them, so YSrv
            // and UvSrv do not point at released views.
            if (ReferenceEquals(YSrv, Normalizer.YSrv) || ReferenceEquals(UvSrv, Normalizer.UvSrv))
            { YSrv = null; UvSrv = null; TexW = 0; TexH = 0; }
            Normalizer.Dispose();
            Normalizer = null;
            NormalizedD3D11FrameVersion = 0;
        }

        public void DisposeDecoderViews()
        {
            // Clears cached views and telemetry. Active views are dropped along with the Y/UV
            // fields that referenced them.
            DecoderViews.Clear();
            DropActiveDecoderViews();
            DecoderTelemetry = null;
        }
        public void SetDecoderProducer(in CameraD3D11FrameReadAccess frame)
        {
            // Does nothing unless the cache reports a new producer for this owner generation,
            // decoder generation and epoch.
            if (!DecoderViews.SetProducer(frame.Identity.OwnerGeneration, frame.DecoderGeneration, frame.DeviceEpoch))
                return;
            DisposeDenoiseResources();
            DropActiveDecoderViews();
            NormalizedD3D11FrameVersion = 0;
        }
        public void SweepDecoderViews(long frameStamp, long staleAfterStamps)
            => DecoderViews.SweepStale(frameStamp, staleAfterStamps, ActiveDecoderViews);
        private void DropActiveDecoderViews()
        {
            // Clears YSrv and UvSrv only when decoder views were active, leaving CPU or normalizer
            // views alone.
            if (ActiveDecoderViews is null) return;
            ActiveDecoderViews = null;
            YSrv = null;
            UvSrv = null;
            TexW = 0;
            TexH = 0;
        }

        public void DisposeDenoiseResources()
        {
            // When a denoise output exists, the AI processor may have received its pointer as
            // input, so that processor releases its device too. The AI cache keys are reset so the
            // next mask call reprocesses.
            if (DenoiseOutputRt is not null) GpuAiProcessor?.ReleaseDevice(_deviceGeneration);
            DenoiseProcessor?.ReleaseDevice(_deviceGeneration);
            DenoiseProcessor = null; DenoiseOutputRt?.Dispose(); DenoiseOutputRt = null;
            DenoiseInputRt?.Dispose(); DenoiseInputRt = null; DenoiseReady = false;
            DenoiseW = DenoiseH = 0;
            DenoiseDecodedSourceVersion = DenoiseSourceVersion = DenoiseConfigurationVersion = long.MinValue;
            DenoiseAttempt = default;
            LastGpuSourceFrameVersion = LastGpuConfigurationVersion = long.MinValue;
            LastAiDenoiseOutputVersion = 0;
            ActiveGpuAiMaskIndex = -1;
        }
    }
    /// <summary>
    /// Per-element LUT and mask textures with their views and sizes. Views are disposed before
    /// their textures.
    /// </summary>
    private sealed class ElementState : IDisposable
    {
        public ID3D11Texture2D? LutTex;
        public ID3D11ShaderResourceView? LutSrv;
        public int LutW, LutH;
        public ID3D11Texture2D? MaskTex;
        public ID3D11ShaderResourceView? MaskSrv;
        public int MaskW, MaskH;

        public void Dispose()
        {
            MaskSrv?.Dispose(); MaskSrv = null;
            MaskTex?.Dispose(); MaskTex = null;
            LutSrv?.Dispose(); LutSrv = null;
            LutTex?.Dispose(); LutTex = null;
        }
    }

    /// <summary>
    /// Owns all three resources and disposes them in reverse creation order. LastUsedStamp matters
    /// only for the pool's eviction and sweep.
    /// </summary>
    private sealed class RtEntry(ID3D11Texture2D rt, ID3D11RenderTargetView rtv, ID3D11ShaderResourceView srv) : IDisposable
    {
        public readonly ID3D11Texture2D Rt = rt;
        public readonly ID3D11RenderTargetView Rtv = rtv;
        public readonly ID3D11ShaderResourceView Srv = srv;
        public long LastUsedStamp;

        public void Dispose() { Srv.Dispose(); Rtv.Dispose(); Rt.Dispose(); }
    }
}
