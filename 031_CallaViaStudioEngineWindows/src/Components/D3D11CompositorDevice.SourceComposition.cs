/*
 * Sets up a D3D11 compositor for an even-sized NV12 canvas and draws video and overlay sources
 * into its scene, then copies that scene to preview and projection targets. TryInitializeCore must
 * succeed first: it creates the device, requires a multithread-protected immediate context,
 * allocates the canvas, compiles shaders and builds pipeline states. CPU NV12 frames are uploaded
 * into per-source cached dynamic textures, which are reused while the frame version and stride
 * stay the same. Each draw holds an immediate-context scope, binds the shared quad state, writes
 * the source constant buffer, sets a pixel shader and issues a six-vertex draw. Draws that bind
 * textures clear those slots again in a finally block. Preview blits also update atomic counters
 * that GetPreviewGpuTransferSnapshot reads back.
 */
using System;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.MediaPlayer.Interfaces;
using System.Buffers;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading;
using Vortice.D3DCompiler;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// D3D11 compositor-device surface used by the resolved Windows auto execution strategy.
/// Hardware NV12 sources are rendered directly without CPU readback. Software frames render on CPU and are uploaded per draw.
/// </summary>
public sealed partial class D3D11CompositorDevice : IDisposable
{
    /// <param name="unpublishedRecoveryCandidate">
    /// When true, the export compositor uses the recovery candidate's pre-publish
    /// device directly. When false (preview), Windows uses the ExternalAdapterLuid
    /// shared device. Must be explicit — defaulting to the candidate path would
    /// leave preview initialization on dead-recovery-device state.
    /// </param>
    private bool TryInitializeCore(int width, int height, bool unpublishedRecoveryCandidate)
    {
        // A candidate-bound compositor may only initialize on the unpublished recovery path, so
        // asking it for a published device throws instead of returning false.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (RecoveryCandidate is not null && !unpublishedRecoveryCandidate)
            throw new InvalidOperationException("A candidate-bound compositor cannot initialize a published device.");

        // NV12 chroma is half resolution on both axes, so odd sizes cannot map onto whole chroma
        // texels. For example, 1921x1080 is logged and rejected with false rather than an
        // exception.
        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0)
        {
            DiagnosticsLogger.Error("D3D11CompositorDevice", $"NV12 compositor requires positive even dimensions; rejected {width}x{height}.");
            return false;
        }
        // The canvas record gets the requested size here, before a device exists. Its GPU
        // resources are created by Initialize further down.
        _canvas = new CanvasGeneration(width, height, 0);
        try
        {
            Stopwatch sw = Stopwatch.StartNew();

            if (!CreateDevice(unpublishedRecoveryCandidate))
                return false;

            // Later draw paths build their context scope from this interface, so it must be
            // queried before any draw. An unprotected context throws, and the catch below cleans
            // up and returns false.
            _contextMultithread = _context!.QueryInterface<ID3D11Multithread>();
            if (!_contextMultithread.GetMultithreadProtected())
                throw new InvalidOperationException("The compositor requires a multithread-protected immediate context.");
            // The canvas gets HDR resources only when an HDR10 scene output is present.
            _canvas.Initialize(_device!, SceneHdr10Output is not null, retained: true, transitions: true);

            // Shaders are compiled before pipeline states are built, and both must exist before
            // any draw method can find its shaders and states.
            CompileShaders();
            CreatePipelineStates();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception thrown during setup is logged, and Cleanup releases partial state so
            // that the caller just sees false.
            DiagnosticsLogger.Error("D3D11CompositorDevice", ex);
            Cleanup();
            return false;
        }
    }

    #region NV12 source
    #endregion

    #region Source composition
    // Uploads one NV12 frame (cached per source and frame version) and composites it through the NV12 pixel shader
    // at (dx,dy,dw,dh) in canvas pixels, with rotation and compositor opacity.
    // No-op when NV12 device state isn't established.
    public void DrawNv12SourceCached(int sourceId, long frameVersion, nint nv12Ptr, int srcW, int srcH, int srcStride,
        float dx, float dy, float dw, float dh, float opacity, float rotationDeg = 0f, float rtAspect = 1f)
    {
        // A null result means the device is not ready, the input is invalid or the upload failed,
        // and in each case nothing is drawn.
        CachedNv12Textures? cached = PrepareNv12Source(sourceId, frameVersion, nv12Ptr, srcW, srcH, srcStride);
        if (cached is not null)
            DrawNv12SourceInternal(cached, dx, dy, dw, dh, opacity, rotationDeg, rtAspect);
    }

    private CachedNv12Textures? PrepareNv12Source(
        int sourceId,
        long frameVersion,
        nint nv12Ptr,
        int srcW,
        int srcH,
        int srcStride)
    {
        // These cases return null quietly. A stride narrower than the width is treated as a caller
        // error and throws instead.
        if (_context is null || _nv12ToRgbaPS is null || nv12Ptr == 0 || srcW <= 0 || srcH <= 0)
            return null;
        ArgumentOutOfRangeException.ThrowIfLessThan(srcStride, srcW);
        // Computes the total buffer size, the luma bytes stride*h plus the chroma bytes
        // stride*(h/2), purely to throw OverflowException on int overflow. For example, stride
        // 1920 at height 1080 gives 2,073,600 + 1,036,800 = 3,110,400 bytes.
        checked
        {
            _ = srcStride * srcH + srcStride * (srcH / 2);
        }

        // There is one entry per sourceId. A change of dimensions replaces the entry instead of
        // resizing it in place.
        CachedNv12Textures cached = EnsureNv12CacheEntry(sourceId, srcW, srcH);
        // A re-upload happens only when the entry has no frame yet, or when the version or stride
        // differs. The same version and stride reuse the GPU textures without copying.
        if (!cached.HasFrame || cached.FrameVersion != frameVersion || cached.SourceStride != srcStride)
        {
            // HasFrame is cleared before uploading, so a failed upload leaves the entry marked
            // empty instead of advertising an old version as current.
            cached.HasFrame = false;
            if (!EnsureAndUploadNv12(nv12Ptr, srcW, srcH, srcStride,
                    ref cached.YTex, ref cached.UVTex, ref cached.YSrv, ref cached.UVSrv, ref cached.Width, ref cached.Height))
                return null;

            cached.FrameVersion = frameVersion;
            cached.SourceStride = srcStride;
            cached.HasFrame = true;
        }

        // Cache hits are also touched, so the byte total and the last-used frame stay current for
        // every draw.
        TouchNv12CacheEntry(cached);
        return cached;
    }

    private CachedNv12Textures EnsureNv12CacheEntry(int sourceId, int srcW, int srcH)
    {
        // The entry is replaced when it is missing, when its size differs or when it holds a
        // format other than plain NV12.
        if (!_nv12SourceCache.TryGetValue(sourceId, out var cached) ||
            cached.Width != srcW || cached.Height != srcH ||
            cached.PixelFormat != VideoPixelFormat.Nv12)
        {
            if (cached is not null)
            {
                // The old entry's bytes are subtracted before it is disposed, so the running total
                // covers only live entries.
                _sourceCacheBytes -= cached.SizeBytes;
                cached.Dispose();
            }

            cached = new CachedNv12Textures();
            _nv12SourceCache[sourceId] = cached;
        }

        return cached;
    }

    private void TouchNv12CacheEntry(CachedNv12Textures cached)
    {
        // Estimates the size as w*h*3/2 bytes, doubled for ten-bit. In long arithmetic, 1920x1080
        // gives 3,110,400 bytes, or 6,220,800 bytes for ten-bit.
        long size = (long)cached.Width * cached.Height * 3 / 2 *
            (cached.PixelFormat == VideoPixelFormat.Nv12TenBit ? 2 : 1);
        // Only the delta is added, so the first touch adds the full size and later touches of an
        // unchanged entry add zero.
        _sourceCacheBytes += size - cached.SizeBytes;
        cached.SizeBytes = size;
        cached.LastUsedFrame = _frameStamp;
    }

    private void DrawNv12SourceInternal(
        CachedNv12Textures cached,
        float dx, float dy, float dw, float dh,
        float opacity,
        float rotationDeg,
        float rtAspect)
    {
        // In an HDR scene, NV12 is first converted into an RGBA intermediate and then blitted
        // through the SDR-shader path of BlitCameraFilteredSrv. A null intermediate draws nothing.
        if (SceneHdr10Output is not null)
        {
            ID3D11ShaderResourceView? linear = RenderNv12ToRgbaIntermediate(
                cached.YSrv!.NativePointer,
                cached.UVSrv!.NativePointer,
                _nv12ToRgbaPS,
                cached.Width,
                cached.Height);
            if (linear is not null)
                BlitCameraFilteredSrv(linear, dx, dy, dw, dh, opacity, rotationDeg, rtAspect);
            return;
        }
        using D3D11ImmediateContextScope context = EnterImmediateContextScope();
        // Binds the render target and viewport as well as the shared quad state.
        BindSceneQuadDrawState();
        // The texture scale is 1 because the cached textures are sized exactly to the source.
        UpdateSourceCB(dx, dy, dw, dh, opacity, 1f, 1f, rotationDeg, rtAspect, 0f, 0f);
        // NV12 frames use straight alpha blending, while the BGRA blits below use premultiplied
        // blending.
        _context!.OMSetBlendState(_alphaBlend);
        _context.PSSetShader(_nv12ToRgbaPS);
        try
        {
            // The Y plane goes to slot 0 and the UV plane to slot 1, the two inputs the NV12
            // shader samples.
            _context.PSSetShaderResource(0, cached.YSrv);
            _context.PSSetShaderResource(1, cached.UVSrv);
            _context.Draw(6, 0);
        }
        finally
        {
            // Both slots are cleared even when the draw throws, so the next pass starts with empty
            // texture slots.
            _context.PSSetShaderResource(0, null);
            _context.PSSetShaderResource(1, null);
        }
    }

    // (Re)creates the NV12 dynamic textures if dimensions changed, then uploads the CPU NV12 buffer into them.
    // ref params because the caller owns the textures and SRVs (they live with the source registration), so reallocation must propagate out.
    internal bool EnsureAndUploadNv12(nint nv12Ptr, int srcW, int srcH, int srcStride,
        ref ID3D11Texture2D? yTex, ref ID3D11Texture2D? uvTex,
        ref ID3D11ShaderResourceView? ySrv, ref ID3D11ShaderResourceView? uvSrv,
        ref int texW, ref int texH)
    {
        // These cases return false without throwing. A stride below the width throws, and so does
        // an oversized buffer, through the checked block below.
        if (_context is null || nv12Ptr == 0 || srcW <= 0 || srcH <= 0)
            return false;
        ArgumentOutOfRangeException.ThrowIfLessThan(srcStride, srcW);
        checked
        {
            _ = srcStride * srcH + srcStride * (srcH / 2);
        }

        // Textures are reallocated only for a missing texture or changed dimensions. A stride
        // change alone reuses them, because stride affects only the upload.
        if (yTex is null || texW != srcW || texH != srcH)
        {
            // Views are released before their textures. Every ref is then nulled and the size
            // zeroed, so a failure part way leaves the caller with no stale handles and forces
            // reallocation on the next call.
            ySrv?.Dispose();
            uvSrv?.Dispose();
            yTex?.Dispose();
            uvTex?.Dispose();
            ySrv = null;
            uvSrv = null;
            yTex = null;
            uvTex = null;
            texW = texH = 0;

            // Interop source textures are CPU-uploaded NV12 resources.  They may
            // later be read directly as D3D shader resources, but they are not a
            // D3D-owned AVFrame pool and must not claim decoder/video-processor binds.
            yTex = _device!.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)srcW, Height = (uint)srcH,
                MipLevels = 1, ArraySize = 1,
                Format = Format.R8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write
            });
            if (yTex is null) return false;
            ySrv = _device.CreateShaderResourceView(yTex);

            // The UV plane is half width and half height, with two channels for the interleaved
            // chroma pairs. For example, a 1920x1080 source gets a 960x540 texture.
            uvTex = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)(srcW / 2), Height = (uint)(srcH / 2),
                MipLevels = 1, ArraySize = 1,
                Format = Format.R8G8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write
            });
            if (uvTex is null) return false;
            uvSrv = _device.CreateShaderResourceView(uvTex);

            // The size is recorded only after both views exist. If any step fails, texW stays 0
            // and the next call reallocates.
            if (ySrv is null || uvSrv is null) return false;
            texW = srcW;
            texH = srcH;
        }

        // The Y rows start at the buffer base: srcH rows, each srcStride bytes apart.
        UploadCpuBiPlanarPlane(yTex, nv12Ptr, srcStride, srcW, srcH);
        // The UV plane starts srcStride*srcH bytes in and has srcH/2 rows. srcW is passed as the
        // row width because a half-width row of two-byte pairs spans srcW bytes.
        UploadCpuBiPlanarPlane(uvTex, nv12Ptr + checked(srcStride * srcH), srcStride, srcW, srcH / 2);
        // Counts completed CPU uploads atomically.
        Interlocked.Increment(ref _nv12CpuUploadCount);
        return true;
    }

    /// <summary>
    /// Blits an already-filtered shader resource view into the compositor's scene at (x,y,w,h) in canvas pixels.
    /// </summary>
    public void BlitCameraFilteredSrv(ID3D11ShaderResourceView srv,
        float dx, float dy, float dw, float dh,
        float opacity,
        float rotationDeg = 0f,
        float rtAspect = 1f,
        bool linearHdr = false)
    {
        // Missing inputs return quietly, but a missing scene draw target throws.
        if (_context is null || srv is null || _rtv is null) return;
        var dstRtv = SceneDrawTarget
            ?? throw new InvalidOperationException("The scene draw target is unavailable.");
        // Linear HDR input is accepted only in an HDR scene, after validation. It uses the plain
        // copy shader, while every other input uses the scene's BGRA shader.
        if (linearHdr && SceneHdr10Output is null)
            throw new InvalidOperationException("Linear HDR filter output requires an HDR scene.");
        if (linearHdr) ValidateLinearHdrInput(srv);
        var shader = linearHdr ? _bgraCopyPS : SceneBgraShader;
        MarkSceneChanged();
        using var context = EnterImmediateContextScope();

        BindQuadDrawState();

        _context.OMSetRenderTargets(dstRtv, null);
        SetSceneDrawViewport();
        // Filtered sources are blended as premultiplied alpha.
        _context.OMSetBlendState(_premulAlphaBlend);

        UpdateSourceCB(dx, dy, dw, dh, opacity, 1f, 1f, rotationDeg, rtAspect, 0f, 0f);

        _context.PSSetShader(shader);
        try
        {
            _context.PSSetShaderResource(0, srv);
            _context.Draw(6, 0);
        }
        finally
        {
            _context.PSSetShaderResource(0, null);
        }
    }

    /// <summary>
    /// Callers hold the returned scope in a using declaration around their context calls. It throws
    /// if initialization never set the multithread interface.
    /// </summary>
    internal D3D11ImmediateContextScope EnterImmediateContextScope()
        => new(_contextMultithread ?? throw new InvalidOperationException("The immediate context epoch is unavailable."));

    /// <summary>
    /// Resets the pipeline to a known quad state: no input layout, no geometry or tessellation
    /// shaders and no predication, so state left by other passes cannot leak in. Constant buffer
    /// slots 0, 1 and 3 are bound, and slot 2 is left for the media tone-map buffer. Render target,
    /// viewport, blend state and pixel shader are left to each caller.
    /// </summary>
    internal void BindQuadDrawState()
    {
        _context!.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.IASetInputLayout(null);
        _context.VSSetShader(_quadVS);
        _context.GSSetShader(null);
        _context.HSSetShader(null);
        _context.DSSetShader(null);
        _context.SetPredication(null, false);
        _context.RSSetState(_rasterizer);
        _context.OMSetDepthStencilState(_quadDepthStencil);
        _context.VSSetConstantBuffer(0, _sourceCB);
        _context.PSSetConstantBuffer(0, _sourceCB);
        _context.PSSetConstantBuffer(1, _filterCB);
        _context.PSSetConstantBuffer(3, _hdrSceneCB);
        _context.PSSetSampler(0, _sampler);
    }

    /// <summary>
    /// Adds the scene render target and viewport to the quad state, and throws when no scene draw
    /// target exists.
    /// </summary>
    internal void BindSceneQuadDrawState()
    {
        BindQuadDrawState();
        _context!.OMSetRenderTargets(SceneDrawTarget
            ?? throw new InvalidOperationException("The scene draw target is unavailable."), null);
        SetSceneDrawViewport();
    }

    /// <summary>
    /// Unlike BlitCameraFilteredSrv, this passes the caller's texture scale through, performs no
    /// HDR checks and does not mark the scene changed.
    /// </summary>
    private void DrawBgraSceneSrv(
        ID3D11ShaderResourceView srv,
        float dx, float dy, float dw, float dh,
        float opacity, float texScaleX, float texScaleY,
        float rotationDeg, float rtAspect)
    {
        using var context = EnterImmediateContextScope();
        BindSceneQuadDrawState();

        _context!.OMSetBlendState(_premulAlphaBlend);
        UpdateSourceCB(dx, dy, dw, dh, opacity, texScaleX, texScaleY, rotationDeg, rtAspect, 0f, 0f);

        _context.PSSetShader(SceneBgraShader);
        try
        {
            _context.PSSetShaderResource(0, srv);
            _context.Draw(6, 0);
        }
        finally
        {
            _context.PSSetShaderResource(0, null);
        }
    }

    /// <summary>
    /// Returns false when there is no context or draw target. Otherwise it rebinds the scene target
    /// and viewport and marks the scene changed.
    /// </summary>
    internal bool RestoreSceneDrawTarget()
    {
        if (_context is null || SceneDrawTarget is not { } draw) return false;
        _context.OMSetRenderTargets(draw, null);
        SetSceneDrawViewport();
        MarkSceneChanged();
        return true;
    }

    internal void BlitSceneToPreview(
        ID3D11Texture2D source,
        ID3D11RenderTargetView destination,
        int destinationWidth,
        int destinationHeight)
    {
        // The blit runs before any counter changes, so a validation failure leaves the statistics
        // untouched.
        BlitSdrSceneToTargetCore(source, destination, destinationWidth, destinationHeight);
        Volatile.Write(ref _lastPreviewSourceWidth, _width);
        Volatile.Write(ref _lastPreviewSourceHeight, _height);
        Volatile.Write(ref _lastPreviewDestinationWidth, destinationWidth);
        Volatile.Write(ref _lastPreviewDestinationHeight, destinationHeight);
        // Adds 4 bytes per destination pixel. For example, 1280x720 adds 3,686,400 bytes. The
        // checked cast throws on overflow.
        Interlocked.Add(ref _previewDestinationBytes, checked((long)destinationWidth * destinationHeight * 4L));
        // A preview counts as full canvas only when the destination size matches the canvas size
        // exactly.
        if (destinationWidth == _width && destinationHeight == _height)
            Interlocked.Increment(ref _previewFullCanvasFrameCount);
        Interlocked.Increment(ref _previewFrameCount);
    }

    internal bool TryCopyProjectionToOperatorPreview(D3D11CompositorDevice source)
    {
        // Requires an SDR scene on both compositors, the same native device and a source render
        // target. Otherwise it returns false and nothing is drawn.
        if (SceneHdr10Output is not null ||
            source.SceneHdr10Output is not null ||
            _device?.NativePointer != source._device?.NativePointer ||
            source.RenderTarget is not { } sourceTexture) return false;
        // The destination frame is begun first, and the source then draws its scene into this
        // compositor's draw target at this canvas size.
        BeginFrame();
        source.BlitSceneToPreview(sourceTexture, SceneDrawTarget!, _width, _height);
        return true;
    }

    private void BlitSdrSceneToTargetCore(
        ID3D11Texture2D source,
        ID3D11RenderTargetView destination,
        int destinationWidth,
        int destinationHeight)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        if (destinationWidth <= 0) throw new ArgumentOutOfRangeException(nameof(destinationWidth));
        if (destinationHeight <= 0) throw new ArgumentOutOfRangeException(nameof(destinationHeight));
        // The source must be the active SDR scene texture. Any other texture throws.
        var scene = GetSdrSceneTarget(_currentSceneTarget);
        if (_context is null || _renderTarget is null || _rtSrv is null || _quadVS is null ||
            _bgraCopyPS is null || _sourceCB is null || _sampler is null || _rasterizer is null)
            throw new InvalidOperationException("Preview GPU pipeline is unavailable.");
        if (source.NativePointer != scene?.Texture?.NativePointer)
            throw new InvalidOperationException("Preview source is not the active scene render target.");

        using var context = EnterImmediateContextScope();
        BindQuadDrawState();
        _context.OMSetRenderTargets(destination, null);
        // The viewport covers the whole destination, and a null blend state overwrites it with an
        // opaque copy.
        _context.RSSetViewport(0, 0, destinationWidth, destinationHeight);
        _context.OMSetBlendState(null);
        // A unit rectangle at the origin fills the viewport without rotation.
        UpdateSourceCB(0f, 0f, 1f, 1f, 1f, 1f, 1f, 0f, 1f, 0f, 0f);
        _context.PSSetShader(_bgraCopyPS);
        try
        {
            _context.PSSetShaderResource(0, scene!.LinearView);
            _context.Draw(6, 0);
        }
        finally
        {
            _context.PSSetShaderResource(0, null);
        }
    }

    /// <summary>
    /// Each value is read atomically, but not all together, so a snapshot taken during a blit can
    /// mix two frames.
    /// </summary>
    internal PreviewGpuTransferSnapshot GetPreviewGpuTransferSnapshot() => new(
        Interlocked.Read(ref _previewFrameCount),
        Interlocked.Read(ref _previewDestinationBytes),
        Interlocked.Read(ref _previewFullCanvasFrameCount),
        Volatile.Read(ref _lastPreviewSourceWidth),
        Volatile.Read(ref _lastPreviewSourceHeight),
        Volatile.Read(ref _lastPreviewDestinationWidth),
        Volatile.Read(ref _lastPreviewDestinationHeight));
    #endregion

    #region Projection output
    // Blit the engine's current scene into the projection viewport after clearing the target to black.
    public void BlitSceneToProjection(ID3D11RenderTargetView dstRtv, int vpX, int vpY, int vpW, int vpH, bool mirrorHorizontal = false)
    {
        // Returns quietly when there is no SDR scene view, no context or no target.
        var srv = GetSdrSceneTarget(_currentSceneTarget)?.LinearView;
        if (_context is null || srv is null || dstRtv is null) return;
        using var context = EnterImmediateContextScope();
        BindQuadDrawState();
        // The target is cleared before the viewport is set, so any area outside the viewport stays
        // black.
        _context.ClearRenderTargetView(dstRtv, new Color4(0f, 0f, 0f, 1f));
        _context.OMSetRenderTargets(dstRtv, null);
        _context.RSSetViewport(vpX, vpY, vpW, vpH);
        _context.OMSetBlendState(_alphaBlend);
        // Mirroring starts the quad at x=1 with width -1, so it spans from 1 to 0 and flips
        // horizontally.
        UpdateSourceCB(mirrorHorizontal ? 1f : 0f, 0f, mirrorHorizontal ? -1f : 1f, 1f, 1f, 1f, 1f, 0f, 1f, 0f, 0f);
        _context.PSSetShader(_bgraCopyPS);
        try { _context.PSSetShaderResource(0, srv); _context.Draw(6, 0); }
        finally { _context.PSSetShaderResource(0, null); }
    }
    // Clear the projection RTV to opaque black.
    public void ClearProjectionBlack(ID3D11RenderTargetView dstRtv)
    {
        if (_context is null || dstRtv is null) return;
        _context.ClearRenderTargetView(dstRtv, new Color4(0f, 0f, 0f, 1f));
    }

    public void DrawProjectionGrid(ID3D11RenderTargetView dstRtv, int vpX, int vpY, int vpW, int vpH)
    {
        // Returns quietly on any missing resource or an empty viewport. The grid shader samples no
        // texture, so no slot is bound or cleared.
        if (_context is null || _projectionGridPS is null || _quadVS is null || _sourceCB is null ||
            _alphaBlend is null || _rasterizer is null || dstRtv is null || vpW <= 0 || vpH <= 0) return;
        using var context = EnterImmediateContextScope();
        BindQuadDrawState();
        _context.OMSetRenderTargets(dstRtv, null);
        _context.RSSetViewport(vpX, vpY, vpW, vpH);
        _context.OMSetBlendState(_alphaBlend);
        UpdateSourceCB(0f, 0f, 1f, 1f, 1f, 1f, 1f, 0f, 1f, 0f, 0f);
        _context.PSSetShader(_projectionGridPS);
        _context.Draw(6, 0);
    }

    /// <summary>
    /// Converts the integer rectangle to float and forwards it unchanged.
    /// </summary>
    public void BlitOverlayToProjection(ID3D11RenderTargetView dstRtv, ID3D11ShaderResourceView overlaySrv,
        int winW, int winH,
        int dstX, int dstY, int dstW, int dstH,
        float opacity,
        bool inverseMask = false,
        Rectangle? clip = null,
        bool mirrorHorizontal = false)
        => BlitOverlayToProjection(
            dstRtv,
            overlaySrv,
            winW,
            winH,
            (float)dstX,
            (float)dstY,
            (float)dstW,
            (float)dstH,
            opacity,
            inverseMask,
            clip,
            mirrorHorizontal);

    public void BlitOverlayToProjection(ID3D11RenderTargetView dstRtv, ID3D11ShaderResourceView overlaySrv,
        int winW, int winH,
        float dstX, float dstY, float dstW, float dstH,
        float opacity,
        bool inverseMask = false,
        Rectangle? clip = null,
        bool mirrorHorizontal = false)
    {
        // Empty sizes and non-finite coordinates return without drawing.
        if (_context is null || overlaySrv is null || dstRtv is null) return;
        if (winW <= 0 || winH <= 0 || dstW <= 0 || dstH <= 0) return;
        if (!float.IsFinite(dstX) || !float.IsFinite(dstY) ||
            !float.IsFinite(dstW) || !float.IsFinite(dstH)) return;

        if (mirrorHorizontal)
        {
            // Mirrors about the window width. With winW 1000, dstX 100 and dstW 200, the result is
            // dstX 900 and dstW -200, a quad from 900 to 700. A clip with X 100 and width 200
            // becomes X 700.
            dstX = winW - dstX;
            dstW = -dstW;
            if (clip.HasValue)
            {
                Rectangle original = clip.Value;
                clip = new Rectangle(winW - original.Right, original.Y, original.Width, original.Height);
            }
        }

        // The viewport is narrowed to the window intersected with the clip, which confines drawing
        // to the clip. An empty intersection draws nothing.
        var region = new Rectangle(0, 0, winW, winH);
        if (clip.HasValue) region.Intersect(clip.Value);
        if (region.Width <= 0 || region.Height <= 0) return;
        using var context = EnterImmediateContextScope();
        BindQuadDrawState();
        _context.OMSetRenderTargets(dstRtv, null);
        _context.RSSetViewport(region.X, region.Y, region.Width, region.Height);
        // The inverse-mask blend replaces premultiplied alpha when requested.
        _context.OMSetBlendState(inverseMask ? _inverseMaskBlend : _premulAlphaBlend);

        // The rectangle is re-expressed relative to the region and clamped opacity is passed on.
        // With region 0..1000, dstX 900 and dstW -200, this gives an x of 0.9 and a width of -0.2.
        UpdateSourceCB((float)(dstX - region.X) / region.Width,
            (float)(dstY - region.Y) / region.Height,
            (float)dstW / region.Width, (float)dstH / region.Height,
            Math.Clamp(opacity, 0f, 1f), 1f, 1f, 0f, 1f, 0f, 0f);

        _context.PSSetShader(_bgraCopyPS);
        try { _context.PSSetShaderResource(0, overlaySrv); _context.Draw(6, 0); }
        finally { _context.PSSetShaderResource(0, null); }
    }

    public void DrawBiPlanarTextureSource(
        nint texturePtr,
        int arrayIndex,
        in D3D11BiPlanarPlaneViewDescriptor planeViews,
        VideoSurfaceDescriptor surfaceDescriptor,
        HdrToneMapParameters toneMapParameters,
        int srcW,
        int srcH,
        float dx,
        float dy,
        float dw,
        float dh,
        float opacity,
        float rotationDeg = 0f,
        float rtAspect = 1f)
    {
        // Returns quietly for a missing context, a null texture or a shader contract the route
        // policy rejects.
        if (_context is null || texturePtr == nint.Zero) return;
        if (!D3D11MediaBiPlanarRoutePolicy.IsShaderContractSupported(surfaceDescriptor, toneMapParameters,
            planeViews.IsDirect, SceneHdr10Output is not null))
            return;

        try
        {
            // Resolves the Y and UV view pointers, the texture scale and whether the compute path
            // applies. That flag helps choose the pixel shader.
            if (!TryGetBiPlanarTextureSrvs(
                    texturePtr,
                    arrayIndex,
                    in planeViews,
                    surfaceDescriptor,
                    srcW,
                    srcH,
                    out nint ySrvPointer,
                    out nint uvSrvPointer,
                    out float texScaleX,
                    out float texScaleY,
                    out bool computePath))
            {
                return;
            }

            ID3D11PixelShader? shader = ResolveMediaBiPlanarShader(
                surfaceDescriptor,
                toneMapParameters,
                computePath,
                srcW,
                srcH,
                SceneHdr10Output is not null);
            if (shader is null)
                return;

            // The scene is marked changed only once both the views and a shader have resolved.
            MarkSceneChanged();
            using var context = EnterImmediateContextScope();
            BindSceneQuadDrawState();
            // Tone-map parameters for this SRV set are bound at constant buffer slot 2.
            _context.PSSetConstantBuffer(2, _mediaToneMapCB);
            _context.OMSetBlendState(_alphaBlend);
            UpdateSourceCB(dx, dy, dw, dh, opacity, texScaleX, texScaleY, rotationDeg, rtAspect, 0f, 0f);
            _context.PSSetShader(shader);
            try
            {
                // Binds the Y and UV views to slots 0 and 1, which the finally block clears.
                SetNv12ShaderResources(ySrvPointer, uvSrvPointer);
                _context.Draw(6, 0);
            }
            finally
            {
                _context.PSSetShaderResource(0, null);
                _context.PSSetShaderResource(1, null);
            }
        }
        catch (Exception)
        {
        }
    }
    #endregion
}
