/*
 * Keeps per-channel virtual-camera filter state on the compositor device and turns a region of the
 * SDR scene into filtered NV12 planes. Each channel lives in a lock-guarded dictionary keyed by id
 * and holds a source rectangle, an output size, a mirror flag, a filter chain and lazily created
 * GPU textures. A render first takes a lease through the InUse counter. It then draws the crop
 * into a BGRA texture, runs the filter chain and converts the result to Y and UV planes with a
 * compute shader. Those planes are either drawn into a shared output under a keyed mutex or read
 * back through staging textures for a CPU writer. Cleanup closes admission under the lock, waits
 * for all leases to return, then disposes the resources and removes the entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace CallaVia.Studio.Engine.Windows.Components;

public sealed partial class D3D11CompositorDevice : IDisposable
{
    /// <summary>
    /// Creates the channel on first use or updates its geometry. An srcW or srcH of zero or less
    /// falls back to the output size, so w=1280 with srcW=0 gives SrcW=1280. The dictionary lock is
    /// taken inside the resource-creation bracket, and both are released on every exit, including
    /// the ObjectDisposedException paths.
    /// </summary>
    public void SetVcamFilterChannel(string channelId, IReadOnlyList<CallaVia.Studio.Engine.Filters.IFilterInstance> chain, int w, int h, int srcX, int srcY, bool flip, int srcW = 0, int srcH = 0)
    {
        EnterResourceCreation();
        try
        {
            using var _ = _vcamFilterLock.EnterScope();
            if (!_vcamFilterChannels.TryGetValue(channelId, out var ch))
            {
                // A new channel records the current canvas size. RenderVcamFilterPasses later uses
                // it to scale and mirror the viewport.
                ch = new VcamFilterChannel
                {
                    ChannelId = channelId,
                    W = w,
                    H = h,
                    SrcX = srcX,
                    SrcY = srcY,
                    SrcW = srcW > 0 ? srcW : w,
                    SrcH = srcH > 0 ? srcH : h,
                    SourceCanvasWidth = _width,
                    SourceCanvasHeight = _height,
                    Flip = flip
                };
                _vcamFilterChannels[channelId] = ch;
            }
            else if (ch.W != w || ch.H != h || ch.SrcX != srcX || ch.SrcY != srcY || ch.SrcW != (srcW > 0 ? srcW : w) || ch.SrcH != (srcH > 0 ? srcH : h) || ch.Flip != flip)
            {
                // Any change of size, rectangle or flip lands here. Dirty makes the next
                // EnsureVcamFilterResources dispose and rebuild the textures at the new size, and
                // clearing ResourcesFailed lets a channel that failed before try again.
                if (ch.AdmissionClosed)
                    throw new ObjectDisposedException($"VCam filter channel '{channelId}'");
                ch.W = w;
                ch.H = h;
                ch.SrcX = srcX;
                ch.SrcY = srcY;
                ch.SrcW = srcW > 0 ? srcW : w;
                ch.SrcH = srcH > 0 ? srcH : h;
                ch.Flip = flip;
                ch.SourceCanvasWidth = _width;
                ch.SourceCanvasHeight = _height;
                ch.ResourcesFailed = false;
                ch.Dirty = true;
            }

            // Checked again because the unchanged-geometry path skips the inner check, so a
            // channel whose cleanup has started is never handed a new chain.
            if (ch.AdmissionClosed)
                throw new ObjectDisposedException($"VCam filter channel '{channelId}'");
            // A null chain and an empty chain are both stored as null, so the other methods only
            // need to test one case.
            ch.Chain = chain is { Count: > 0 } ? chain : null;
        }
        finally { ExitResourceCreation(); }
    }

    /// <summary>
    /// Меняет только цепочку фильтров уже существующего VCam-канала, не пересоздавая
    /// ресурсы канала. Возвращает <c>false</c>, если канала нет или он уже закрыт.
    /// </summary>
    public bool SetVcamFilterChain(string channelId, IReadOnlyList<CallaVia.Studio.Engine.Filters.IFilterInstance> chain)
    {
        using var _ = _vcamFilterLock.EnterScope();
        if (!_vcamFilterChannels.TryGetValue(channelId, out var ch) || ch.AdmissionClosed)
            return false;

        // Textures, geometry and Dirty are left alone, so the new chain takes effect on the next
        // render with no reallocation.
        ch.Chain = chain is { Count: > 0 } ? chain : null;
        return true;
    }

    /// <summary>
    /// Обновляет исходный прямоугольник и отражение VCam-канала без пересоздания его
    /// ресурсов. Возвращает <c>false</c>, если канала нет или он уже закрыт.
    /// </summary>
    public bool SetVcamChannelGeometry(string channelId, int srcX, int srcY, int srcW, int srcH, bool flip)
    {
        using var _ = _vcamFilterLock.EnterScope();
        if (!_vcamFilterChannels.TryGetValue(channelId, out var ch) || ch.AdmissionClosed)
            return false;

        // Unlike SetVcamFilterChannel, the values are stored exactly as given, with no fallback
        // for zero, and Dirty stays false. The textures keep their old W and H, and only the
        // viewport math in RenderVcamFilterPasses sees the new rectangle.
        ch.SrcX = srcX;
        ch.SrcY = srcY;
        ch.SrcW = srcW;
        ch.SrcH = srcH;
        // The canvas size is refreshed so the mirrored offset is computed against the canvas as it
        // is now.
        ch.SourceCanvasWidth = _width;
        ch.SourceCanvasHeight = _height;
        ch.Flip = flip;
        return true;
    }

    /// <summary>
    /// True only when the channel exists, is still admitting users and has at least one filter.
    /// </summary>
    public bool HasActiveVcamFilterChain(string channelId)
    {
        using var _ = _vcamFilterLock.EnterScope();
        return _vcamFilterChannels.TryGetValue(channelId, out var ch) &&
               !ch.AdmissionClosed &&
               ch.Chain is { Count: > 0 };
    }

    /// <summary>
    /// An unknown id returns at once. A second call for the same channel either finds the entry
    /// already gone or waits on CleanupGate and then sees that it was removed.
    /// </summary>
    public void CleanupVcamFilterChannel(string channelId)
    {
        VcamFilterChannel? ch;
        using (var _ = _vcamFilterLock.EnterScope())
        {
            if (!_vcamFilterChannels.TryGetValue(channelId, out ch))
                return;
            // Close admission first, while the channel is still reachable. Channel-local cleanup
            // then waits only for that channel's leases.
            ch.AdmissionClosed = true;
        }
        // Runs outside the lock because it spin-waits on leases, and a leased render takes this
        // same lock in RenderVcamFilterPasses. Holding the lock here would deadlock.
        CleanupVcamFilterChannelEntry(ch);
    }

    /// <summary>
    /// Every channel is closed before any is cleaned, so no channel admits new users while others
    /// are being disposed. The list is a copy, so entries can be removed from the dictionary during
    /// the loop.
    /// </summary>
    private void CleanupAllVcamFilterChannels()
    {
        List<VcamFilterChannel> channels;
        using (var _ = _vcamFilterLock.EnterScope())
        {
            channels = [.. _vcamFilterChannels.Values];
            foreach (var ch in channels)
                ch.AdmissionClosed = true;
        }
        foreach (var ch in channels)
            CleanupVcamFilterChannelEntry(ch);
    }

    private void CleanupVcamFilterChannelEntry(VcamFilterChannel channel)
    {
        // Serializes cleanups of the same channel object, so disposal and removal are done by one
        // caller at a time.
        channel.CleanupGate.Wait();
        try
        {
            // A forced/direct cleanup can race with the loop cleanup. Never dispose through a stale
            // reference or let an old cleanup remove a newer channel that reused the same id.
            using (var _ = _vcamFilterLock.EnterScope())
            {
                if (!_vcamFilterChannels.TryGetValue(channel.ChannelId, out var current) ||
                    !ReferenceEquals(current, channel))
                    return;
            }

            // AdmissionClosed was set under the same lock that TryEnterVcamFilterChannel uses to
            // increment InUse, so the count can now only fall, and this loop ends once every lease
            // is returned.
            var wait = new SpinWait();
            while (Volatile.Read(ref channel.InUse) != 0)
                wait.SpinOnce();

            // Disposal happens without the lock and after every user has left, so no render can
            // still be reading these textures.
            DisposeVcamFilterResources(channel);

            // Checked again under the lock so that only this exact object is removed from the
            // dictionary.
            using (var _ = _vcamFilterLock.EnterScope())
            {
                if (_vcamFilterChannels.TryGetValue(channel.ChannelId, out var current) &&
                    ReferenceEquals(current, channel))
                {
                    _vcamFilterChannels.Remove(channel.ChannelId);
                }
            }
        }
        finally
        {
            channel.CleanupGate.Release();
        }
    }

    /// <summary>
    /// Views are disposed before their textures, and each field is nulled. A later call, for
    /// example cleanup after a Dirty rebuild, then finds nothing left to dispose. The staging
    /// textures are included, so after a resize they are rebuilt at the new size.
    /// </summary>
    private static void DisposeVcamFilterResources(VcamFilterChannel ch)
    {
        ch.FilterChain?.Dispose(); ch.FilterChain = null;
        ch.RgbaSrv?.Dispose(); ch.RgbaSrv = null;
        ch.RgbaRtv?.Dispose(); ch.RgbaRtv = null;
        ch.RgbaTex?.Dispose(); ch.RgbaTex = null;
        ch.YSrv?.Dispose(); ch.YSrv = null;
        ch.YUav?.Dispose(); ch.YUav = null;
        ch.TexY?.Dispose(); ch.TexY = null;
        ch.UVSrv?.Dispose(); ch.UVSrv = null;
        ch.UVUav?.Dispose(); ch.UVUav = null;
        ch.TexUV?.Dispose(); ch.TexUV = null;
        ch.StagingY?.Dispose(); ch.StagingY = null;
        ch.StagingUV?.Dispose(); ch.StagingUV = null;
    }

    /// <summary>
    /// Returns a lease, or null for an absent or closed channel. Every non-null result must be
    /// paired with ExitVcamFilterChannel, and each caller in this file does that in a finally
    /// block.
    /// </summary>
    private VcamFilterChannel? TryEnterVcamFilterChannel(string channelId)
    {
        using var _ = _vcamFilterLock.EnterScope();
        if (!_vcamFilterChannels.TryGetValue(channelId, out var channel) || channel.AdmissionClosed)
            return null;
        Interlocked.Increment(ref channel.InUse);
        return channel;
    }

    private static void ExitVcamFilterChannel(VcamFilterChannel channel) =>
        Interlocked.Decrement(ref channel.InUse);

    /// <summary>
    /// The order matters. A pending Dirty rebuild is handled first, then the failure latch, then an
    /// existing texture is reused. The method runs without the lock while the caller holds a lease.
    /// </summary>
    private bool EnsureVcamFilterResources(VcamFilterChannel ch)
    {
        if (ch.Dirty) { DisposeVcamFilterResources(ch); ch.Dirty = false; }
        if (ch.ResourcesFailed) return false;
        if (ch.RgbaTex != null) return true;
        if (_device == null || ch.W <= 0 || ch.H <= 0) return false;
        try
        {
            // The BGRA texture is the render target of the crop pass and the shader input of the
            // filter chain.
            ch.RgbaTex = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)ch.W,
                Height = (uint)ch.H,
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = Vortice.Direct3D11.ResourceUsage.Default,
                BindFlags = Vortice.Direct3D11.BindFlags.RenderTarget | Vortice.Direct3D11.BindFlags.ShaderResource,
            });
            ch.RgbaRtv = _device.CreateRenderTargetView(ch.RgbaTex);
            ch.RgbaSrv = _device.CreateShaderResourceView(ch.RgbaTex);

            // A full-size single-channel luma plane. The compute shader writes it through the UAV,
            // and the SRV is read when the plane is drawn into the shared output.
            ch.TexY = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)ch.W,
                Height = (uint)ch.H,
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.R8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = Vortice.Direct3D11.ResourceUsage.Default,
                BindFlags = Vortice.Direct3D11.BindFlags.UnorderedAccess | Vortice.Direct3D11.BindFlags.ShaderResource,
            });
            ch.YUav = _device.CreateUnorderedAccessView(ch.TexY);
            ch.YSrv = _device.CreateShaderResourceView(ch.TexY);

            // Chroma is half size with integer division, so a width of 1281 gives 640 columns.
            ch.TexUV = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)(ch.W / 2),
                Height = (uint)(ch.H / 2),
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.R8G8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = Vortice.Direct3D11.ResourceUsage.Default,
                BindFlags = Vortice.Direct3D11.BindFlags.UnorderedAccess | Vortice.Direct3D11.BindFlags.ShaderResource,
            });
            ch.UVUav = _device.CreateUnorderedAccessView(ch.TexUV);
            ch.UVSrv = _device.CreateShaderResourceView(ch.TexUV);
            // The filter chain is created last, so it exists only when all textures above were
            // created.
            ch.FilterChain = new GpuFilterChain(this);
            return true;
        }
        catch (Exception ex)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("D3D11Compositor", $"vcam filter resources '{ch.ChannelId}' {ch.W}x{ch.H} failed: {ex.Message} — канал на прямом пути");
            // Anything created so far is disposed. ResourcesFailed then makes later calls return
            // false without retrying until SetVcamFilterChannel changes the geometry.
            DisposeVcamFilterResources(ch);
            ch.ResourcesFailed = true;
            return false;
        }
    }

    /// <summary>Staging-NV12 for <see cref="RenderVcamFilteredWithWriter"/>, лениво.</summary>
    private bool EnsureVcamFilterStaging(VcamFilterChannel ch)
    {
        // CPU-readable copies matching TexY and TexUV. Only the writer path creates them, on its
        // first run or after a rebuild cleared them.
        if (ch.StagingY != null && ch.StagingUV != null) return true;
        if (_device == null) return false;
        try
        {
            ch.StagingY = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)ch.W,
                Height = (uint)ch.H,
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.R8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = Vortice.Direct3D11.ResourceUsage.Staging,
                CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Read,
            });
            ch.StagingUV = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)(ch.W / 2),
                Height = (uint)(ch.H / 2),
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.R8G8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = Vortice.Direct3D11.ResourceUsage.Staging,
                CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Read,
            });
            return true;
        }
        catch (Exception ex)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("D3D11Compositor", $"vcam filter staging '{ch.ChannelId}' failed: {ex.Message} — CPU-транспорт канала недоступен");
            ch.StagingY?.Dispose(); ch.StagingY = null;
            ch.StagingUV?.Dispose(); ch.StagingUV = null;
            // A staging failure also sets ResourcesFailed, which stops EnsureVcamFilterResources,
            // and with it the shared-output path, until the geometry changes.
            ch.ResourcesFailed = true;
            return false;
        }
    }

    /// <summary>
    /// Draws the channel's source rectangle of the SDR scene (optionally mirrored) into the
    /// channel texture, runs the channel's filter chain and converts the result into the
    /// channel's NV12 planes. Shared by <see cref="RenderVcamFilteredToShared"/> and
    /// <see cref="RenderVcamFilteredWithWriter"/>.
    /// </summary>
    private bool RenderVcamFilterPasses(VcamFilterChannel ch, IReadOnlyList<CallaVia.Studio.Engine.Filters.IFilterInstance> chain)
    {
        // If any pipeline object or the scene view is missing, the method returns false before
        // touching the channel's resources.
        var srcSrv = GetOutputSdrSceneTarget()?.LinearView;
        if (_context == null || srcSrv == null || _quadVS == null || _bgraCopyPS == null || _sampler == null ||
            _rgbaToNv12CS == null)
        {
            return false;
        }
        if (!EnsureVcamFilterResources(ch)) return false;

        int srcX, srcY, srcW, srcH, sw, sh;
        bool flip;
        // The geometry is copied under the lock, so a concurrent SetVcamChannelGeometry cannot mix
        // an old rectangle with a new one in the same frame.
        using (var _ = _vcamFilterLock.EnterScope())
        {
            if (ch.AdmissionClosed)
                return false;
            srcX = ch.SrcX;
            srcY = ch.SrcY;
            srcW = ch.SrcW;
            srcH = ch.SrcH;
            flip = ch.Flip;
            sw = ch.SourceCanvasWidth;
            sh = ch.SourceCanvasHeight;
        }

        using (EnterImmediateContextScope())
        {
            BindQuadDrawState();
            _context.OMSetBlendState(null);
            try
            {
                _context.PSSetShader(_bgraCopyPS);
                _context.OMSetRenderTargets(ch.RgbaRtv!, null);
                // A negative SrcX means no crop, and the whole scene is stretched to the channel
                // size. With a crop, the viewport is scaled and shifted so the source rectangle
                // fills the target. For a 1920x1080 canvas, rectangle (480,270,960,540) and a
                // 1280x720 channel, the scale is 1.333, the viewport is (-640,-360,2560,1440), and
                // the rectangle lands on 0..1280 by 0..720.
                var cropAndMirror = srcX >= 0;
                var scaleX = cropAndMirror ? (float)ch.W / srcW : 1f;
                var scaleY = cropAndMirror ? (float)ch.H / srcH : 1f;
                var mirroredRange = cropAndMirror && flip;
                // When mirrored, the rectangle sits at the other side of the flipped scene. For
                // srcX=0 and srcW=960 on a 1920-wide canvas, the offset used is 960.
                var viewportX = mirroredRange ? sw - srcX - srcW : srcX;
                if (cropAndMirror)
                {
                    _context.RSSetViewport(
                        -viewportX * scaleX,
                        -srcY * scaleY,
                        sw * scaleX,
                        sh * scaleY,
                        0, 1);
                }
                else
                {
                    _context.RSSetViewport(0, 0, ch.W, ch.H, 0, 1);
                }
                // The flip flag picks a different constant set for the copy shader. Both the
                // cropped and the uncropped case use the same pair.
                if (flip)
                {
                    UpdateSourceCB(1f, 0f, -1f, 1f, 1f, 1f, 1f, 0f, 1f, 0f, 0f);
                }
                else
                {
                    UpdateSourceCB(0f, 0f, 1f, 1f, 1f, 1f, 1f, 0f, 1f, 0f, 0f);
                }
                _context.PSSetShaderResource(0, srcSrv);
                _context.Draw(6, 0);
            }
            finally
            {
                // The scene input and render target are unbound so the BGRA texture can serve as
                // input to the filter chain, and the alpha blend state expected by other draws is
                // restored.
                _context.PSSetShaderResource(0, null);
                _context.UnsetRenderTargets();
                _context.OMSetBlendState(_alphaBlend);
            }
        }

        // A null result from ApplyChain means no filtered output, and the unfiltered BGRA view
        // feeds the conversion instead.
        var final = ch.FilterChain!.ApplyChain(ch.RgbaSrv!, ch.W, ch.H, 1f, 1f, chain)
                    ?? ch.RgbaSrv!;

        using (EnterImmediateContextScope())
        {
            try
            {
                // Predication is cleared so the dispatch is not skipped by an earlier predicate.
                _context.UnsetRenderTargets();
                _context.SetPredication(null, false);
                _context.CSSetShader(_rgbaToNv12CS);
                _context.CSSetShaderResource(0, final);
                _context.CSSetUnorderedAccessView(0, ch.YUav!, uint.MaxValue);
                _context.CSSetUnorderedAccessView(1, ch.UVUav!, uint.MaxValue);
                // Rounds up to whole 16x16 groups. A 1280x720 channel dispatches 80x45, and a
                // width of 1281 needs 81 columns of groups.
                _context.Dispatch((uint)(ch.W + 15) / 16, (uint)(ch.H + 15) / 16, 1);
            }
            finally
            {
                // The UAVs are unbound so TexY and TexUV can later be bound as shader resources or
                // copied to staging.
                _context.CSSetShaderResource(0, null);
                _context.CSSetUnorderedAccessView(0, null, uint.MaxValue);
                _context.CSSetUnorderedAccessView(1, null, uint.MaxValue);
            }
        }
        return true;
    }

    /// <summary>
    /// Renders the channel's filtered NV12 planes into the shared VCam output under its
    /// keyed mutex and counts the copy. Does not create or dispose the shared output.
    /// </summary>
    public bool RenderVcamFilteredToShared(int id, string channelId, Action? beforePublish = null)
    {
        // Leases the shared output, and the lease is returned in the finally block even if
        // rendering throws.
        var output = TryEnterSharedOutputUse(id);
        if (output is null)
        {
            RecordVcamPublicationFailure(
                null,
                id,
                "FilteredSharedOutputAdmission",
                CallaVia.Studio.Engine.Output.GpuFrameSubmissionStatus.Failed,
                channelId: channelId);
            return false;
        }

        try
        {
            return RenderVcamFilteredToSharedInUse(output, id, channelId, beforePublish);
        }
        finally
        {
            ExitSharedOutputUse(output);
        }
    }

    private bool RenderVcamFilteredToSharedInUse(SharedNv12Output output, int id, string channelId, Action? beforePublish)
    {
        // Only this one surface descriptor is accepted. Any other is recorded as a failure before
        // any GPU work is done.
        if (output.Surface != CallaVia.Studio.Core.Media.VideoSurfaceDescriptor.SdrNv12Bt709Limited)
        {
            RecordVcamPublicationFailure(
                output, id, "FilteredSurfaceFormat", CallaVia.Studio.Engine.Output.GpuFrameSubmissionStatus.Failed,
                channelId: channelId);
            return false;
        }
        if (_context == null || !output.IsActive || output.Mutex == null ||
            output.YRtv == null || output.UVRtv == null)
        {
            RecordVcamPublicationFailure(
                output, id, "FilteredSurfaceViewsAdmission", CallaVia.Studio.Engine.Output.GpuFrameSubmissionStatus.Failed,
                channelId: channelId);
            return false;
        }
        // The channel lease is taken after the output lease and returned in the inner finally,
        // before the output lease is released.
        var channel = TryEnterVcamFilterChannel(channelId);
        if (channel is null)
        {
            RecordVcamPublicationFailure(
                output, id, "FilterChannelAdmission", CallaVia.Studio.Engine.Output.GpuFrameSubmissionStatus.Failed,
                channelId: channelId);
            return false;
        }

        try
        {
            // Chain is read without the lock, so a concurrent SetVcamFilterChain only changes
            // which list a later frame uses.
            var chain = channel.Chain;
            if (chain is null || chain.Count == 0)
            {
                RecordVcamPublicationFailure(
                    output, id, "FilterChainAdmission", CallaVia.Studio.Engine.Output.GpuFrameSubmissionStatus.Failed,
                    channelId: channelId);
                return false;
            }

            if (!RenderVcamFilterPasses(channel, chain))
            {
                RecordVcamPublicationFailure(
                    output, id, "FilterPasses", CallaVia.Studio.Engine.Output.GpuFrameSubmissionStatus.Failed,
                    channelId: channelId);
                return false;
            }

            var acquire = AcquireKeyedMutex(output.Mutex, 0, 0);
            if (acquire != 0)
            {
                // A timeout is reported as Busy. If the mutex has no native pointer, no code is
                // recorded and the status is Failed. Any other code is recorded with no status.
                int? firstCode = output.Mutex.NativePointer != IntPtr.Zero
                    ? acquire
                    : null;
                CallaVia.Studio.Engine.Output.GpuFrameSubmissionStatus? status = acquire == WaitTimeoutResult
                    ? CallaVia.Studio.Engine.Output.GpuFrameSubmissionStatus.Busy
                    : firstCode.HasValue ? null : CallaVia.Studio.Engine.Output.GpuFrameSubmissionStatus.Failed;
                RecordVcamPublicationFailure(
                    output, id,
                    firstCode.HasValue ? "FilteredAcquireKeyedMutex" : "FilteredKeyedMutexOwnerUnavailable",
                    status, firstCode, channelId: channelId);
                return false;
            }

            bool published = false;
            Exception? failure = null;
            try
            {
                using (EnterImmediateContextScope())
                {
                    BindQuadDrawState();
                    _context.OMSetBlendState(null);
                    _context.PSSetShader(_bgraCopyPS);
                    // The Y plane is drawn at the output's full size and the UV plane at half
                    // size, so the channel planes are scaled to the output's dimensions.
                    UpdateSourceCB(0f, 0f, 1f, 1f, 1f, 1f, 1f, 0f, 1f, 0f, 0f);
                    try
                    {
                        _context.OMSetRenderTargets(output.YRtv, null);
                        _context.RSSetViewport(0, 0, output.Width, output.Height, 0, 1);
                        _context.PSSetShaderResource(0, channel.YSrv!);
                        _context.Draw(6, 0);

                        _context.OMSetRenderTargets(output.UVRtv, null);
                        _context.RSSetViewport(0, 0, output.Width / 2, output.Height / 2, 0, 1);
                        _context.PSSetShaderResource(0, channel.UVSrv!);
                        _context.Draw(6, 0);
                    }
                    finally
                    {
                        _context.UnsetRenderTargets();
                        _context.PSSetShaderResource(0, null);
                    }
                }
                // beforePublish runs while the mutex is still held, so whatever it writes is in
                // place before the surface is released with key 1.
                _gpuSubmissionPending = true;
                beforePublish?.Invoke();
                output.Mutex.ReleaseSync(1);
                published = true;
                // CopyCount is counted only after a successful release.
                output.CopyCount++;
                return true;
            }
            catch (Exception ex)
            {
                // The exception is recorded and rethrown. The finally block below still returns
                // the mutex.
                failure = ex;
                RecordVcamPublicationFailure(
                    output, id, "FilteredCopyOrMetadataPublication", null, null, ex,
                    channelId: channelId);
                throw;
            }
            finally
            {
                // published stays false only when an exception escaped after the mutex was
                // acquired. The mutex is then handed back without counting a copy.
                if (!published)
                    ReleaseUnpublishedSharedOutput(output, failure, propagateFailure: true);
            }
        }
        finally
        {
            ExitVcamFilterChannel(channel);
        }
    }

    /// <summary>
    /// Renders the VCam channel through the same NV12 compute pass into the
    /// reusable staging textures and forwards the mapped planes together with the
    /// source metadata to <paramref name="writer"/>.
    /// </summary>
    public bool RenderVcamFilteredWithWriter(
        string channelId,
        CallaVia.Studio.Engine.VirtualCamera.VCamCpuFrameWriter writer,
        long ptsNs,
        CallaVia.Studio.Engine.Interfaces.Nv12FrameMetadata sourceMetadata = default)
    {
        // An unknown or closed channel returns false without rendering.
        var channel = TryEnterVcamFilterChannel(channelId);
        if (channel is null)
            return false;
        try
        {
            // The channel's own filter chain must run on the CPU staging path as well,
            // otherwise the filters would silently vanish there.
            var chain = channel.Chain ?? Array.Empty<CallaVia.Studio.Engine.Filters.IFilterInstance>();

            if (_context == null) return false;
            // No filters, no crop and no mirror: nothing for this channel to render.
            if (chain.Count == 0 && channel.SrcX < 0 && !channel.Flip) return false;
            if (!RenderVcamFilterPasses(channel, chain)) return false;

            // Staging is ensured after the passes, so a staging failure still latches
            // ResourcesFailed for later frames.
            if (!EnsureVcamFilterStaging(channel)) return false;
            // GPU copies into the CPU-readable textures. The reading Map calls below then wait
            // until these copies are complete.
            _context.CopyResource(channel.StagingY!, channel.TexY!);
            _context.CopyResource(channel.StagingUV!, channel.TexUV!);

            var mapY = _context.Map(channel.StagingY!, 0, MapMode.Read);
            // A null pointer or zero pitch counts as failure, and the plane is unmapped before
            // returning.
            if (mapY.DataPointer == IntPtr.Zero || mapY.RowPitch == 0)
            {
                _context.Unmap(channel.StagingY!, 0);
                return false;
            }
            try
            {
                var mapUV = _context.Map(channel.StagingUV!, 0, MapMode.Read);
                if (mapUV.DataPointer == IntPtr.Zero || mapUV.RowPitch == 0)
                {
                    _context.Unmap(channel.StagingUV!, 0);
                    return false;
                }
                try
                {
                    // The row pitches may exceed the plane widths. The pointers are valid only
                    // during this call, because both planes are unmapped in the finally blocks
                    // right after it.
                    return writer(mapY.DataPointer, (int)mapY.RowPitch,
                                  mapUV.DataPointer, (int)mapUV.RowPitch, ptsNs, sourceMetadata);
                }
                finally { _context.Unmap(channel.StagingUV!, 0); }
            }
            finally { _context.Unmap(channel.StagingY!, 0); }
        }
        finally
        {
            ExitVcamFilterChannel(channel);
        }
    }

    /// <summary>
    /// Ref-returning accessors alias storage on _canvas, so assigning through them writes the
    /// canvas fields directly.
    /// </summary>
    private ref ID3D11Texture2D? _vcamRtNv12 => ref _canvas.VcamRtNv12;
    private ref ID3D11Texture2D? _vcamStagingNv12 => ref _canvas.VcamStagingNv12;
    private ref ID3D11RenderTargetView? _vcamYRtv => ref _canvas.VcamYRtv;
    private ref ID3D11RenderTargetView? _vcamUVRtv => ref _canvas.VcamUVRtv;
}
