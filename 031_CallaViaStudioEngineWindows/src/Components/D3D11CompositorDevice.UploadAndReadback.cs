/*
 * Uploads CPU-side BGRA source frames into a per-source cache of dynamic D3D11 textures, evicts
 * the least recently used entries across five source caches once a byte budget is exceeded, and
 * ends each frame by flushing GPU work and publishing the render target to preview consumers. It
 * also reads the scene back to the CPU as BGRA or NV12 and builds reference-counted
 * output-transform resources for RGB→NV12 conversion. Upload and lookup stamp each entry's
 * LastUsedFrame with _frameStamp, and eviction compares against that same stamp. _sourceCacheBytes
 * is one running total shared by every source cache, so every path that adds or removes an entry
 * adjusts it before disposing. Output transforms are deduplicated by their validated value and
 * shared through leases that hold a reference count.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CallaVia.Studio.Engine.Output;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace CallaVia.Studio.Engine.Windows.Components;

public sealed partial class D3D11CompositorDevice : IDisposable
{
    /// <summary>
    /// Returns the SRV for the (sourceId, layer) texture after copying the new frame into it, plus
    /// the fraction of the texture the frame fills. A cached texture is reused when it is at least
    /// as large as the frame, so textures only grow. For example, a 1280x720 frame in a cached
    /// 1920x1080 texture reuses it and yields a scale of about 0.667 on both axes.
    /// </summary>
    internal ID3D11ShaderResourceView UploadSourceForFilter(int sourceId, long frameVersion,
        in D3D11CpuUploadSource source,
        out float texScaleX, out float texScaleY, SourceTextureLayer layer = SourceTextureLayer.Primary)
    {
        source.Validate();
        // The scale outputs start at the identity so that every early null return leaves them
        // valid.
        texScaleX = 1f; texScaleY = 1f;
        if (_context == null) return null;
        int w = source.Width, h = source.Height;
        SourceTextureKey key = new SourceTextureKey(sourceId, layer);

        _sourceTextureCache.TryGetValue(key, out CachedSourceTexture entry);
        CachedSourceTexture created = null, replaced = null;
        // An entry that carries a RasterTarget is replaced, never mapped, even when its size would
        // fit.
        if (entry == null || entry.Width < w || entry.Height < h || entry.RasterTarget != null)
        {
            // The new size is the per-axis maximum of the old entry and the frame. A 2560x1080
            // frame against a cached 1920x1080 texture gives a 2560x1080 texture, never a shrink.
            int cw = entry != null ? Math.Max(entry.Width, w) : w;
            int ch = entry != null ? Math.Max(entry.Height, h) : h;
            replaced = entry;
            created = CreateCpuUploadCacheEntry<CachedSourceTexture>(cw, ch,
                (texture, view) => new CachedSourceTexture(texture, view));
            // If creation fails, the cache and the old entry are left untouched and the caller
            // gets null.
            if (created == null) return null;
            created.Width = cw;
            created.Height = ch;
            // Four bytes per BGRA pixel, widened to long before multiplying. 1920x1080 gives
            // 8,294,400 bytes.
            created.SizeBytes = (long)cw * ch * 4;
            entry = created;
        }

        // The outer finally disposes a freshly created entry unless it was handed to the cache,
        // which happens when created is cleared after publishing.
        try
        {
            // One Map(WRITE_DISCARD) memcpy at the source's own width/height.
            try
            {
                MappedSubresource mapped = _context.Map(entry.Texture, 0, MapMode.WriteDiscard);
                // The texture row pitch can be wider than Width*4, so the copy is given the mapped
                // pitch and not the frame's packed stride.
                try { source.CopyTo(mapped.DataPointer, (int)mapped.RowPitch); }
                finally { _context.Unmap(entry.Texture, 0); }
            }
            catch
            {
                // Evict the cached entry so the next frame recreates it. Only remove the existing
                // cached entry (`created == null`); a freshly created one is disposed below.
                if (created == null && _sourceTextureCache.Remove(key, out CachedSourceTexture stale))
                {
                    _sourceCacheBytes -= stale.SizeBytes;
                    stale.Dispose();
                }
                // The exception propagates. A newly created entry is disposed by the outer
                // finally, while the replaced entry stays cached.
                throw;
            }

            // Publish the per-frame remap + stamp AFTER the Map (so a failed Map leaves them on the prior
            // frame's valid values / the entry can be evicted entirely). Caller reads them after Upload.
            entry.LastUsedFrame = _frameStamp;
            entry.FrameVersion = frameVersion;
            // The scale lets the shader sample only the frame's region of an oversized texture,
            // e.g. 1280 / 1920 ≈ 0.667.
            entry.TexScaleX = (float)w / entry.Width;
            entry.TexScaleY = (float)h / entry.Height;
            if (created != null)
            {
                // Storing under the same key overwrites the replaced entry. The byte total then
                // nets the two sizes: replacing 1920x1080 with 2560x1080 adds 11,059,200 −
                // 8,294,400 = 2,764,800.
                _sourceTextureCache[key] = entry;
                _sourceCacheBytes += entry.SizeBytes - (replaced != null ? replaced.SizeBytes : 0);
                created = null;
            }
            CachedUyvyTexture uyvy = null;
            // A primary-layer BGRA upload supersedes any UYVY texture cached for the same source.
            // Its bytes are subtracted here and it is disposed below.
            if (layer == SourceTextureLayer.Primary && _uyvySourceCache.Remove(sourceId, out uyvy))
            {
                _sourceCacheBytes -= uyvy.SizeBytes;
            }
            // Old textures are disposed only after the new entry is in the dictionary, so the
            // cache never points at a disposed texture.
            replaced?.Dispose();
            uyvy?.Dispose();
            // Uses an atomic increment so the upload counter can be read from another thread.
            Interlocked.Increment(ref _bgraCpuUploadCount); texScaleX = entry.TexScaleX; texScaleY = entry.TexScaleY; return entry.Srv;
        }
        finally { created?.Dispose(); }
    }

    /// <summary>
    /// Creates a single-mip, CPU-writable dynamic B8G8R8A8 texture with a shader view and wraps
    /// both through createEntry. When test hooks are set, they create the texture and view instead
    /// of the device. Unless createEntry returns, both objects are disposed here; that covers a
    /// null view and a factory that throws. Ownership passes to the returned entry only on success.
    /// </summary>
    private T CreateCpuUploadCacheEntry<T>(
        int width,
        int height,
        Func<ID3D11Texture2D, ID3D11ShaderResourceView, T> createEntry)
        where T : class
    {
        ID3D11Device device = _device;
        Texture2DDescription textureDescription = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.Write
        };
        ID3D11Texture2D texture = _testHooks is null
            ? device.CreateTexture2D(textureDescription)
            : _testHooks.CreateCpuUploadTexture(device, textureDescription);
        // A null texture means there is nothing to release, so null is returned directly.
        if (texture is null) return null;

        ID3D11ShaderResourceView view = null;
        bool ownershipTransferred = false;
        try
        {
            view = _testHooks is null
                ? device.CreateShaderResourceView(texture)
                : _testHooks.CreateCpuUploadView(device, texture);
            if (view is null) return null;

            T entry = createEntry(texture, view);
            // The flag is set only after the factory returns, so a throwing factory still triggers
            // disposal in finally.
            ownershipTransferred = true;
            return entry;
        }
        finally
        {
            if (!ownershipTransferred)
            {
                view?.Dispose();
                texture.Dispose();
            }
        }
    }

    /// <summary>
    /// Looks up the cached texture without uploading. A hit refreshes LastUsedFrame, keeping the
    /// entry out of the eviction window, and returns the scale recorded at the last upload. A miss
    /// returns null with identity scale.
    /// </summary>
    internal ID3D11ShaderResourceView GetCachedSourceSrv(
        int sourceId, out float texScaleX, out float texScaleY, SourceTextureLayer layer = SourceTextureLayer.Primary)
    {
        texScaleX = 1f; texScaleY = 1f;
        if (!_sourceTextureCache.TryGetValue(new SourceTextureKey(sourceId, layer), out CachedSourceTexture entry)) return null;
        entry.LastUsedFrame = _frameStamp;
        texScaleX = entry.TexScaleX; texScaleY = entry.TexScaleY;
        return entry.Srv;
    }

    /// <summary>
    /// Uploads the frame, then draws it with the scale the upload produced. If the upload yields no
    /// SRV, nothing is drawn.
    /// </summary>
    internal void UploadAndCacheSource(int sourceId, long frameVersion, in D3D11CpuUploadSource source, float dx, float dy, float dw, float dh, float opacity,
        float rotationDeg = 0f, float rtAspect = 1f, SourceTextureLayer layer = SourceTextureLayer.Primary)
    {
        ID3D11ShaderResourceView pixelSrv = UploadSourceForFilter(sourceId, frameVersion, in source, out float tx, out float ty, layer);
        if (pixelSrv == null) return;
        DrawBgraSceneSrv(pixelSrv, dx, dy, dw, dh, opacity, tx, ty, rotationDeg, rtAspect);
    }
    /// <summary>
    /// Clears both texture layers of the source, and through the primary layer also every other
    /// cache keyed by the source id.
    /// </summary>
    public void RemoveCachedSource(int sourceId)
    {
        RemoveCachedSource(new SourceTextureKey(sourceId, SourceTextureLayer.Primary));
        RemoveCachedSource(new SourceTextureKey(sourceId, SourceTextureLayer.Foreground));
    }

    internal void RemoveCachedSource(SourceTextureKey key)
    {
        if (_sourceTextureCache.Remove(key, out CachedSourceTexture e))
        {
            _sourceCacheBytes -= e.SizeBytes;
            e.Dispose();
        }
        // Non-primary layers own only their layer texture. The BGRA copy, direct, NV12 and UYVY
        // caches are keyed by source id alone and belong to the primary layer.
        if (key.Layer != SourceTextureLayer.Primary) return;

        int sourceId = key.SourceId;
        if (_bgraCopyCache.Remove(sourceId, out BgraCopyEntry b)) { _sourceCacheBytes -= b.SizeBytes; b.Dispose(); }
        RemoveDirectBgraSource(sourceId);
        if (_nv12SourceCache.Remove(sourceId, out CachedNv12Textures nv)) { _sourceCacheBytes -= nv.SizeBytes; nv.Dispose(); }
        if (_uyvySourceCache.Remove(sourceId, out CachedUyvyTexture uyvy))
        {
            _sourceCacheBytes -= uyvy.SizeBytes;
            uyvy.Dispose();
        }
    }

    /// <summary>
    /// Raises the high-water mark _maxSourceCacheBytes to the pre-eviction total, evicts, then
    /// records the total left after eviction.
    /// </summary>
    private void EvictSourceCacheOverBudget()
    {
        if (_sourceCacheBytes > _maxSourceCacheBytes)
            _maxSourceCacheBytes = _sourceCacheBytes;
        EvictSourceCacheOverBudgetCore();
        _sourceCacheBytesAfterEviction = _sourceCacheBytes;
    }

    /// <summary>
    /// Each pass scans all five caches for the entry with the smallest LastUsedFrame and removes
    /// that one entry, so one loop pass evicts one entry. Ties keep the first candidate found,
    /// because the comparison is strict.
    /// </summary>
    private void EvictSourceCacheOverBudgetCore()
    {
        while (_sourceCacheBytes > SourceCacheBudgetBytes)
        {
            // The BGRA source cache is keyed by SourceTextureKey while the other caches use an int
            // id, so the victim key is held in two variables and victimKind selects which applies.
            int victim = 0; SourceTextureKey victimSrv = default; int victimKind = -1;
            long oldest = long.MaxValue;
            foreach (KeyValuePair<SourceTextureKey, CachedSourceTexture> kv in _sourceTextureCache)
                if (kv.Value.LastUsedFrame < oldest) { oldest = kv.Value.LastUsedFrame; victimSrv = kv.Key; victimKind = 0; }
            foreach (KeyValuePair<int, BgraCopyEntry> kv in _bgraCopyCache)
                if (kv.Value.LastUsedFrame < oldest) { oldest = kv.Value.LastUsedFrame; victim = kv.Key; victimKind = 1; }
            foreach (KeyValuePair<int, CachedNv12Textures> kv in _nv12SourceCache)
                if (kv.Value.LastUsedFrame < oldest) { oldest = kv.Value.LastUsedFrame; victim = kv.Key; victimKind = 2; }
            foreach (KeyValuePair<int, BgraDirectSrvEntry> kv in _bgraDirectSrvCache)
                if (kv.Value.LastUsedFrame < oldest) { oldest = kv.Value.LastUsedFrame; victim = kv.Key; victimKind = 3; }
            foreach (KeyValuePair<int, CachedUyvyTexture> kv in _uyvySourceCache)
                if (kv.Value.LastUsedFrame < oldest) { oldest = kv.Value.LastUsedFrame; victim = kv.Key; victimKind = 4; }
            // Entries used in the current or previous frame are never evicted, even when over
            // budget. With _frameStamp at 100, an oldest stamp of 98 is evicted, while an oldest
            // of 99 stops the loop.
            if (victimKind < 0 || oldest >= _frameStamp - 1) break;
            bool evicted = victimKind switch
            {
                0 => _sourceTextureCache.Remove(victimSrv, out CachedSourceTexture cachedTexture) && ReleaseEvictedSource(cachedTexture.SizeBytes, cachedTexture),
                1 => _bgraCopyCache.Remove(victim, out BgraCopyEntry copy) && ReleaseEvictedSource(copy.SizeBytes, copy),
                2 => _nv12SourceCache.Remove(victim, out CachedNv12Textures nv) && ReleaseEvictedSource(nv.SizeBytes, nv),
                3 => _bgraDirectSrvCache.Remove(victim, out BgraDirectSrvEntry direct) && ReleaseEvictedSource(direct.SizeBytes, direct),
                4 => _uyvySourceCache.Remove(victim, out CachedUyvyTexture uyvy) && ReleaseEvictedSource(uyvy.SizeBytes, uyvy),
                _ => false,
            };
            // A failed removal ends the loop, because the scan would otherwise pick the same
            // victim forever.
            if (!evicted) break;
        }
    }

    public void EndFrame()
    {
        EndFrame(true);
    }

    /// <summary>
    /// Publishes the preview by default and uses a default frame identity.
    /// </summary>
    public void EndFrame(bool publishPreview)
    {
        EndFrame(publishPreview, default);
    }

    internal void EndFrame(bool publishPreview, in PreviewFrameIdentity identity)
    {
        // Flush pending GPU submissions once per frame so successive frames never pile up queued work.
        if (_gpuSubmissionPending && _context != null) { _context.Flush(); _gpuSubmissionPending = false; }

        // Publish only when a preview consumer is active.
        bool published = false;
        // The consumer count and the callback are read with volatile semantics so that values set
        // on another thread are observed.
        if (publishPreview && _renderTarget != null && System.Threading.Volatile.Read(ref _activePreviewConsumerCount) > 0)
        {
            // Copying the delegate to a local means a concurrent unsubscribe cannot null it
            // between the check and the call.
            Action<PreviewFrameSource> presentRequested = System.Threading.Volatile.Read(ref _previewPresentRequested);
            if (presentRequested != null)
            {
                try
                {
                    presentRequested(new PreviewFrameSource(RenderTarget, identity));
                    published = true;
                }
                catch (Exception)
                {
                    // A throwing preview callback is counted rather than propagated, and
                    // FrameReleased is then not raised for this frame.
                    _frameReleaseFailures++;
                }
            }
        }
        if (published)
        {
            // FrameReleased fires only for frames that a preview consumer actually received.
            FrameReleased?.Invoke();
        }
    }
    public event Action FrameReleased;

    /// <summary>
    /// Copies the current SDR scene target into _staging and maps it for reading, which waits for
    /// the GPU copy. The result is written as tightly packed _width*4-byte rows. It returns false
    /// without copying when the device, staging texture or scene texture is missing, or when dest
    /// is too small. For 1920x1080, rowBytes is 7,680 and need is 8,294,400.
    /// </summary>
    public unsafe bool ReadBackBgra(Span<byte> dest)
    {
        ID3D11Texture2D texture = GetSdrSceneTarget(_currentSceneTarget)?.Texture;
        if (_context == null || _staging == null || texture == null) return false;
        int rowBytes = _width * 4;
        int need = rowBytes * _height;
        if (dest.Length < need) return false;
        _context.CopyResource(_staging, texture);
        MappedSubresource mapped = _context.Map(_staging, 0, MapMode.Read);
        try
        {
            int pitch = (int)mapped.RowPitch;
            // When the driver's pitch matches the packed row size, one bulk copy suffices.
            // Otherwise rows are copied one by one to drop the padding.
            if (pitch == rowBytes)
            {
                new ReadOnlySpan<byte>((void*)mapped.DataPointer, need).CopyTo(dest);
            }
            else
            {
                byte* srcBase = (byte*)mapped.DataPointer;
                fixed (byte* dstBase = &dest.GetPinnableReference())
                    for (int y = 0; y < _height; y++)
                        Buffer.MemoryCopy(srcBase + (long)y * pitch, dstBase + (long)y * rowBytes, rowBytes, rowBytes);
            }
        }
        finally { _context.Unmap(_staging, 0); }
        return true;
    }

    public CallaVia.Studio.Engine.Interfaces.Nv12ReadbackResult ConvertAndReadBackNv12(CallaVia.Studio.Engine.Interfaces.Nv12FrameRequest request)
    {
        // The conversion dispatch must be issued before the readback that consumes it.
        DispatchRgbaToNv12(request);
        return ReadBackNv12FromGpu();
    }

    public CallaVia.Studio.Engine.Interfaces.Nv12ReadbackResult ReadBackNv12FromGpu()
        => ReadBackNv12FromGpuCore(Memory<byte>.Empty);

    public CallaVia.Studio.Engine.Interfaces.Nv12ReadbackResult ReadBackNv12FromGpu(Memory<byte> destination)
    {
        // NV12 is a full-size 8-bit luma plane plus a half-height interleaved chroma plane, giving
        // 1.5 bytes per pixel. 1920x1080 needs 3,110,400 bytes. checked throws on overflow of the
        // product.
        int required = checked(_width * _height * 3) / 2;
        if (destination.Length < required)
        {
            throw new ArgumentException(
                $"NV12 readback destination has {destination.Length} bytes; {required} required.",
                nameof(destination));
        }
        // A larger destination is sliced to exactly the NV12 size before the core readback.
        return ReadBackNv12FromGpuCore(destination[..required]);
    }

    private CallaVia.Studio.Engine.Interfaces.Nv12ReadbackResult DownloadPrevious(Memory<byte> destination)
    {
        // Nothing is read while the conversion is still marked NotReady, and a missing context or
        // unset slot reports the device as unavailable.
        if (_nv12ConversionStatus == CallaVia.Studio.Engine.Interfaces.Nv12ReadbackStatus.NotReady)
            return CallaVia.Studio.Engine.Interfaces.Nv12ReadbackResult.NotReady();
        if (_context == null || _readbackSlot < 0)
            return CallaVia.Studio.Engine.Interfaces.Nv12ReadbackResult.DeviceUnavailable();

        // Slots flagged as allowing a drop are mapped with DoNotWait, so a busy GPU yields a
        // dropped frame rather than a stall.
        MapFlags mapFlags = _nv12StagingAllowsDrop[_readbackSlot] ? MapFlags.DoNotWait : MapFlags.None;
        return DownloadNv12Slot(_readbackSlot, destination, mapFlags);
    }

    private CallaVia.Studio.Engine.Interfaces.Nv12ReadbackResult DownloadNv12Slot(
        int readbackSlot, Memory<byte> destination, MapFlags mapFlags)
    {
        CallaVia.Studio.Engine.Interfaces.Nv12ReadbackResult result = DownloadNv12SlotCore(
            readbackSlot, destination, mapFlags);
        // Frame metadata is attached only for a slot index in 0..2 whose metadata generation is
        // positive.
        return readbackSlot >= 0 &&
               readbackSlot < 3 &&
               _nv12StagingMetadata[readbackSlot].Generation > 0
            ? result.WithFrameMetadata(_nv12StagingMetadata[readbackSlot])
            : result;
    }

    /// <summary>
    /// Maps a Map HRESULT to a readback status. Any non-negative value is success. WasStillDrawing,
    /// the result of a DoNotWait map on busy work, means NotReady. Removal, reset, hang and
    /// driver-internal errors mean the device is gone, and anything else faults just this frame.
    /// </summary>
    internal static CallaVia.Studio.Engine.Interfaces.Nv12ReadbackStatus ClassifyNv12ReadbackMapHResult(int hresult)
    {
        if (hresult >= 0) return CallaVia.Studio.Engine.Interfaces.Nv12ReadbackStatus.Success;
        if (hresult == Vortice.DXGI.ResultCode.WasStillDrawing.Code)
            return CallaVia.Studio.Engine.Interfaces.Nv12ReadbackStatus.NotReady;
        if (hresult == Vortice.DXGI.ResultCode.DeviceRemoved.Code ||
            hresult == Vortice.DXGI.ResultCode.DeviceReset.Code ||
            hresult == Vortice.DXGI.ResultCode.DeviceHung.Code ||
            hresult == Vortice.DXGI.ResultCode.DriverInternalError.Code)
        {
            return CallaVia.Studio.Engine.Interfaces.Nv12ReadbackStatus.DeviceUnavailable;
        }
        return CallaVia.Studio.Engine.Interfaces.Nv12ReadbackStatus.FaultedFrame;
    }

    /// <summary>
    /// NV12 output needs both the conversion compute shader and the luma output texture.
    /// </summary>
    public bool SupportsNv12Output => _rgbaToNv12CS != null && _nv12OutY != null;

    /// <summary>
    /// Acquires or shares the output transform, then allocates CPU-readable staging textures for
    /// its planes: full-size R8 luma and half-size R8G8 chroma. Integer halving turns an odd 1081
    /// into 540.
    /// </summary>
    internal OutputTransformReadbackLease AcquireOutputTransformReadback(CallaVia.Studio.Engine.Output.OutputVideoTransform outputTransform)
    {
        if (outputTransform.Hdr10Output != null)
            throw new NotSupportedException("HDR10 requires a P010 GPU output; the CPU readback contract is NV12-only.");

        ID3D11Device device = _device ?? throw new InvalidOperationException("D3D11 device is unavailable.");
        OutputTransformLease lease = AcquireOutputTransform(outputTransform);
        ID3D11Texture2D yStaging = null;
        ID3D11Texture2D uvStaging = null;
        try
        {
            yStaging = CreateOutputReadbackStaging(device, outputTransform.Width, outputTransform.Height, Format.R8_UNorm);
            uvStaging = CreateOutputReadbackStaging(device, outputTransform.Width / 2, outputTransform.Height / 2, Format.R8G8_UNorm);
            return new OutputTransformReadbackLease(this, lease, yStaging, uvStaging);
        }
        catch
        {
            uvStaging?.Dispose();
            yStaging?.Dispose();
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Staging usage with CPU read access produces textures that can only be copy targets and
    /// mapped for reading.
    /// </summary>
    private static ID3D11Texture2D CreateOutputReadbackStaging(ID3D11Device device, int width, int height, Format format)
    {
        return device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read
        });
    }

    #region Output transform RGB→NV12

    /// <summary>
    /// These return references, so assigning through them writes the fields held by _canvas.
    /// </summary>
    private ref ID3D11ShaderResourceView _nv12OutYSrv => ref _canvas.Nv12OutYSrv;
    private ref ID3D11ShaderResourceView _nv12OutUVSrv => ref _canvas.Nv12OutUVSrv;

    /// <summary>
    /// The adapter LUID is computed lazily under a lock and cached. While the device is null, the
    /// current value is returned without marking it computed, so a later call can still compute it.
    /// A failed query stores 0 and is marked computed, so it is not retried.
    /// </summary>
    public long AdapterLuid
    {
        get
        {
            using Lock.Scope adapterScope = _adapterLuidLock.EnterScope();
            if (_adapterLuidComputed || _device == null) return _adapterLuid;
            try
            {
                using IDXGIDevice dxgiDevice = ((ComObject)_device).QueryInterface<IDXGIDevice>();
                using IDXGIAdapter adapter = dxgiDevice.GetAdapter();
                _adapterLuid = (long)adapter.Description.Luid;
            }
            catch (Exception)
            {
                _adapterLuid = 0;
            }
            _adapterLuidComputed = true;
            return _adapterLuid;
        }
    }

    /// <summary>Atomically create/reference one video output-transform lease.</summary>
    internal OutputTransformLease AcquireOutputTransform(CallaVia.Studio.Engine.Output.OutputVideoTransform videoTransform)
    {
        // Creation runs inside the Enter/ExitResourceCreation bracket. The finally exits it on
        // every path, including validation throws.
        EnterResourceCreation();
        try
        {
            // Rebuilding through Create validates the transform, and the validated value is what
            // serves as the dedup key below.
            CallaVia.Studio.Engine.Output.OutputVideoTransform validated = CallaVia.Studio.Engine.Output.OutputVideoTransform.Create(
                videoTransform.Width, videoTransform.Height, videoTransform.ScaleKernel, videoTransform.ScaleFilter, videoTransform.Surface, videoTransform.Hdr10Output);
            bool hdr10 = validated.Hdr10Output != null;
            if (hdr10)
            {
                Hdr10OutputSettings scene = SceneHdr10Output;
                // HDR10 output is accepted only when the scene's HDR settings exist and match its
                // SDR white and nominal peak exactly.
                if (scene == null || validated.Hdr10Output.SdrWhiteNits != scene.SdrWhiteNits ||
                    validated.Hdr10Output.NominalPeakNits != scene.NominalPeakNits)
                {
                    throw new NotSupportedException("HDR output requires a linear HDR Program with matching white and nominal peak.");
                }
            }
            if (!hdr10 && validated.Surface != CallaVia.Studio.Core.Media.VideoSurfaceDescriptor.SdrNv12Bt709Limited)
            {
                throw new NotSupportedException(
                    $"The D3D11 output transform currently supports only {CallaVia.Studio.Core.Media.VideoSurfaceDescriptor.SdrNv12Bt709Limited}; received {validated.Surface}.");
            }
            // Size and kernel must agree both ways: a canvas-sized transform must be Bypass, and
            // Bypass must be canvas-sized.
            bool bypass = validated.Width == _width && validated.Height == _height;
            if (validated.ScaleKernel == CallaVia.Studio.Engine.Output.OutputScaleKernel.Bypass && !bypass)
                throw new ArgumentException("A bypass transform must match the compositor dimensions.", nameof(videoTransform));
            if (bypass && validated.ScaleKernel != CallaVia.Studio.Engine.Output.OutputScaleKernel.Bypass)
                throw new ArgumentException("A canvas-sized transform must use the bypass kernel.", nameof(videoTransform));
            if (_device == null || _context == null || _rtSrgbSrv == null || _rgbaToNv12CS == null ||
                (validated.ScaleKernel != CallaVia.Studio.Engine.Output.OutputScaleKernel.Bypass && ResolveOutputScaleShader(validated.ScaleKernel) == null))
            {
                throw new InvalidOperationException("The D3D11 RGB output scaling pipeline is unavailable.");
            }

            using Lock.Scope scope = _outputTransformsLock.EnterScope();
            // An equal, already admitted transform is shared by bumping its reference count.
            // checked throws rather than wrapping.
            if (_outputTransformIds.TryGetValue(validated, out int existingId))
            {
                OutputTransformEntry existing = _outputTransforms[existingId];
                existing.ReferenceCount = checked(existing.ReferenceCount + 1);
                return new OutputTransformLease(this, existingId, validated);
            }

            // Ids come from a checked pre-increment, so the first id is one more than the initial
            // counter value.
            int id = _nextOutputTransformId = checked(_nextOutputTransformId + 1);
            // The entry is stored with admission closed before its resources exist and opens only
            // after creation succeeds. It is not added to the id map until then, so lookups cannot
            // reach a half-built entry.
            OutputTransformEntry entry = new()
            {
                Id = id,
                VideoTransform = validated,
                InitialCanvasGeneration = _canvas.Sequence,
                AdmissionClosed = true
            };
            _outputTransforms.Add(id, entry);
            try
            {
                // An SDR bypass transform is read straight from the canvas, so only scaled or
                // HDR10 transforms create their own resources.
                if (hdr10 || !bypass)
                {
                    CreateOutputTransformEntry(entry);
                    Interlocked.Increment(ref _outputTransformResourceCreateCount);
                }
                entry.ReferenceCount = 1;
                entry.AdmissionClosed = false;
                _outputTransformIds.Add(validated, id);
                return new OutputTransformLease(this, id, validated);
            }
            catch (Exception original)
            {
                // Rollback disposes whatever resources were created and unregisters the id. If
                // that also fails, the entry stays in _outputTransforms.
                try
                {
                    DisposeOutputTransformEntry(entry);
                    _outputTransforms.Remove(id);
                }
                catch (Exception rollback)
                {
                    throw new AggregateException(
                        "D3D11 output-transform construction and rollback both failed; the provisional native owner remains rooted for device cleanup retry.",
                        original, rollback);
                }
                throw;
            }
        }
        finally
        {
            ExitResourceCreation();
        }
    }

    /// <summary>
    /// Builds the per-transform GPU resources, passing HDR10 transforms to
    /// CreateHdrOutputTransformEntry. The SDR path creates a typeless BGRA texture with an sRGB
    /// render target view, so rendering encodes to sRGB, and a UNorm view, so later reads see the
    /// encoded values. It also creates luma and chroma planes, each with unordered-access and
    /// shader views. Resources are assigned onto the entry as they are made, so a throw partway
    /// leaves them reachable for DisposeOutputTransformEntry.
    /// </summary>
    private void CreateOutputTransformEntry(OutputTransformEntry entry)
    {
        if (entry.VideoTransform.Hdr10Output != null)
        {
            CreateHdrOutputTransformEntry(entry);
            return;
        }

        ID3D11Device device = _device ?? throw new InvalidOperationException("D3D11 device is unavailable.");
        CallaVia.Studio.Engine.Output.OutputVideoTransform transform = entry.VideoTransform;
        entry.RgbTexture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)transform.Width, Height = (uint)transform.Height, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_Typeless,
            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        });
        // The hook runs once the first texture exists and the remaining resources are still unset.
        _testHooks?.AfterOutputTransformRgbTextureCreated();
        entry.RgbSrgbRtv = device.CreateRenderTargetView(entry.RgbTexture, new RenderTargetViewDescription
        {
            Format = Format.B8G8R8A8_UNorm_SRgb,
            ViewDimension = RenderTargetViewDimension.Texture2D
        });
        entry.RgbSrv = device.CreateShaderResourceView(entry.RgbTexture, new ShaderResourceViewDescription
        {
            Format = Format.B8G8R8A8_UNorm,
            ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
            Texture2D = new Texture2DShaderResourceView { MipLevels = 1 }
        });
        entry.YTexture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)transform.Width, Height = (uint)transform.Height, MipLevels = 1, ArraySize = 1,
            Format = Format.R8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource
        });
        entry.YUav = device.CreateUnorderedAccessView(entry.YTexture);
        entry.YSrv = device.CreateShaderResourceView(entry.YTexture);
        // Chroma uses half width and half height, matching NV12's 4:2:0 subsampling, with U and V
        // interleaved in two channels.
        entry.UvTexture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)(transform.Width / 2), Height = (uint)(transform.Height / 2), MipLevels = 1, ArraySize = 1,
            Format = Format.R8G8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource
        });
        entry.UvUav = device.CreateUnorderedAccessView(entry.UvTexture);
        entry.UvSrv = device.CreateShaderResourceView(entry.UvTexture);
        // Any null resource is treated as failure, which sends the caller into rollback.
        if (entry.RgbTexture == null || entry.RgbSrgbRtv == null || entry.RgbSrv == null ||
            entry.YTexture == null || entry.YUav == null || entry.YSrv == null ||
            entry.UvTexture == null || entry.UvUav == null || entry.UvSrv == null)
        {
            throw new InvalidOperationException("One or more D3D11 output transform resources were not created.");
        }
    }

    #endregion
}
