/*
 * Brings bi-planar video frames (NV12, P010) and BGRA frames into the compositor's Direct3D 11
 * pipeline. A bi-planar frame is either bound through its precomputed plane views or has one array
 * slice copied into a private NV12 texture. A pixel shader, chosen by pixel format, view kind and
 * HDR mode, then renders the planes into a pooled RGBA target for filters. BGRA sources reach the
 * scene by CPU upload, by a direct view on a leased texture, by a per-source GPU copy, or from a
 * keyed-mutex shared texture. Per-source caches are stamped with _frameStamp and their sizes are
 * kept in _sourceCacheBytes, while Interlocked counters feed the transfer snapshot.
 */
using System.Runtime.CompilerServices;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.MediaPlayer.Interfaces;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using ShaderResource = Vortice.Direct3D11.ID3D11ShaderResourceView;

namespace CallaVia.Studio.Engine.Windows.Components;

public sealed partial class D3D11CompositorDevice : IDisposable
{
    /// <summary>
    /// Produces the luma and chroma views for one frame: the direct descriptor views at the region
    /// plan's texture scale, or views over a private copy of one array slice at unit scale.
    /// arrayView tells the caller which shader family samples the result.
    /// </summary>
    private bool TryGetBiPlanarTextureSrvs(
        IntPtr texturePtr,
        int arrayIndex,
        in D3D11BiPlanarPlaneViewDescriptor planeViews,
        VideoSurfaceDescriptor surfaceDescriptor,
        int srcW,
        int srcH,
        out IntPtr ySrv,
        out IntPtr uvSrv,
        out float texScaleX,
        out float texScaleY,
        out bool arrayView)
    {
        // Neutral outputs are set first, so every false return leaves zero pointers, unit scale
        // and a non-array view.
        ySrv = IntPtr.Zero;
        uvSrv = IntPtr.Zero;
        texScaleX = 1f;
        texScaleY = 1f;
        arrayView = false;
        if (_context == null || texturePtr == IntPtr.Zero)
            return false;

        // The direct path needs a direct descriptor, a specified surface of the same pixel format,
        // and a region plan that fits srcW x srcH into the view texture; the plan's scale limits
        // sampling to the frame area of a possibly larger texture.
        if (planeViews.IsDirect
            && surfaceDescriptor.IsSpecified
            && planeViews.PixelFormat == surfaceDescriptor.PixelFormat
            && D3D11Nv12SourceRegionPlan.TryCreate(
                srcW,
                srcH,
                planeViews.TextureWidth,
                planeViews.TextureHeight,
                out D3D11Nv12SourceRegionPlan directRegion))
        {
            ySrv = planeViews.YView;
            uvSrv = planeViews.UvView;
            texScaleX = directRegion.TexScaleX;
            texScaleY = directRegion.TexScaleY;
            arrayView = true;
            _nv12ArraySliceTransferTelemetry.RecordDirectSample(
                planeViews.PoolGeneration,
                planeViews.DeviceEpoch);
            return true;
        }

        // Only NV12 surfaces whose fallback reason is admitted by the copy policy can take the
        // copy path, so P010 that cannot bind directly fails here.
        if (!D3D11Nv12CopyAdmission.CanUseCompatibilityCopy(planeViews.FallbackReason)
            || surfaceDescriptor.PixelFormat != VideoPixelFormat.Nv12)
            return false;

        // The wrapper around the caller's texture pointer is disposed when the method returns; it
        // is used only for the description and as the copy source.
        using var sourceArray = D3D11BorrowedResource.OwnTexture2D(texturePtr);
        var description = sourceArray.Description;
        // The copy needs a single-mip, single-sample NV12 array and an index inside it; for
        // ArraySize 4, indices 0 to 3 pass and 4 fails.
        if (description.Format != Format.NV12 || description.MipLevels != 1
            || description.SampleDescription.Count != 1 || arrayIndex < 0
            || arrayIndex >= description.ArraySize
            || !D3D11Nv12SourceRegionPlan.TryCreate(
                srcW,
                srcH,
                (int)description.Width,
                (int)description.Height,
                out D3D11Nv12SourceRegionPlan fallbackRegion))
        {
            return false;
        }

        // The copy target is sized to the frame, so the copied path samples at scale 1.
        EnsureNv12CopyTexture(srcW, srcH);
        if (_nv12CopyTex == null)
            return false;

        // With one mip level, the subresource index of a slice equals its array index; the region
        // lands at the target's top-left corner, limited to the plan's source box.
        _context.CopySubresourceRegion(
            _nv12CopyTex,
            0,
            0,
            0,
            0,
            sourceArray,
            (uint)arrayIndex,
            fallbackRegion.SourceBox);
        // A copy made while no fallback reason was set is recorded as a render-compatibility
        // request, so the telemetry always names why the direct views were bypassed.
        _nv12ArraySliceTransferTelemetry.RecordArraySliceCopy(
            planeViews.FallbackReason == D3D11BiPlanarPlaneViewFallbackReason.None
                ? D3D11BiPlanarPlaneViewFallbackReason.RenderCompatibilityRequested
                : planeViews.FallbackReason,
            planeViews.PoolGeneration,
            planeViews.DeviceEpoch,
            srcW,
            srcH);

        // Both views are rebuilt together when either is missing, which keeps the pair consistent.
        // The R8 view reads the NV12 luma plane and the R8G8 view reads the interleaved chroma
        // plane.
        if (_nv12CopyYSrv == null || _nv12CopyUVSrv == null)
        {
            _nv12CopyYSrv?.Dispose();
            _nv12CopyUVSrv?.Dispose();
            _nv12CopyYSrv = _device.CreateShaderResourceView(_nv12CopyTex, new ShaderResourceViewDescription
            {
                Format = Format.R8_UNorm,
                ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
                Texture2D = { MipLevels = 1 },
            });
            _nv12CopyUVSrv = _device.CreateShaderResourceView(_nv12CopyTex, new ShaderResourceViewDescription
            {
                Format = Format.R8G8_UNorm,
                ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
                Texture2D = { MipLevels = 1 },
            });
        }

        if (_nv12CopyYSrv == null || _nv12CopyUVSrv == null)
            return false;

        // The returned pointers belong to device fields that are reused on later calls, so callers
        // must not release them.
        ySrv = _nv12CopyYSrv.NativePointer;
        uvSrv = _nv12CopyUVSrv.NativePointer;
        return true;
    }

    /// <summary>
    /// Picks the pixel shader for a bi-planar draw and binds the constant buffers it reads. A null
    /// result means the route policy rejects the combination or the P010 tone-map buffer is
    /// missing.
    /// </summary>
    private unsafe ID3D11PixelShader? ResolveMediaBiPlanarShader(
        VideoSurfaceDescriptor surfaceDescriptor,
        HdrToneMapParameters toneMapParameters,
        bool arrayView,
        int srcW,
        int srcH,
        bool linearHdrOutput = false)
    {
        if (!D3D11MediaBiPlanarRoutePolicy.IsShaderContractSupported(
            surfaceDescriptor,
            toneMapParameters,
            arrayView,
            linearHdrOutput))
            return null;

        if (surfaceDescriptor.PixelFormat == VideoPixelFormat.P010)
        {
            if (_mediaToneMapCB == null)
                return null;
            // Chroma is half the luma size in both axes, so a 3840x2160 frame gives 1920x1080;
            // centre-sited chroma gets a 0.25 horizontal offset and every other siting gets 0.
            var constants = new MediaToneMapConstants
            {
                InputPeakNits = toneMapParameters.InputPeakNits,
                OutputPeakNits = toneMapParameters.OutputPeakNits,
                ChromaWidth = srcW / 2,
                ChromaHeight = srcH / 2,
                ChromaOffsetX = surfaceDescriptor.Color.ChromaLocation == VideoChromaLocation.Center ? 0.25f : 0f,
            };
            // WriteDiscard replaces the whole buffer, so the struct is written in full on every
            // call; Unmap runs even if the write throws.
            var mapped = _context.Map(_mediaToneMapCB, 0, MapMode.WriteDiscard);
            try { Unsafe.Write(mapped.DataPointer.ToPointer(), constants); }
            finally { _context.Unmap(_mediaToneMapCB, 0); }
            _context.PSSetConstantBuffer(2, _mediaToneMapCB);
        }

        // Linear HDR output needs the HDR scene's constants in slot 3; P010 then always uses the
        // linear shader, while NV12 chooses by array or plain texture views.
        if (linearHdrOutput)
        {
            if (SceneHdr10Output == null)
                throw new InvalidOperationException("Linear HDR media requires an HDR scene.");
            _context.PSSetConstantBuffer(3, _hdrSceneCB);
            return surfaceDescriptor.PixelFormat == VideoPixelFormat.P010
                ? _p010LinearPS
                : arrayView ? _nv12ArrayHdrPS : _nv12TextureHdrPS;
        }

        // Outside linear HDR, NV12 chooses by view kind and P010 always takes the HDR10 array
        // shader.
        return surfaceDescriptor.PixelFormat == VideoPixelFormat.Nv12
            ? (arrayView ? _mediaNv12ArrayPS : _mediaNv12TexturePS)!
            : _mediaP010Hdr10ArrayPS!;
    }

    /// <summary>
    /// Converts a CPU NV12 frame, made ready on the GPU by PrepareNv12Source, into an RGBA filter
    /// input with the plain NV12 shader at unit texture scale.
    /// </summary>
    internal ShaderResource? RenderNv12SourceToRgbaForFilter(
        int sourceId,
        long frameVersion,
        IntPtr nv12Ptr,
        int srcW,
        int srcH,
        int srcStride)
    {
        var textures = PrepareNv12Source(sourceId, frameVersion, nv12Ptr, srcW, srcH, srcStride);
        return textures == null ? null : RenderNv12ToRgbaIntermediate(
            textures.YSrv.NativePointer,
            textures.UVSrv.NativePointer,
            _nv12ToRgbaPS,
            srcW,
            srcH);
    }

    /// <summary>
    /// Converts a GPU bi-planar frame into an RGBA intermediate for filters; every failure,
    /// including exceptions, returns null.
    /// </summary>
    internal ShaderResource? RenderBiPlanarTextureToRgbaForFilter(
        IntPtr texturePtr,
        int arrayIndex,
        in D3D11BiPlanarPlaneViewDescriptor planeViews,
        VideoSurfaceDescriptor surfaceDescriptor,
        HdrToneMapParameters toneMapParameters,
        int srcW,
        int srcH,
        bool linearHdr = false)
    {
        if (_context is null || texturePtr == IntPtr.Zero || srcW <= 0 || srcH <= 0)
            return null;
        // This early check uses the descriptor's direct flag; the shader lookup repeats the check
        // with the arrayView actually produced, which is false after a copy.
        if (!D3D11MediaBiPlanarRoutePolicy.IsShaderContractSupported(
            surfaceDescriptor,
            toneMapParameters,
            planeViews.IsDirect,
            linearHdr))
            return null;
        try
        {
            if (!TryGetBiPlanarTextureSrvs(
                texturePtr,
                arrayIndex,
                in planeViews,
                surfaceDescriptor,
                srcW,
                srcH,
                out IntPtr ySrv,
                out IntPtr uvSrv,
                out float texScaleX,
                out float texScaleY,
                out bool arrayView))
            {
                return null;
            }

            var pixelShader = ResolveMediaBiPlanarShader(
                surfaceDescriptor,
                toneMapParameters,
                arrayView,
                srcW,
                srcH,
                linearHdr);
            return pixelShader == null ? null : RenderNv12ToRgbaIntermediate(
                ySrv,
                uvSrv,
                pixelShader,
                srcW,
                srcH,
                texScaleX,
                texScaleY,
                linearHdr);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Draws one full-size quad that converts the Y/UV views into a pooled render target of the
    /// frame's size and returns that target's shader view. Float targets are used for linear HDR
    /// and BGRA8 targets otherwise.
    /// </summary>
    private ShaderResource? RenderNv12ToRgbaIntermediate(
        IntPtr ySrv,
        IntPtr uvSrv,
        ID3D11PixelShader pixelShader,
        int srcW,
        int srcH,
        float texScaleX = 1f,
        float texScaleY = 1f,
        bool linearHdr = false)
    {
        if (_context == null || ySrv == IntPtr.Zero || uvSrv == IntPtr.Zero || _rtv == null)
            return null;

        // The scene target is read before any state changes, so its absence throws without leaving
        // the pipeline pointed at the prepass target.
        var sceneTarget = SceneDrawTarget
            ?? throw new InvalidOperationException("The scene draw target is unavailable.");
        D3D11RenderTargetPool.Entry? prepassEntry;
        if (linearHdr)
        {
            if (SceneHdr10Output == null)
                throw new InvalidOperationException("Linear HDR prepass requires an HDR scene.");
            // The float16 pool is created on first linear HDR use and kept for later frames.
            prepassEntry = (_hdrVideoIntermediatePool ??= new D3D11RenderTargetPool(
                this,
                "HdrVideoPrepass",
                1,
                4,
                VideoFilterIntermediatePoolBudgetBytes,
                Format.R16G16B16A16_Float))
                .GetOrCreate(srcW, srcH);
        }
        else
        {
            prepassEntry = GetOrCreateVideoFilterIntermediate(srcW, srcH);
        }
        if (prepassEntry == null)
            return null;
        // Only the first target and view of the pool entry are used.
        var prepassTexture = prepassEntry.RenderTargetViews[0];
        var resultSrv = prepassEntry.ShaderResourceViews[0];

        using (EnterImmediateContextScope())
        {
            BindQuadDrawState();
            // The tone-map buffer is bound to slot 2 on every call, whichever shader was chosen.
            _context.PSSetConstantBuffer(2, _mediaToneMapCB);
            _context.OMSetRenderTargets(prepassTexture, null);
            _context.RSSetViewport(0, 0, srcW, srcH);
            // Clearing to transparent black before the alpha-blended draw keeps earlier contents
            // of a reused pooled target out of the result.
            _context.ClearRenderTargetView(prepassTexture, new Color4(0f, 0f, 0f, 0f));
            _context.OMSetBlendState(_alphaBlend);

            try
            {
                // The texture scale from the direct region plan is forwarded here; the copy and
                // CPU paths pass 1.
                UpdateSourceCB(
                    0, 0,
                    1f, 1f,
                    1f,
                    texScaleX, texScaleY,
                    0f, 1f, 0f, 0f);
                _context.PSSetShader(pixelShader);
                SetNv12ShaderResources(ySrv, uvSrv);
                // Six vertices form the two triangles of the quad set up by BindQuadDrawState.
                _context.Draw(6, 0);
                return resultSrv;
            }
            finally
            {
                // The finally block runs after the return value is chosen. It unbinds both plane
                // slots and rebinds the scene target and viewport, so the prepass target is no
                // longer an output when its view is sampled later.
                _context.PSSetShaderResource(0, null);
                _context.PSSetShaderResource(1, null);
                _context.OMSetRenderTargets(sceneTarget, null);
                SetSceneDrawViewport();
            }
        }
    }

    /// <summary>
    /// Returns a BGRA8 prepass target from a pool created on first use.
    /// </summary>
    private D3D11RenderTargetPool.Entry? GetOrCreateVideoFilterIntermediate(int srcW, int srcH)
    {
        _videoFilterIntermediatePool ??= new D3D11RenderTargetPool(
            this,
            "VideoFilterPrepass",
            1,
            4,
            VideoFilterIntermediatePoolBudgetBytes,
            Format.B8G8R8A8_UNorm);
        return _videoFilterIntermediatePool.GetOrCreate(srcW, srcH);
    }

    /// <summary>Copy BGRA bytes into the upload texture → quad blit.</summary>
    public void DrawBgraSource(IntPtr bgraPtr, int srcW, int srcH, int stride,
                                float dx, float dy, float dw, float dh, float opacity,
                                float rotationDeg = 0f, float rtAspect = 1f)
    {
        // Uploads a CPU BGRA frame row by row into the shared upload texture, then draws it into
        // the scene.
        if (_context == null || bgraPtr == IntPtr.Zero) return;

        EnsureBgraTexture(srcW, srcH);
        if (_bgraUploadTex == null) return;

        var mapped = _context.Map(_bgraUploadTex, 0, MapMode.WriteDiscard);
        unsafe
        {
            CopyPlane((byte*)bgraPtr, stride, srcH, (byte*)mapped.DataPointer, (int)mapped.RowPitch, 1);
        }
        _context.Unmap(_bgraUploadTex, 0);

        // The upload texture can be larger than the frame; a 1280-wide frame in a 1920-wide
        // texture samples at scale 0.667. A zero texture size falls back to 1.
        float texScaleX = _bgraUploadW > 0 ? (float)srcW / _bgraUploadW : 1f;
        float texScaleY = _bgraUploadH > 0 ? (float)srcH / _bgraUploadH : 1f;
        DrawBgraSceneSrv(_bgraUploadSrv, dx, dy, dw, dh, opacity, texScaleX, texScaleY, rotationDeg, rtAspect);
    }

    /// <summary>
    /// The filter copy counter grows only when a copy really ran, not on a cache hit.
    /// </summary>
    internal ShaderResource? CopyGpuTextureForFilter(int sourceId, in BgraGpuFrameRead frame)
    {
        var result = CopyBgraTextureToIntermediate(sourceId, frame, out bool copied);
        if (copied) Interlocked.Increment(ref _bgraFilterCopyCount);
        return result;
    }

    /// <summary>
    /// Tries a direct view on the leased texture first and copies only when that fails; unit scale
    /// holds because both views cover a texture whose size matches the frame.
    /// </summary>
    internal void DrawBgraTextureSource(
        int sourceId,
        in BgraGpuFrameRead frame,
        float dx, float dy, float dw, float dh,
        float opacity, float rotationDeg = 0f, float rtAspect = 1f)
    {
        var directSrv = GetDirectBgraSrv(sourceId, frame);
        if (directSrv != null)
        {
            Interlocked.Increment(ref _bgraDirectDrawCount);
        }
        else
        {
            directSrv = CopyBgraTextureToIntermediate(
                sourceId,
                frame,
                out bool copied);
            if (directSrv == null) return;
            if (copied) Interlocked.Increment(ref _bgraFallbackCopyCount);
        }

        DrawBgraSceneSrv(
            directSrv,
            dx, dy, dw, dh,
            opacity, 1f, 1f,
            rotationDeg, rtAspect);
    }

    /// <summary>
    /// Returns a per-source copy of a leased RGBA8/BGRA8 texture and reuses it when size, version,
    /// texture epoch and pointer all match a published copy.
    /// </summary>
    private ShaderResource? CopyBgraTextureToIntermediate(
        int sourceId,
        in BgraGpuFrameRead frame,
        out bool copied)
    {
        copied = false;
        if (_context == null || frame.TexturePointer == IntPtr.Zero
            || frame.Width <= 0 || frame.Height <= 0)
            return null;
        try
        {
            if (_bgraCopyCache.TryGetValue(sourceId, out var cachedByCache)
                && cachedByCache.W == frame.Width && cachedByCache.H == frame.Height
                && cachedByCache.HasPublication
                && cachedByCache.FrameVersion == frame.FrameVersion
                && cachedByCache.TextureEpoch == frame.TextureEpoch
                && cachedByCache.TexturePointer == frame.TexturePointer)
            {
                cachedByCache.LastUsedFrame = _frameStamp;
                return cachedByCache.Srv;
            }
            using var capturedTexture = D3D11BorrowedResource.OwnTexture2D(
                frame.TexturePointer);
            var description = capturedTexture.Description;
            // Because && binds tighter than ||, this throws on a width or height mismatch, or when
            // the format is neither RGBA8 nor BGRA8.
            if (description.Width != frame.Width
                || description.Height != frame.Height
                || description.Format != Format.R8G8B8A8_UNorm
                && description.Format != Format.B8G8R8A8_UNorm)
                throw new InvalidOperationException(
                    "The leased browser/capture texture must match its declared BGRA/RGBA8 geometry.");
            var copy = GetBgraCopy(sourceId, frame.Width, frame.Height,
                description.Format);
            if (copy == null) return null;
            // The entry is unpublished during the copy and republished only after its metadata is
            // updated, so a throw in between leaves it unable to count as a cache hit.
            copy.HasPublication = false;
            _context.CopyResource(copy.Tex, capturedTexture);
            copy.TextureEpoch = frame.TextureEpoch;
            copy.FrameVersion = frame.FrameVersion;
            copy.TexturePointer = frame.TexturePointer;
            copy.HasPublication = true;
            copied = true;
            Interlocked.Increment(ref _bgraIntermediateCopyCount);
            return copy.Srv;
        }
        catch (Exception exception)
        {
            // Failures are logged on the 1st, 301st, 601st and later such counts, which limits log
            // volume during long failure runs.
            long failures = Interlocked
                .Increment(ref _bgraIntermediateCopyFailureCount);
            if (failures % 300 == 1)
            {
                DiagnosticsLogger.Warn(
                    "Compositor",
                    $"BGRA intermediate copy failed #{failures}: {exception.Message}");
            }
            return null;
        }
    }

    /// <summary>
    /// Gathers the counters and cache sizes; direct view counts and bytes are summed over every
    /// cached direct entry.
    /// </summary>
    internal BgraSourceTransferSnapshot GetBgraSourceTransferSnapshot()
    {
        int srvCount = 0;
        long directBytes = 0;
        foreach (var entry in _bgraDirectSrvCache.Values)
        {
            srvCount += entry.SrvCount;
            directBytes += entry.SizeBytes;
        }
        return new BgraSourceTransferSnapshot(
            Interlocked.Read(ref _bgraIntermediateCopyCount),
            Interlocked.Read(ref _bgraDirectDrawCount),
            Interlocked.Read(ref _bgraDirectSrvCreateCount),
            Interlocked.Read(ref _bgraFilterCopyCount),
            Interlocked.Read(ref _bgraFallbackCopyCount),
            _bgraCopyCache.Count,
            _bgraDirectSrvCache.Count,
            srvCount,
            directBytes,
            Interlocked.Read(ref _bgraCpuUploadCount));
    }

    /// <summary>
    /// Returns a shader view made straight on the leased texture, or null so the caller falls back
    /// to a copy. A positive texture epoch is required because the epoch keys the entry.
    /// </summary>
    private ShaderResource? GetDirectBgraSrv(
        int sourceId,
        in BgraGpuFrameRead frame)
    {
        if (_device == null || _context == null || frame.TexturePointer == IntPtr.Zero
            || frame.Width <= 0 || frame.Height <= 0 || frame.TextureEpoch <= 0)
            return null;
        // A change of epoch or size discards the whole entry and its views before a new entry is
        // started.
        if (_bgraDirectSrvCache.TryGetValue(sourceId, out var entry)
            && (entry.TextureEpoch != frame.TextureEpoch
                || entry.Width != frame.Width
                || entry.Height != frame.Height))
        {
            RemoveDirectBgraSource(sourceId);
            entry = null;
        }
        if (entry == null)
        {
            entry = new BgraDirectSrvEntry(frame.TextureEpoch, frame.Width, frame.Height)
            { LastUsedFrame = _frameStamp };
            _bgraDirectSrvCache[sourceId] = entry;
        }
        else
        {
            entry.LastUsedFrame = _frameStamp;
            // A pointer seen before resolves from the entry; once two slots are held, a new
            // pointer replaces the entry with a fresh one.
            if (entry.TryResolve(frame.TexturePointer, out var cachedSrv))
                return cachedSrv;
            if (entry.SlotCount >= 2)
            {
                RemoveDirectBgraSource(sourceId);
                entry = new BgraDirectSrvEntry(
                    frame.TextureEpoch,
                    frame.Width,
                    frame.Height)
                {
                    LastUsedFrame = _frameStamp,
                };
                _bgraDirectSrvCache[sourceId] = entry;
            }
        }

        ID3D11ShaderResourceView? srv = null;
        try
        {
            using var texture = D3D11BorrowedResource.OwnTexture2D(frame.TexturePointer);
            var description = texture.Description;
            // A view is made only for a texture of the declared size that allows shader-resource
            // binding; otherwise srv stays null.
            if (description.Width == frame.Width
                && description.Height == frame.Height
                && (description.BindFlags & BindFlags.ShaderResource) != 0)
                srv = _device.CreateShaderResourceView(texture);
        }
        catch (Exception exception)
        {
            long failures = Interlocked.Increment(ref _bgraDirectSrvFailureCount);
            if (failures % 300 == 1)
            {
                DiagnosticsLogger.Warn(
                    "Compositor",
                    $"Direct BGRA SRV unavailable #{failures}: {exception.Message}");
            }
        }
        // The pointer is recorded even when no view was made, but bytes and the create counter
        // grow only on success.
        long addedBytes = entry.AddObservation(frame.TexturePointer, srv);
        if (srv != null)
        {
            _sourceCacheBytes += addedBytes;
            Interlocked.Increment(ref _bgraDirectSrvCreateCount);
        }
        return srv;
    }

    /// <summary>
    /// Drops a source's direct entry, removing its bytes from _sourceCacheBytes before releasing
    /// its views.
    /// </summary>
    private void RemoveDirectBgraSource(int sourceId)
    {
        if (!_bgraDirectSrvCache.Remove(sourceId, out var entry))
            return;
        _sourceCacheBytes -= entry.SizeBytes;
        entry.Dispose();
    }

    /// <summary>
    /// Returns the source's copy target, reusing it on equal size and format. Otherwise a new
    /// texture and view are built before the old entry is disposed, so a failed creation leaves the
    /// old entry in place.
    /// </summary>
    private BgraCopyEntry? GetBgraCopy(int sourceId, int w, int h, Format format)
    {
        if (_bgraCopyCache.TryGetValue(sourceId, out var cached)
            && cached.W == w && cached.H == h && cached.TextureFormat == format)
        {
            cached.LastUsedFrame = _frameStamp;
            return cached;
        }

        var tex = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
        });
        ShaderResource srv;
        // If view creation throws, the new texture is released before the exception propagates.
        try { srv = _device.CreateShaderResourceView(tex); }
        catch { tex.Dispose(); throw; }
        if (srv == null) { tex.Dispose(); return null; }
        var entry = new BgraCopyEntry(tex, srv, w, h, format)
        {
            LastUsedFrame = _frameStamp,
        };
        if (_bgraCopyCache.TryGetValue(sourceId, out var old))
        {
            _sourceCacheBytes -= old.SizeBytes;
            old.Dispose();
        }
        _sourceCacheBytes += entry.SizeBytes;
        _bgraCopyCache[sourceId] = entry;
        return entry;
    }

    /// <summary>Open a D3D11 shared BGRA texture and GPU-blit it to the RT.</summary>
    public void DrawBgraSharedSource(
        int sourceId,
        IntPtr sharedHandle,
        int srcW,
        int srcH,
        float dx, float dy, float dw, float dh, float opacity,
        float rotationDeg = 0f,
        float rtAspect = 1f)
    {
        // Opens a shared texture for the source, copies it under its keyed mutex and draws the
        // copy. Any exception skips the frame without a trace.
        if (_context == null || sharedHandle == IntPtr.Zero) return;
        try
        {
            // The shared texture is reopened only when the handle changes, and the previous entry
            // is disposed first.
            if (!_sharedBgraCache.TryGetValue(sourceId, out var source)
                || source.Handle != sharedHandle)
            {
                source?.Dispose();
                using var device1 = _device.QueryInterface<ID3D11Device1>();
                var tex = device1.OpenSharedResource1<ID3D11Texture2D>(sharedHandle);
                var mutex = tex.QueryInterface<IDXGIKeyedMutex>();
                source = new SharedBgraEntry(sharedHandle, tex, mutex);
                _sharedBgraCache[sourceId] = source;
            }
            // If the mutex cannot be acquired, the frame is skipped and nothing is drawn.
            if (!TryAcquireKeyedMutex(source.Mutex, 1ul, 0))
                return;
            BgraCopyEntry? copy;
            try
            {
                copy = GetBgraCopy(
                    sourceId,
                    srcW,
                    srcH,
                    source.Texture.Description.Format);
                if (copy != null)
                {
                    // This copy stays unpublished, so the leased-texture path never reuses it as a
                    // cache hit.
                    copy.HasPublication = false;
                    _context.CopyResource(copy.Tex, source.Texture);
                }
            }
            finally
            {
                // The mutex is released whether or not the copy succeeded, and before the draw,
                // since the draw reads only the private copy.
                source.Mutex.ReleaseSync(0ul);
            }
            DrawBgraSceneSrv(
                copy?.Srv,
                dx, dy, dw, dh,
                opacity,
                1f, 1f,
                rotationDeg, rtAspect);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Refreshes a cached entry's last-used stamp without drawing it.
    /// </summary>
    internal void TouchCachedSource(
        int sourceId,
        SourceTextureLayer layer = SourceTextureLayer.Primary)
    {
        if (_sourceTextureCache.TryGetValue(new(sourceId, layer), out var entry))
            entry.LastUsedFrame = _frameStamp;
    }

    /// <summary>
    /// A source counts as cached when its layer entry has the requested frame version or, for the
    /// primary layer only, when the UYVY cache does.
    /// </summary>
    public bool HasCachedSource(
        int sourceId,
        long frameVersion,
        SourceTextureLayer layer = SourceTextureLayer.Primary)
    {
        return (_sourceTextureCache.TryGetValue(new(sourceId, layer), out var entry)
            && entry.FrameVersion == frameVersion)
            || (layer == SourceTextureLayer.Primary
                && _uyvySourceCache.TryGetValue(sourceId, out var uyvy)
                && uyvy.FrameVersion == frameVersion);
    }

    /// <summary>Draw a cached source texture at any position/scale/opacity — no re-decode needed.</summary>
    public bool DrawCachedSource(
        int sourceId,
        float dx, float dy, float dw, float dh,
        float opacity, float rotationDeg = 0f, float rtAspect = 1f,
        SourceTextureLayer layer = SourceTextureLayer.Primary)
    {
        if (_context is null) return false;

        // For the primary layer, a UYVY entry takes precedence over the texture cache.
        if (layer == SourceTextureLayer.Primary
            && _uyvySourceCache.TryGetValue(sourceId, out var uyvy))
        {
            return DrawCachedUyvySource(
                uyvy, dx, dy, dw, dh, opacity, rotationDeg, rtAspect);
        }

        if (!_sourceTextureCache.TryGetValue(
            new SourceTextureKey(sourceId, layer),
            out var cached))
            return false;
        cached.LastUsedFrame = _frameStamp;
        // Cached textures keep the scale recorded when they were filled, so padded textures are
        // sampled only over the frame area.
        DrawBgraSceneSrv(
            cached.Srv,
            dx, dy, dw, dh,
            opacity,
            cached.TexScaleX, cached.TexScaleY,
            rotationDeg, rtAspect);
        return true;
    }
}
