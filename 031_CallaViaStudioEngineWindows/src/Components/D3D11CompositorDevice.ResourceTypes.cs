/*
 * Holder types for the D3D11 compositor's GPU resources: cached source textures, shared output
 * surfaces, output-transform entries and their leases, virtual-camera filter channels, clip
 * surfaces and masks, and the disposal of one canvas generation. Their Dispose methods generally
 * release shader, render-target and unordered-access views before the textures behind them. Leases
 * clear their owner reference with Interlocked.Exchange, so only the first Dispose calls back into
 * the device and later or concurrent calls do nothing. Shared entries pair an InUse counter and an
 * AdmissionClosed flag with a one-slot CleanupGate semaphore, and cache entries record a last-used
 * frame index and a byte size next to their GPU objects.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.Direct3D;
using Vortice.DXGI;
using SharpGen.Runtime;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Filters;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Compositor;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Engine.Windows.Components;

public sealed partial class D3D11CompositorDevice : IDisposable
{
    private sealed partial class CanvasGeneration : IDisposable
    {
        public void Dispose()
        {
            // Stays null while every release succeeds; each failing release adds its exception
            // here, so one bad resource does not stop the others from being tried.
            List<Exception>? failures = null;

            // Scope drawing ends before its shared backing and views retire.
            SceneDrawTarget = null;
            // The views (UAVs, RTVs, SRVs) are released before the textures they view, and the
            // textures follow from the staging copy onward.
            DisposeOutputTransformResource(ref Nv12OutYUav, null, ref failures);
            DisposeOutputTransformResource(ref Nv12OutUVUav, null, ref failures);
            DisposeOutputTransformResource(ref TransRTV_A, null, ref failures);
            DisposeOutputTransformResource(ref TransRTV_B, null, ref failures);
            DisposeOutputTransformResource(ref TransSRV_A, null, ref failures);
            DisposeOutputTransformResource(ref TransSRV_B, null, ref failures);
            DisposeOutputTransformResource(ref Nv12OutYSrv, null, ref failures);
            DisposeOutputTransformResource(ref Nv12OutUVSrv, null, ref failures);
            DisposeOutputTransformResource(ref VcamYRtv, null, ref failures);
            DisposeOutputTransformResource(ref VcamUVRtv, null, ref failures);
            DisposeOutputTransformResource(ref Staging, null, ref failures);
            DisposeOutputTransformResource(ref Nv12OutY, null, ref failures);
            DisposeOutputTransformResource(ref Nv12OutUV, null, ref failures);
            DisposeOutputTransformResource(ref TransRT_A, null, ref failures);
            DisposeOutputTransformResource(ref TransRT_B, null, ref failures);
            DisposeOutputTransformResource(ref VcamRtNv12, null, ref failures);
            DisposeOutputTransformResource(ref VcamStagingNv12, null, ref failures);
            // Both staging rings are dereferenced without a null check and indexed 0 to 2, so each
            // must exist and hold at least three slots when the generation is disposed.
            for (int index = 0; index < 3; index++)
            {
                DisposeOutputTransformResource(ref Nv12StagingYRing![index], null, ref failures);
                DisposeOutputTransformResource(ref Nv12StagingUVRing![index], null, ref failures);
            }
            DisposeOutputTransformResource(ref SpareSceneTarget, null, ref failures);
            DisposeOutputTransformResource(ref CurrentSceneTarget, null, ref failures);
            // The throw comes before the readback buffer is cleared, so after a failed retirement
            // the buffer is left as it was.
            if (failures is not null)
                throw new AggregateException("Canvas generation retirement failed; resources remain owned.", failures);
            // Reached only when no release failed; the readback buffer is then replaced with an
            // empty array.
            Nv12ReadbackBuffer = [];
        }
    }

    internal sealed class CachedNv12Textures : IDisposable
    {
        public ID3D11Texture2D? YTex;
        public ID3D11Texture2D? UVTex;
        public ID3D11ShaderResourceView? YSrv;
        public ID3D11ShaderResourceView? UVSrv;
        public int Width;                   // Sample-grid width (legacy and continuous pitch: source width; P010: width/2)
        public int Height;                  // Y 平面行数 (legacy: Height × 3/2; continuous/P010: source height)
        public int SourceStride;
        public bool HasFrame;              // 是否已消费首帧（首帧不发 CopyResource，避免时间戳 0 撞 empty sentinel）
        public long LastUsedFrame;
        public long SizeBytes;
        public VideoPixelFormat PixelFormat = VideoPixelFormat.Nv12;
        /// <summary>
        /// Starts at long.MinValue so a fresh entry does not match an ordinary frame version.
        /// </summary>
        public long FrameVersion = long.MinValue;

        /// <summary>
        /// The shader views are released before the two plane textures they were created on.
        /// </summary>
        public void Dispose()
        {
            YSrv?.Dispose();
            UVSrv?.Dispose();
            YTex?.Dispose();
            UVTex?.Dispose();
        }
    }

    internal sealed class CachedSourceTexture : IDisposable
    {
        public readonly ID3D11Texture2D Texture;          // BGRA8, (contentWidth × contentHeight) dynamic 区域
        public readonly ID3D11ShaderResourceView Srv;
        public int Width;                                // 源声明的有效宽度 = frame.Width
        public int Height;                               // 源声明的有效高度 = frame.Height
        public long FrameVersion;                        // 当前缓存内容所属帧版本（0=未上传，-1=停止）
        public float TexScaleX;                          // (float)Width / StagingWidth (JPEG等 不整数倍场景)
        public float TexScaleY;                          // (float)Height / StagingHeight
        public long LastUsedFrame;                       // LRU 队头：最后一次 CompositeFrame 使用的帧索引
        public long SizeBytes;                           //150×150×4 = 90 KB (叠层) 或 大文件 contentWidth×contentHeight×4

        public CachedSourceTexture(ID3D11Texture2D texture, ID3D11ShaderResourceView srv)
        {
            Texture = texture;
            Srv = srv;
        }

        /// <summary>
        /// Optional render-target view over the same texture, set only through an object
        /// initializer and disposed before the view and texture.
        /// </summary>
        public ID3D11RenderTargetView? RasterTarget { get; init; }

        public void Dispose()
        {
            RasterTarget?.Dispose();
            Srv.Dispose();
            Texture.Dispose();
        }
    }

    internal sealed class CachedUyvyTexture : IDisposable
    {
        public readonly ID3D11Texture2D Texture;
        public readonly ID3D11ShaderResourceView Srv;
        public int Width;
        public int Height;
        public long FrameVersion;
        public VideoSurfaceDescriptor SurfaceDescriptor;
        public long LastUsedFrame;
        public long SizeBytes;

        public CachedUyvyTexture(ID3D11Texture2D texture, ID3D11ShaderResourceView srv)
        {
            Texture = texture;
            Srv = srv;
        }

        public void Dispose()
        {
            Srv.Dispose();
            Texture.Dispose();
        }
    }

    private sealed class BgraCopyEntry : IDisposable
    {
        public readonly ID3D11Texture2D Tex;
        public readonly ID3D11ShaderResourceView Srv;
        public readonly int W, H;
        public readonly Format TextureFormat;
        public bool HasPublication;
        public long TextureEpoch;
        public long FrameVersion;
        public nint TexturePointer;
        public long LastUsedFrame;
        public readonly long SizeBytes;

        public BgraCopyEntry(ID3D11Texture2D tex, ID3D11ShaderResourceView srv, int w, int h, Format format)
        {
            Tex = tex;
            Srv = srv;
            W = w;
            H = h;
            TextureFormat = format;
            // The width is cast to long before multiplying, so the byte count is computed in 64
            // bits; for example 1920 × 1080 × 4 gives 8,294,400.
            SizeBytes = (long)w * h * 4;
        }
        public void Dispose() { Srv.Dispose(); Tex.Dispose(); }
    }

    /// <summary>
    /// Maps up to two native texture pointers to the shader views created for them, all sharing one
    /// epoch and one size.
    /// </summary>
    private sealed class BgraDirectSrvEntry : IDisposable
    {
        /// <summary>
        /// Raw pointer values used only for identity comparison; Dispose never releases them.
        /// </summary>
        private nint _texture1;
        private nint _texture2;
        private ID3D11ShaderResourceView? _srv1;
        private ID3D11ShaderResourceView? _srv2;

        public BgraDirectSrvEntry(long textureEpoch, int width, int height)
        {
            TextureEpoch = textureEpoch;
            Width = width;
            Height = height;
        }

        public int SlotCount { get; private set; }
        public int SrvCount { get; private set; }
        /// <summary>
        /// Counts only slots that received a non-null view; a 1280 × 720 entry with two views
        /// reports 2 × 1280 × 720 × 4 = 7,372,800 bytes.
        /// </summary>
        public long SizeBytes => (long)SrvCount * Width * Height * 4;
        public readonly long TextureEpoch;
        public readonly int Width, Height;
        public long LastUsedFrame;

        /// <summary>
        /// Returns true for any observed texture, even one recorded with a null view, so a caller
        /// can tell "seen, no view" apart from "never seen".
        /// </summary>
        public bool TryResolve(nint texture, out ID3D11ShaderResourceView? srv)
        {
            if (SlotCount > 0 && texture == _texture1)
            {
                srv = _srv1;
                return true;
            }
            if (SlotCount > 1 && texture == _texture2)
            {
                srv = _srv2;
                return true;
            }
            srv = null;
            return false;
        }

        /// <summary>
        /// Fills slot 1 first, then slot 2, and throws on a third texture; the return value is the
        /// byte growth, W × H × 4 for a non-null view and 0 otherwise, matching the change in
        /// SizeBytes.
        /// </summary>
        public long AddObservation(nint texture, ID3D11ShaderResourceView? srv)
        {
            if (SlotCount >= 2)
                throw new InvalidOperationException("A BGRA direct-SRV pool cannot observe more than two textures.");
            if (SlotCount == 0)
            {
                _texture1 = texture;
                _srv1 = srv;
            }
            else
            {
                _texture2 = texture;
                _srv2 = srv;
            }

            SlotCount++;
            if (srv != null)
            {
                SrvCount++;
                return (long)Width * Height * 4;
            }
            return 0;
        }

        /// <summary>
        /// Only the views are released, slot 2 first; the fields are nulled so a second Dispose
        /// does nothing more.
        /// </summary>
        public void Dispose()
        {
            _srv2?.Dispose();
            _srv2 = null;
            _srv1?.Dispose();
            _srv1 = null;
        }
    }

    /// <summary>
    /// Readonly value snapshot of BGRA transfer counters and cache sizes; as a record struct it
    /// compares field by field.
    /// </summary>
    internal readonly record struct BgraSourceTransferSnapshot(
        long IntermediateCopyCount,
        long DirectDrawCount,
        long DirectSrvCreateCount,
        long FilterCopyCount,
        long FallbackCopyCount,
        int IntermediateCacheCount,
        int DirectCacheCount,
        int DirectSrvCount,
        long DirectRetainedBytes,
        long CpuUploadCount);

    private sealed class SharedBgraEntry : IDisposable
    {
        public readonly nint Handle;
        public readonly ID3D11Texture2D Texture;
        public readonly IDXGIKeyedMutex Mutex;

        public SharedBgraEntry(nint handle, ID3D11Texture2D texture, IDXGIKeyedMutex mutex)
        {
            Handle = handle;
            Texture = texture;
            Mutex = mutex;
        }

        /// <summary>
        /// The keyed mutex is released before the texture it was taken from; Handle is left
        /// untouched here.
        /// </summary>
        public void Dispose()
        {
            Mutex.Dispose();
            Texture.Dispose();
        }
    }

    private sealed class SharedNv12Output
    {
        public ID3D11Texture2D? Texture;
        public nint Handle;
        public IDXGIKeyedMutex? Mutex;
        public ID3D11RenderTargetView? YRtv;
        public ID3D11RenderTargetView? UVRtv;
        public long CopyCount;
        public int PublicationDiagnosticCount;
        public int Width;
        public int Height;
        public VideoSurfaceDescriptor Surface;
        public int InUse;
        public bool AdmissionClosed;
        /// <summary>
        /// Initial and maximum count of 1, so at most one caller holds the cleanup gate at a time.
        /// </summary>
        public readonly SemaphoreSlim CleanupGate = new(1, 1);

        /// <summary>
        /// Both the texture and a non-zero shared handle are needed; either one alone does not
        /// count as active.
        /// </summary>
        public bool IsActive => Texture != null && Handle != IntPtr.Zero;
    }

    private sealed class OutputTransformEntry
    {
        internal HdrOutputTransformResources? HdrResources;
        /// <summary>
        /// Id and VideoTransform are required, so every object initializer creating an entry must
        /// set both.
        /// </summary>
        public required int Id;
        public required OutputVideoTransform VideoTransform;
        public long InitialCanvasGeneration;
        /// <summary>
        /// Starts at -1 rather than 0, so it differs from a generation numbered 0.
        /// </summary>
        public long LastConvertedGeneration = -1;
        public ID3D11Texture2D? RgbTexture;
        public ID3D11RenderTargetView? RgbSrgbRtv;
        public ID3D11ShaderResourceView? RgbSrv;
        public ID3D11Texture2D? YTexture;
        public ID3D11UnorderedAccessView? YUav;
        public ID3D11ShaderResourceView? YSrv;
        public ID3D11Texture2D? UvTexture;
        public ID3D11UnorderedAccessView? UvUav;
        public ID3D11ShaderResourceView? UvSrv;
        public long ConversionFailureCount;
        public int ReferenceCount;
        public int InUse;
        public bool AdmissionClosed;
        public readonly SemaphoreSlim CleanupGate = new(1, 1);
    }

    internal sealed class OutputTransformLease : IDisposable
    {
        private D3D11CompositorDevice? _owner;

        internal OutputTransformLease(
            D3D11CompositorDevice owner,
            int transformId,
            OutputVideoTransform videoTransform)
        {
            _owner = owner;
            TransformId = transformId;
            VideoTransform = videoTransform;
        }

        internal int TransformId { get; }
        internal OutputVideoTransform VideoTransform { get; }

        /// <summary>
        /// The exchange hands the owner to only one caller; an Id of 0 is never released back to
        /// the device.
        /// </summary>
        public void Dispose()
        {
            D3D11CompositorDevice? owner = Interlocked.Exchange(ref _owner, null);
            if (owner is not null && TransformId != 0)
                owner.ReleaseOutputTransform(TransformId);
        }
    }

    internal sealed class OutputTransformReadbackLease : IDisposable
    {
        private D3D11CompositorDevice? _owner;
        private readonly OutputTransformLease _transformLease;
        internal readonly ID3D11Texture2D StagingY;
        internal readonly ID3D11Texture2D StagingUv;
        internal readonly byte[] Buffer;

        internal OutputTransformReadbackLease(
            D3D11CompositorDevice owner,
            OutputTransformLease transformLease,
            ID3D11Texture2D stagingY,
            ID3D11Texture2D stagingUv)
        {
            _owner = owner;
            _transformLease = transformLease;
            StagingY = stagingY;
            StagingUv = stagingUv;
            // NV12 needs one luma byte per pixel plus half as many chroma bytes, so 1920 × 1080
            // gives 1920 × 1080 × 3 / 2 = 3,110,400 bytes; the checked product throws
            // OverflowException instead of wrapping.
            Buffer = new byte[checked(transformLease.VideoTransform.Width
                * transformLease.VideoTransform.Height * 3) / 2];
        }

        internal Nv12ReadbackResult ReadBack(Nv12FrameMetadata metadata)
        {
            // The volatile read sees a Dispose from another thread, and after disposal the result
            // is DeviceUnavailable instead of a call into the device.
            D3D11CompositorDevice? owner = Volatile.Read(ref _owner);
            return owner is null
                ? Nv12ReadbackResult.DeviceUnavailable()
                : owner.ReadBackOutputTransform(this, metadata);
        }

        internal int TransformId => _transformLease.TransformId;
        internal OutputVideoTransform VideoTransform => _transformLease.VideoTransform;

        /// <summary>
        /// Only the call that clears the owner goes on, so a second Dispose is a no-op.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _owner, null) is null)
                return;

            Exception? failure = null;
            // Every release is attempted even if an earlier one throws; the first exception is
            // kept and rethrown with its original stack trace through ExceptionDispatchInfo.
            try { StagingUv.Dispose(); } catch (Exception ex) { failure = ex; }
            try { StagingY.Dispose(); } catch (Exception ex) { failure ??= ex; }
            try { _transformLease.Dispose(); } catch (Exception ex) { failure ??= ex; }
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private sealed class VcamFilterChannel
    {
        public string ChannelId = "";
        public int W;
        public int H;
        public int SrcW;
        public int SrcH;
        public int SourceCanvasWidth;
        public int SourceCanvasHeight;
        /// <summary>
        /// Source origin starts at -1 on both axes, so a new channel does not match an origin of 0.
        /// </summary>
        public int SrcX = -1;
        public int SrcY = -1;
        public bool Flip;
        /// <summary>
        /// Chain and Dirty are volatile so a write from one thread is seen by readers on another
        /// without a lock.
        /// </summary>
        public volatile IReadOnlyList<IFilterInstance>? Chain;
        public volatile bool Dirty;
        public GpuFilterChain? FilterChain;              // BGRA 单通道输出
        public ID3D11Texture2D? RgbaTex;
        public ID3D11RenderTargetView? RgbaRtv;
        public ID3D11ShaderResourceView? RgbaSrv;
        public ID3D11Texture2D? TexY;
        public ID3D11UnorderedAccessView? YUav;
        public ID3D11ShaderResourceView? YSrv;
        public ID3D11Texture2D? TexUV;
        public ID3D11UnorderedAccessView? UVUav;
        public ID3D11ShaderResourceView? UVSrv;
        public ID3D11Texture2D? StagingY;                // per-channel persistent staging
        public ID3D11Texture2D? StagingUV;
        public bool ResourcesFailed;                      // sticky creation failure; no per-frame retry
        public bool AdmissionClosed;
        public int InUse;
        public readonly SemaphoreSlim CleanupGate = new(1, 1);
    }

    private sealed class PreviewConsumerLease : IDisposable
    {
        private D3D11CompositorDevice? _owner;
        private readonly Action<PreviewFrameSource> _callback;

        internal PreviewConsumerLease(D3D11CompositorDevice owner, Action<PreviewFrameSource> callback)
        {
            _owner = owner;
            _callback = callback;
        }

        /// <summary>
        /// Passes the stored callback back to the device once; later calls find a null owner and do
        /// nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.ReleasePreviewConsumer(_callback);
    }

    private sealed class ClipSurfaceSlots : ShapeFittedSlots<ClipSurface>
    {
        private D3D11CompositorDevice _device;
        private readonly int _pixelBytes;

        public ClipSurfaceSlots(D3D11CompositorDevice device, int bytesPerPixel)
            : base(bytesPerPixel)
        {
            _device = device;
            _pixelBytes = bytesPerPixel;
        }

        /// <summary>
        /// Retained bytes are checked before allocating, and the pressure exception leaves the
        /// caller to retire surfaces instead of growing further.
        /// </summary>
        protected override ClipSurface Create(int width, int height)
        {
            if (RequiresClipSurfaceRetirement(RetainedBytes, width, height, _pixelBytes))
                throw new ClipSurfacePressureException();
            // Each clip surface gets its own pool of one set with one surface; 4 bytes per pixel
            // selects BGRA8 and any other size selects RGBA16 float.
            D3D11RenderTargetPool owner = new(
                _device,
                "ElementClip",
                surfacesPerSet: 1,
                maxSets: 1,
                ClipSurfaceByteBudget,
                _pixelBytes == 4 ? Format.B8G8R8A8_UNorm : Format.R16G16B16A16_Float);
            try
            {
                // If the pool returns null or throws, the new pool is disposed and the exception
                // goes on, so nothing leaks; on success the ClipSurface owns the pool.
                D3D11RenderTargetPool.Entry target = owner.GetOrCreate(width, height)
                    ?? throw new InvalidOperationException("Element clip intermediate surface could not be allocated.");
                return new ClipSurface(owner, target);
            }
            catch
            {
                owner.Dispose();
                throw;
            }
        }
        protected override void Destroy(ClipSurface resource) => resource.Dispose();
    }

    /// <summary>
    /// Thrown only by Create when retained bytes would call for retirement, so callers can tell
    /// memory pressure apart from allocation failure.
    /// </summary>
    private sealed class ClipSurfacePressureException : Exception;

    private sealed class ClipSurface : IDisposable
    {
        private D3D11RenderTargetPool _owner;

        public ClipSurface(D3D11RenderTargetPool owner, D3D11RenderTargetPool.Entry target)
        {
            _owner = owner;
            Target = target;
        }

        public D3D11RenderTargetPool.Entry Target { get; }

        /// <summary>
        /// Disposing the surface disposes the whole single-entry pool it came from, not only the
        /// entry.
        /// </summary>
        public void Dispose() => _owner.Dispose();
    }

    private sealed class ClipMaskTexture : IDisposable
    {
        private ID3D11Texture2D _texture;

        public ClipMaskTexture(
            ID3D11Texture2D texture,
            ID3D11ShaderResourceView view,
            int width,
            int height,
            long bytes,
            long stamp)
        {
            _texture = texture;
            View = view;
            Bytes = bytes;
            Width = width;
            Height = height;
            Stamp = stamp;
        }

        public ID3D11ShaderResourceView View { get; }
        public long Bytes { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// Unlike the other members Stamp is a writable field, so it can be updated after
        /// construction while the view and size stay fixed.
        /// </summary>
        public long Stamp;

        /// <summary>
        /// The view is released before the texture it reads.
        /// </summary>
        public void Dispose()
        {
            View.Dispose();
            _texture.Dispose();
        }
    }

    private sealed class HdrOutputTransformResources
    {
        internal D3D11Hdr10Converter? Converter;
        internal ID3D11Texture2D? RgbTexture;
        internal ID3D11RenderTargetView? RgbTarget;
        internal D3D11Hdr10Converter.Input? Input;
        internal ID3D11Texture2D? P010Texture;
        internal D3D11Hdr10Converter.Target? Target;
        internal ID3D11ShaderResourceView? YView;
        internal ID3D11ShaderResourceView? UvView;
    }

    private sealed partial class SceneRenderTarget : IDisposable
    {
        internal SceneRenderTarget? SdrTarget;
        internal long Revision;
        /// <summary>
        /// Starts at -1 while Revision starts at 0, so the two differ on a new target.
        /// </summary>
        internal long SdrRevision = -1;

        internal SceneRenderTarget()
        {
        }
    }

}
