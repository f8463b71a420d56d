/*
 * Turns the composited scene into NV12 video for outputs and caches UYVY camera frames on the GPU.
 * For a per-output transform, the scene is scaled into an RGB target and a compute shader splits
 * it into Y and UV planes, stamped with the frame generation so each generation is converted at
 * most once. CPU readback copies those planes, or the canonical NV12 planes, into staging textures
 * and maps them row by row into a lease buffer. Virtual-camera publication takes the shared
 * texture's keyed mutex with key 0, draws Y and UV into it and releases with key 1;
 * TryReturnSharedNv12ToCompositor reverses that handoff. GPU work runs inside
 * EnterImmediateContextScope, and bindings are cleared in finally blocks.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Numerics;
using FFmpeg.AutoGen;
using Vortice.Direct3D11;
using Vortice.D3DCompiler;
using Vortice.DXGI;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.FFmpeg;
using D3D11 = Vortice.Direct3D11;
using DXGI = Vortice.DXGI;

namespace CallaVia.Studio.Engine.Windows.Components;

public sealed partial class D3D11CompositorDevice : IDisposable
{
    /// <summary>
    /// Delegates HDR10 outputs, then converts the SDR scene only when the transform's last stamp
    /// differs from the current generation. With no SDR scene view it reports false even if an
    /// earlier generation was converted.
    /// </summary>
    private bool EnsureOutputTransformConverted(OutputTransformEntry transform)
    {
        if (transform.VideoTransform.Hdr10Output != null)
            return EnsureHdrOutputTransformConverted(transform);

        // The generation is read once up front so the stamp written at the end matches the scene
        // that was actually sampled, even if the counter advances meanwhile.
        var generation = _outputFrameGeneration;
        var source = GetOutputSdrSceneTarget()?.SrgbView;
        if (source == null)
            return false;
        if (transform.LastConvertedGeneration == generation)
            return true;
        // A generation of zero or below is treated as having nothing to convert. Any missing
        // shader, buffer or view also fails without touching GPU state.
        if (generation <= 0 ||
            _context == null ||
            _quadVS == null ||
            _sampler == null ||
            _sourceCB == null ||
            _outputScaleCB == null ||
            _rgbaToNv12CS == null ||
            transform.RgbSrgbRtv == null ||
            transform.RgbSrv == null ||
            transform.YUav == null ||
            transform.UvUav == null)
        {
            return false;
        }

        // An unrecognised kernel maps to a null shader, which fails the conversion instead of
        // drawing with a stale pixel shader.
        var scaleKernel = ResolveTransformScaleKernel(transform);
        var scaleShader = ResolveOutputScaleShader(scaleKernel);
        if (scaleShader == null)
            return false;
        // The returned size and origin are passed to UpdateSourceCB below as the region of the
        // scene sampled into the transform's target.
        var (sourceWidth, sourceHeight, sourceX, sourceY) = ComputeAspectFillSourceRect(
            _width,
            _height,
            transform.VideoTransform.Width,
            transform.VideoTransform.Height);

        using (EnterImmediateContextScope())
        {
            BindQuadDrawState();
            _context.OMSetRenderTargets(transform.RgbSrgbRtv, (D3D11.ID3D11DepthStencilView?)null);
            // The viewport is the transform's own size, not the scene's, so the scale shader
            // resamples the chosen scene region to the output resolution.
            _context.RSSetViewport(0, 0, transform.VideoTransform.Width, transform.VideoTransform.Height);
            _context.OMSetBlendState(null);
            // The destination quad covers the whole target (0,0,1,1) at opacity 1; the later
            // arguments carry the computed source size and origin.
            UpdateSourceCB(
                0, 0, 1, 1,
                1,
                sourceWidth,
                sourceHeight,
                0, 1,
                sourceX,
                sourceY);
            _context.PSSetShader(scaleShader);
            _context.PSSetConstantBuffer(2, _outputScaleCB);
            try
            {
                _context.PSSetShaderResource(0, source);
                _context.Draw(6, 0);
            }
            finally
            {
                // The render target must be unbound before the compute pass. D3D11 will not keep a
                // resource bound as an input while it is still bound as an output, so RgbSrv would
                // otherwise read nothing.
                _context.PSSetShaderResource(0, null);
                _context.OMSetRenderTargets((D3D11.ID3D11RenderTargetView?)null, (D3D11.ID3D11DepthStencilView?)null);
            }

            try
            {
                _context.CSSetShader(_rgbaToNv12CS);
                _context.CSSetShaderResource(0, transform.RgbSrv);
                _context.CSSetUnorderedAccessView(0, transform.YUav);
                _context.CSSetUnorderedAccessView(1, transform.UvUav);
                // Rounds up to whole 16×16 tiles so edge pixels are covered. For 1920×1080 this
                // dispatches 120×68 groups, since 68 tiles cover 1088 rows.
                var dispatchX = (transform.VideoTransform.Width + 15) / 16;
                var dispatchY = (transform.VideoTransform.Height + 15) / 16;
                _context.Dispatch((uint)dispatchX, (uint)dispatchY, 1);
            }
            finally
            {
                // The UAVs are cleared so the Y and UV textures can later be bound as shader
                // inputs or used as copy sources.
                _context.CSSetShaderResource(0, null);
                _context.CSSetUnorderedAccessView(0, (D3D11.ID3D11UnorderedAccessView?)null);
                _context.CSSetUnorderedAccessView(1, (D3D11.ID3D11UnorderedAccessView?)null);
            }
        }

        // The stamp is set only after both passes finish. If one throws, the generation stays
        // unconverted and is retried on the next call.
        transform.LastConvertedGeneration = generation;
        Interlocked.Increment(ref _outputTransformConversionCount);
        return true;
    }

    /// <summary>
    /// Holds the transform through TryEnterOutputTransform and ExitOutputTransform for the whole
    /// readback. The canonical path needs an NV12 conversion from the current generation; other
    /// transforms are converted on demand. Either way, an unready source yields NotReady, not an
    /// error.
    /// </summary>
    private Nv12ReadbackResult ReadBackOutputTransform(
        OutputTransformReadbackLease lease,
        Nv12FrameMetadata metadata)
    {
        if (_context == null)
            return Nv12ReadbackResult.DeviceUnavailable();
        var transform = TryEnterOutputTransform(lease.TransformId);
        if (transform == null)
            return Nv12ReadbackResult.DeviceUnavailable();
        try
        {
            var canonical = UsesCanonicalOutput(transform);
            if (canonical
                    ? !_hasCurrentNv12Conversion || _nv12ConversionGeneration != _outputFrameGeneration
                    : !EnsureOutputTransformConverted(transform))
            {
                return Nv12ReadbackResult.NotReady();
            }
            var sourceY = canonical ? _nv12OutY : transform.YTexture;
            var sourceUv = canonical ? _nv12OutUV : transform.UvTexture;
            if (sourceY == null || sourceUv == null)
                return Nv12ReadbackResult.NotReady();
            var copyStart = Stopwatch.GetTimestamp();
            try
            {
                // The GPU copies go into the lease's staging textures; the CPU only sees the data
                // once each staging texture is mapped below.
                _context.CopyResource(lease.StagingY, sourceY);
                _context.CopyResource(lease.StagingUv, sourceUv);
            }
            finally
            {
                MetricsExporter.GpuReadbackCopy.RecordSince(copyStart);
            }
            var width = lease.VideoTransform.Width;
            var height = lease.VideoTransform.Height;
            // The buffer holds Y as width×height bytes, then UV as height/2 rows of width bytes.
            // For 1280×720 that is 921600 bytes of Y, then 460800 bytes of UV starting at offset
            // 921600. Checked arithmetic throws on overflow.
            if (!TryCopyOutputReadbackPlane(lease.StagingY, lease.Buffer.AsSpan(0, checked(width * height)), width, height))
                return Nv12ReadbackResult.MapFailed();
            if (!TryCopyOutputReadbackPlane(
                    lease.StagingUv,
                    lease.Buffer.AsSpan(checked(width * height), checked(width * height / 2)),
                    width,
                    height / 2))
                return Nv12ReadbackResult.MapFailed();
            MetricsExporter.ReportNv12CpuReadbackMap(lease.Buffer.Length);
            return Nv12ReadbackResult.Ready(metadata, lease.Buffer);
        }
        finally
        {
            ExitOutputTransform(transform);
        }
    }

    /// <summary>
    /// Maps one staging texture for reading and copies rows bytes-per-row into a tightly packed
    /// span. Any map HRESULT that does not classify as Ready returns false before a mapping exists,
    /// so the unmap finally runs only after a successful map.
    /// </summary>
    private unsafe bool TryCopyOutputReadbackPlane(
        D3D11.ID3D11Texture2D? staging,
        Span<byte> destination,
        int rowBytes,
        int rows)
    {
        if (_context == null)
            return false;
        D3D11.MappedSubresource mapped;
        int mapHr;
        var mapStart = Stopwatch.GetTimestamp();
        try
        {
            mapHr = _context.Map(staging!, 0, D3D11.MapMode.Read, D3D11.MapFlags.None, out mapped).Code;
        }
        finally
        {
            MetricsExporter.GpuReadbackMap.RecordSince(mapStart);
        }
        if (ClassifyNv12ReadbackMapHResult(mapHr) != Nv12ReadbackStatus.Ready)
            return false;
        try
        {
            // A row pitch smaller than the requested row width would overrun the source, so the
            // plane is rejected; the mapping is still released by the finally.
            if (mapped.DataPointer == IntPtr.Zero || mapped.RowPitch < rowBytes)
                return false;
            var copyStart = Stopwatch.GetTimestamp();
            try
            {
                fixed (byte* dst = destination)
                {
                    var src = (byte*)mapped.DataPointer;
                    // Rows are copied one at a time because the driver pads each row. With
                    // RowPitch 1536 and rowBytes 1280, each row copies 1280 bytes and skips 256
                    // padding bytes.
                    for (var y = 0; y < rows; y++)
                        Buffer.MemoryCopy(src + y * mapped.RowPitch, dst + y * rowBytes, rowBytes, rowBytes);
                }
            }
            finally
            {
                MetricsExporter.GpuReadbackCpuCopy.RecordSince(copyStart);
            }
            return true;
        }
        finally
        {
            var unmapStart = Stopwatch.GetTimestamp();
            try
            {
                _context.Unmap(staging!, 0);
            }
            finally
            {
                MetricsExporter.GpuReadbackUnmap.RecordSince(unmapStart);
            }
        }
    }

    // ── UYVY Source Cache API ──

    /// <summary>
    /// Uploads a UYVY frame into a cached source texture and draws it into the scene.
    /// </summary>
    public unsafe void UploadAndCacheUyvySource(
        int sourceId,
        long frameVersion,
        nint uyvyPtr,
        int srcW,
        int srcH,
        int stride,
        VideoSurfaceDescriptor surfaceDescriptor,
        float dx,
        float dy,
        float dw,
        float dh,
        float opacity,
        float rotationDeg = 0,
        float rtAspect = 1.0f)
    {
        // UYVY packs two pixels into four bytes, so width must be even and stride at least
        // width×2; 1920 wide needs a stride of 3840 or more. Invalid input, or a descriptor with
        // no supported matrix, is dropped silently.
        if (_context == null || uyvyPtr == IntPtr.Zero || srcW <= 0 || srcH <= 0 || (srcW & 1) != 0 ||
            stride < checked(srcW * 2) ||
            !TryGetUyvyMatrix(surfaceDescriptor, out _))
            return;

        CachedUyvyTexture? uploaded = null;
        CachedUyvyTexture? replaced = null;

        // A new cache texture is built on a miss or a size change. Its width is srcW/2 because
        // each texel holds one UYVY pixel pair. SizeBytes counts two bytes per pixel, so 1920×1080
        // is 4147200.
        if (!_uyvySourceCache.TryGetValue(sourceId, out var cached) ||
            cached.Width != srcW || cached.Height != srcH)
        {
            // The previous entry is kept aside and disposed only after the new one has been filled
            // and committed.
            replaced = cached;
            uploaded = CreateCpuUploadCacheEntry(
                srcW / 2,
                srcH,
                (texture, view) => new CachedUyvyTexture(texture, view));
            if (uploaded == null)
                return;
            uploaded.Width = srcW;
            uploaded.Height = srcH;
            uploaded.SizeBytes = (long)srcW * srcH * 2;
            cached = uploaded;
        }

        try
        {
            try
            {
                // Copy UYVY data into the cached texture.
                var mapped = _context.Map(cached.Texture!, 0, D3D11.MapMode.WriteDiscard, 0);
                try
                {
                    CopyPlane((byte*)uyvyPtr, stride, srcH, (byte*)mapped.DataPointer, (int)mapped.RowPitch, 1);
                }
                finally
                {
                    _context.Unmap(cached.Texture!, 0);
                }
            }
            catch
            {
                // An upload into an existing entry that throws evicts that entry and takes its
                // bytes off the cache total. A freshly created entry is not in the cache yet, so
                // the outer finally disposes it instead.
                if (uploaded == null && _uyvySourceCache.Remove(sourceId, out var failed))
                {
                    _sourceCacheBytes -= failed.SizeBytes;
                    failed.Dispose();
                }
                throw;
            }

            cached.FrameVersion = frameVersion;
            cached.SurfaceDescriptor = surfaceDescriptor;
            cached.LastUsedFrame = _frameStamp;

            // Committing applies only the net byte change, new size minus replaced size. Clearing
            // uploaded stops the finally from disposing the texture now owned by the cache.
            if (uploaded != null)
            {
                _uyvySourceCache[sourceId] = cached;
                _sourceCacheBytes += cached.SizeBytes - (replaced?.SizeBytes ?? 0);
                uploaded = null;
            }

            // Any cached RGBA primary-layer texture for this source is dropped, because the UYVY
            // entry now holds the newer frame.
            if (_sourceTextureCache.Remove(
                    new SourceTextureKey(sourceId, SourceTextureLayer.Primary),
                    out var staleRgba))
            {
                _sourceCacheBytes -= staleRgba.SizeBytes;
            }

            replaced?.Dispose();
            staleRgba?.Dispose();
        }
        finally
        {
            uploaded?.Dispose();
        }

        // The draw runs outside the cache bookkeeping, and its result is not checked here.
        DrawCachedUyvySource(cached, dx, dy, dw, dh, opacity, rotationDeg, rtAspect);
    }

    /// <summary>
    /// Draws a cached UYVY texture as an overlay using the UYVY pixel shader.
    /// </summary>
    private bool DrawCachedUyvySource(
        CachedUyvyTexture cached,
        float dx, float dy, float dw, float dh,
        float opacity, float rotationDeg, float rtAspect)
    {
        // Returns false without drawing when the UYVY shader or constant buffer is missing, or
        // when the stored descriptor no longer maps to a matrix.
        if (_context == null || _uyvyToRgbaPS == null || _uyvyCB == null)
            return false;
        if (!TryGetUyvyMatrix(cached.SurfaceDescriptor, out var matrix))
            return false;

        UpdateUyvyCB(cached.Width, cached.Height, cached.SurfaceDescriptor, matrix);
        cached.LastUsedFrame = _frameStamp;
        MarkSceneChanged();

        // An HDR10 scene switches to the HDR variant of the UYVY shader.
        var pixelShader = SceneHdr10Output == null ? _uyvyToRgbaPS : _uyvyHdrPS;

        using (EnterImmediateContextScope())
        {
            BindSceneQuadDrawState();
            // Alpha blending lets the opacity passed to UpdateSourceCB fade the overlay over what
            // is already in the scene.
            _context.OMSetBlendState(_alphaBlend);

            UpdateSourceCB(dx, dy, dw, dh, opacity, 1, 1, rotationDeg, rtAspect);
            _context.PSSetShader(pixelShader!);
            _context.PSSetConstantBuffer(2, _uyvyCB);

            try
            {
                _context.PSSetShaderResource(0, cached.Srv);
                _context.Draw(6, 0);
            }
            finally
            {
                _context.PSSetShaderResource(0, null);
            }
        }
        return true;
    }

    /// <summary>
    /// Rewrites the whole UYVY constant buffer through WriteDiscard. Range is encoded as 1 for full
    /// and 0 for limited, and matrix holds the code chosen by TryGetUyvyMatrix.
    /// </summary>
    private unsafe void UpdateUyvyCB(
        int width,
        int height,
        VideoSurfaceDescriptor surfaceDescriptor,
        float matrix)
    {
        var mapped = _context!.Map(_uyvyCB!, 0, D3D11.MapMode.WriteDiscard, 0);
        Unsafe.Write(mapped.DataPointer.ToPointer(), new UyvyConstants
        {
            SourceWidth = width,
            SourceHeight = height,
            IsFullRange = surfaceDescriptor.Color.Range == VideoColorRange.Full ? 1f : 0f,
            Matrix = matrix
        });
        _context.Unmap(_uyvyCB!, 0);
    }

    /// <summary>
    /// Serves two roles: upload validation and the draw-time matrix lookup. Only specified, opaque
    /// UYVY8 surfaces with limited or full range qualify. BT.601 and SMPTE 170M map to 0, BT.709 to
    /// 1 and BT.2020 NCL to 2; any other matrix gives -1 and returns false.
    /// </summary>
    private static bool TryGetUyvyMatrix(
        VideoSurfaceDescriptor surfaceDescriptor,
        out float matrix)
    {
        matrix = 0;
        if (!surfaceDescriptor.IsSpecified ||
            surfaceDescriptor.PixelFormat != VideoPixelFormat.UYVY8 ||
            surfaceDescriptor.AlphaMode != VideoAlphaMode.Opaque ||
            surfaceDescriptor.Color.Range is not (VideoColorRange.Limited or VideoColorRange.Full))
        {
            return false;
        }

        matrix = surfaceDescriptor.Color.Matrix switch
        {
            VideoMatrixCoefficients.Bt601 or VideoMatrixCoefficients.Smpte170m => 0,
            VideoMatrixCoefficients.Bt709 => 1,
            VideoMatrixCoefficients.Bt2020Ncl => 2,
            _ => -1
        };
        return matrix >= 0;
    }

    /// <summary>
    /// Nearest reuses the plain BGRA copy shader. An unknown kernel returns null, which callers
    /// treat as failure.
    /// </summary>
    private D3D11.ID3D11PixelShader? ResolveOutputScaleShader(OutputScaleKernel scaleKernel) =>
        scaleKernel switch
        {
            OutputScaleKernel.Bilinear => _outputScaleBilinearPS,
            OutputScaleKernel.BilinearLowResolution => _outputScaleBilinearLowResolutionPS,
            OutputScaleKernel.Bicubic => _outputScaleBicubicPS,
            OutputScaleKernel.Lanczos => _outputScaleLanczosPS,
            OutputScaleKernel.Area => _outputScaleAreaPS,
            OutputScaleKernel.Nearest => _bgraCopyPS,
            _ => null
        };

    /// <summary>
    /// Publishes NV12 into a shared texture for a virtual-camera reader. Each failure goes through
    /// ObserveVcamPublicationFailure with an operation label, and whether cropping was requested
    /// travels as cropSource. With no transform, the canonical NV12 views are used.
    /// </summary>
    private GpuFrameSubmissionResult CopyNv12ToSharedTextureInUse(
        SharedNv12Output output,
        int outputId,
        OutputTransformEntry? transform,
        int cropSrcX,
        int cropSrcY,
        bool flip,
        Action? beforePublish,
        int cropSrcWidth,
        int cropSrcHeight)
    {
        if (_device == null || _context == null)
        {
            return ObserveVcamPublicationFailure(
                output,
                outputId,
                beforePublish,
                "DeviceAdmission",
                GpuFrameSubmissionResult.DeviceUnavailable(),
                cropSource: cropSrcX >= 0);
        }
        var yInputView = transform?.YSrv ?? _nv12OutYSrv;
        var uvInputView = transform?.UvSrv ?? _nv12OutUVSrv;
        if (!output.IsActive ||
            output.Mutex == null ||
            output.YRtv == null ||
            output.UVRtv == null ||
            yInputView == null ||
            uvInputView == null ||
            _quadVS == null ||
            _bgraCopyPS == null ||
            _sampler == null)
        {
            return ObserveVcamPublicationFailure(
                output,
                outputId,
                beforePublish,
                "SurfaceViewsAdmission",
                GpuFrameSubmissionResult.SurfaceUnavailable(),
                cropSource: cropSrcX >= 0);
        }
        // Key 0 is the compositor's turn to write. A timeout reports backpressure; other errors
        // report device or surface unavailability.
        var mutexResult = AcquireKeyedMutex(output.Mutex, key: 0);
        if (mutexResult != 0)
        {
            // When the mutex's native pointer is zero, no HRESULT is reported and the operation is
            // labelled KeyedMutexOwnerUnavailable.
            int? mutexOwnerHr = output.Mutex?.NativePointer != IntPtr.Zero
                ? mutexResult
                : null;
            var operation = mutexOwnerHr.HasValue
                ? "AcquireKeyedMutex"
                : "KeyedMutexOwnerUnavailable";
            return mutexResult == WaitTimeoutResult
                ? ObserveVcamPublicationFailure(
                    output,
                    outputId,
                    beforePublish,
                    operation,
                    GpuFrameSubmissionResult.Backpressure(),
                    mutexOwnerHr,
                    cropSource: cropSrcX >= 0)
                : ObserveVcamPublicationFailure(
                    output,
                    outputId,
                    beforePublish,
                    operation,
                    IsDeviceUnavailable()
                        ? GpuFrameSubmissionResult.DeviceUnavailable()
                        : GpuFrameSubmissionResult.SurfaceUnavailable(),
                    mutexOwnerHr,
                    cropSource: cropSrcX >= 0);
        }

        var published = false;
        Exception? failure = null;
        try
        {
            if (transform != null)
            {
                try
                {
                    if (!EnsureOutputTransformConverted(transform))
                    {
                        return ObserveVcamPublicationFailure(
                            output,
                            outputId,
                            beforePublish,
                            "OutputTransformConversion",
                            GpuFrameSubmissionResult.SurfaceUnavailable(),
                            cropSource: cropSrcX >= 0);
                    }
                }
                catch (Exception ex)
                {
                    // Logs the first conversion failure and then every 300th, so repeated failures
                    // do not flood the log.
                    var count = ++transform.ConversionFailureCount;
                    if (count == 1 || count % 300 == 0)
                    {
                        DiagnosticsLogger.Error(
                            nameof(D3D11CompositorDevice),
                            $"Output transform {transform.Id} conversion failed " +
                            $"#{count}: {ex}");
                    }
                    var deviceReason = IsDeviceUnavailable();
                    return ObserveVcamPublicationFailure(
                        output,
                        outputId,
                        beforePublish,
                        "OutputTransformConversion",
                        deviceReason
                            ? GpuFrameSubmissionResult.DeviceUnavailable()
                            : GpuFrameSubmissionResult.SurfaceUnavailable(),
                        failure: ex,
                        cropSource: cropSrcX >= 0);
                }
            }

            // UV planes are half the Y size; inputs may have odd width/height. The
            // fill transform maps the shared SDR scene SRV before this Y/UV copy.
            var isCropMode = cropSrcX >= 0;
            // In crop mode the scene is drawn larger, and offset, so the crop fills the output.
            // For a 1920-wide scene, 1280×720 output and a 960×540 crop at (200,100): scale is
            // 1.333, viewport origin is about (-266.7,-133.3) and size 2560×1440. With flip, the
            // crop's X becomes 1920-200-960=760.
            var sourceWidth = cropSrcWidth > 0 ? cropSrcWidth : output.Width;
            var sourceHeight = cropSrcHeight > 0 ? cropSrcHeight : output.Height;
            var cropScaleX = isCropMode ? (float)output.Width / sourceWidth : 1f;
            var cropScaleY = isCropMode ? (float)output.Height / sourceHeight : 1f;
            var effectiveCropSrcX = isCropMode && flip ? _width - cropSrcX - sourceWidth : cropSrcX;

            using (EnterImmediateContextScope())
            {
                BindQuadDrawState();
                _context.OMSetBlendState(null);
                _context.PSSetShader(_bgraCopyPS);
                // With flip, the first and third arguments become 1 and -1 instead of 0 and 1,
                // mirroring the quad horizontally.
                UpdateSourceCB(flip ? 1 : 0, 0, flip ? -1 : 1, 1, 1, 1, 1);

                var yTarget = output.YRtv!;
                var uvTarget = output.UVRtv!;
                try
                {
                    // Render Y
                    _context.OMSetRenderTargets(yTarget);
                    if (isCropMode)
                        _context.RSSetViewport(
                            -effectiveCropSrcX * cropScaleX,
                            -cropSrcY * cropScaleY,
                            _width * cropScaleX,
                            _height * cropScaleY);
                    else
                        _context.RSSetViewport(0, 0, output.Width, output.Height);
                    _context.PSSetShaderResource(0, yInputView);
                    _context.Draw(6, 0);

                    // Render UV
                    _context.OMSetRenderTargets(uvTarget);
                    // The UV plane has half the Y plane's resolution, so every crop viewport value
                    // is halved.
                    if (isCropMode)
                        _context.RSSetViewport(
                            -effectiveCropSrcX * cropScaleX / 2,
                            -cropSrcY * cropScaleY / 2,
                            _width * cropScaleX / 2,
                            _height * cropScaleY / 2);
                    else
                        _context.RSSetViewport(0, 0, output.Width / 2, output.Height / 2);
                    _context.PSSetShaderResource(0, uvInputView);
                    _context.Draw(6, 0);
                }
                finally
                {
                    _context.OMSetRenderTargets((D3D11.ID3D11RenderTargetView?)null, (D3D11.ID3D11DepthStencilView?)null);
                    _context.PSSetShaderResource(0, null);
                }
            }

            if (beforePublish != null)
            {
                // The callback runs while the mutex is still held, so whatever it publishes is in
                // place before the reader can acquire the surface.
                _gpuSubmissionPending = true;
                beforePublish();
            }
            // Releasing with key 1 hands the surface to a reader that acquires key 1.
            output.Mutex.ReleaseSync(1);
            _gpuSubmissionPending = true;
            published = true;
            output.CopyCount++;

            return GpuFrameSubmissionResult.Accepted();
        }
        catch (Exception ex)
        {
            failure = ex;
            // When a callback was supplied, the failure is recorded and rethrown to the caller;
            // otherwise it is turned into a device or surface result.
            if (beforePublish != null)
            {
                RecordVcamPublicationFailure(
                    output,
                    outputId,
                    "CopyOrMetadataPublication",
                    cropSource: cropSrcX >= 0,
                    failure: ex);
                throw;
            }
            return IsDeviceUnavailable()
                ? GpuFrameSubmissionResult.DeviceUnavailable()
                : GpuFrameSubmissionResult.SurfaceUnavailable();
        }
        finally
        {
            // Every path that does not publish, including the early returns while the mutex is
            // held, goes through ReleaseUnpublishedSharedOutput.
            if (!published)
                ReleaseUnpublishedSharedOutput(output, failure, beforePublish != null);
        }
    }

    /// <summary>
    /// Treats a missing device or context, a failed removed reason, or an exception while reading
    /// that reason as unavailable.
    /// </summary>
    private bool IsDeviceUnavailable()
    {
        var device = _device;
        if (device == null || _context == null)
            return true;
        try
        {
            var reason = device.DeviceRemovedReason;
            if (reason.Failure)
                return true;
        }
        catch
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The ownership epoch counts as invalid when the device is gone or the output id is missing or
    /// inactive. The check is made under the shared-outputs lock.
    /// </summary>
    internal bool IsSharedNv12OwnershipEpochInvalid(int id)
    {
        if (IsDeviceUnavailable())
            return true;
        using var _ = _sharedOutputsLock.EnterScope();
        return !_sharedOutputs.TryGetValue(id, out var output) || !output.IsActive;
    }

    /// <summary>
    /// Takes the reader's key 1 and releases with key 0, handing the surface back for the next
    /// write. A missing or inactive output returns true because there is nothing to hand back.
    /// Failing to acquire or release returns false.
    /// </summary>
    public bool TryReturnSharedNv12ToCompositor(int id)
    {
        var output = TryEnterSharedOutputUse(id);
        if (output == null)
            return true;
        try
        {
            if (!output.IsActive || output.Mutex == null)
                return true;
            if (!TryAcquireKeyedMutex(output.Mutex, key: 1))
                return false;
            try
            {
                output.Mutex.ReleaseSync(0);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(
                    nameof(D3D11CompositorDevice),
                    $"Shared NV12 ReleaseSync(0) failed for output {id}: {ex.Message}");
                return false;
            }
        }
        finally
        {
            ExitSharedOutputUse(output);
        }
    }

    /// <summary>
    /// Reads the registry under the shared-outputs lock, so the answer reflects a single consistent
    /// state.
    /// </summary>
    public bool HasSharedNv12Texture(int id)
    {
        using var _ = _sharedOutputsLock.EnterScope();
        return _sharedOutputs.TryGetValue(id, out var output) && output.IsActive;
    }
}
