using System;
using System.Collections.Generic;
using System.Threading;
using SkiaSharp;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>
/// Video frame provider for the compositor—publishes decoded, D3D11 and CPU video frames.
/// <list type="bullet">
/// <item><description>D3D11 NV12 (ID3D11Texture2D texture): flows through as-is; renderer handles in-shader conversion.</description></item>
/// <item><description>Software NV12: copied into pinned, double-buffered byte[] storage.</description></item>
/// </list>
/// </summary>
public sealed unsafe partial class VideoFrameProvider : ICpuReadbackDemandProvider, IFrameProvider, IFrameSource, ILeasedFrameProvider, IFrameLeaseOwner, IIosurfaceFrameSourceProvider, IDmaBufFrameSourceProvider, ICudaFrameSourceProvider, IDisposable
{
    private static readonly Action NoCpuReadbackTransition = () => { };
    private CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? _bitmapFrame;
    // A bitmap read retains its own reference so a newer publication cannot
    // release the bitmap while that read is still in use.
    private CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? _bitmapReadOwner;
    private FrameData _bitmapFrameData;
    private long _frameVersion;
    private long _ptsNs;
    private int _disposeState;
    private readonly CpuReadbackDemand _cpuReadbackDemand = new();

    // SDR lane
    private byte[]? _nv12Front;
    private byte[]? _nv12Back;
    private volatile int _nv12Width;
    private volatile int _nv12Height;
    private volatile bool _hasNv12;
    private CallaVia.Studio.Core.Media.VideoSurfaceDescriptor _nv12SurfaceDescriptor;
    private long _nv12SurfaceStateVersion;

    private byte[]? _bgraBuffer;
    private volatile int _bgraWidth;
    private volatile int _bgraHeight;
    private volatile int _bgraStride;
    private volatile bool _hasBgra;
    private CallaVia.Studio.Core.Media.VideoSurfaceDescriptor _bgraSurfaceDescriptor;
    private long _bgraSurfaceStateVersion;

    // HDR lane — D3D11 texture stays on GPU
    private CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? _d3d11Frame;
    private readonly Lock _d3d11Lock = new();
    private volatile nint _d3d11Texture;
    private volatile int _d3d11ArrayIndex;
    private volatile int _d3d11Width;
    private volatile int _d3d11Height;
    private volatile nint _d3d11YView;
    private volatile nint _d3d11UvView;
    private volatile int _d3d11TextureWidth;
    private volatile int _d3d11TextureHeight;
    private CallaVia.Studio.Core.Media.VideoSurfaceDescriptor _d3d11SurfaceDescriptor;
    private CallaVia.Studio.Core.Media.HdrToneMapParameters _d3d11ToneMapParameters;
    private long _d3d11PoolGeneration;
    private long _d3d11DeviceEpoch;
    private long _d3d11Publication;
    private long _d3d11PtsNs;
    private volatile int _d3d11PlaneViewRoute;
    private volatile int _d3d11PlaneViewFallbackReason;
    private volatile bool _hasD3D11;
    public volatile bool IsBt709 = true;
    public volatile bool IsFullRange;

    private readonly Lock _frameLock = new();
    private long _nextFrameLeaseToken;
    private FrameLeaseIdentity _activeFrameLease;

    /// <summary>A clone of <c>IosurfaceFrame</c> currently borrowed through the SHM handle. Helper may legitimately hold the native frame across many calls without notifying the provider, so there is no safe point to dispose. The next publish will dispose it; shutdown frees it via <see cref="Dispose"/>.</summary>
    private IosurfaceFrameStore? _iosurfaceStore;

    /// <summary>A clone of <c>DmaBufFrame</c> currently borrowed through the SHM handle. Like IOSurface, the helper may hold the native frame across many calls without notifying the provider, so there is no safe disposal point. The next publish will dispose it; shutdown frees it via <see cref="Dispose"/></summary>
    private DmaBufFrameStore? _dmaBufStore;

    /// <summary>A clone of CUDA-backed <c>VideoFrame</c> currently borrowed through a SHM descriptor. Like IOSurface and DMA-BUF, the helper may borrow the frame across many calls without notifying this provider, so there is no safe disposal point. <see cref="Dispose"/> frees the store.</summary>
    private CudaFrameStore? _cudaStore;

    // Decoded source state. The descriptor, primary frame, metadata and
    // publication generation are replaced together under the frame lock.
    private bool _decodedIsNative;
    private CpuBiPlanarFrameDescriptor? _decodedCpuDescriptor;
    private FrameData _decodedPrimaryFrame;
    private DecodedFrameMetadata _decodedMetadata;
    private bool _decodedCpuUnavailable;

    private long _cudaPlaybackGeneration;
    private IntPtr _cudaDeviceContext;
    private bool _nativeIsDmaBuf;
    private bool _nativeIsCuda;
    private CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? _decodedFrame;
    private CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? _decodedPrimaryReadOwner;
    private CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? _decodedPreviewOwner;
    private FrameData _decodedPreviewFrame;
    private long _decodedPublication;
    private long _decodedPreviewPublication;
    private bool _decodedPreviewBorrowed;

    /// <summary>Creates a provider without CPU readback transition callbacks.</summary>
    public VideoFrameProvider()
        : this(NoCpuReadbackTransition, NoCpuReadbackTransition)
    {
    }
    public VideoFrameProvider(Action activateCpuReadback, Action deactivateCpuReadback) => _cpuReadbackDemand.Configure(activateCpuReadback, deactivateCpuReadback);
    public int ActiveCpuReadbackLeaseCount => _cpuReadbackDemand.ActiveLeaseCount;

    /// <summary>Acquires a hold which keeps CPU video readback active until it is disposed.</summary>
    public IDisposable AcquireCpuReadbackLease()
    {
        // CpuReadbackDemand may run the activate callback. Acquiring it while this thread holds
        // the frame lock would call into that callback from inside a read boundary, so the call is
        // refused.
        if (_frameLock.IsHeldByCurrentThread)
            throw new InvalidOperationException("Acquire CPU demand before entering a video frame read boundary.");
        return _cpuReadbackDemand.Acquire();
    }

    /// <summary>Publishes a retained bitmap frame. The provider takes ownership of <paramref name="clone"/>.</summary>
    public bool SetBitmapFrame(CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame clone)
    {
        System.ArgumentNullException.ThrowIfNull(clone);
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? ownedFrame = clone;
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? releasedBitmap = null;
        Exception? publicationFailure = null;
        try
        {
            if (!clone.TryGetBitmap(out var bitmap) || bitmap is null)
                return false;

            var frameData = ValidateBitmapFrame(clone, bitmap);
            using (_frameLock.EnterScope())
            {
                // A publication that arrives during a lease is rejected rather than queued. The
                // finally block then disposes the rejected clone, because ownedFrame is still set.
                if (Volatile.Read(ref _disposeState) != 0 || _activeFrameLease.IsValid) return false;
                releasedBitmap = RetireBitmapFrameCore();
                _bitmapFrame = ownedFrame;
                // ownedFrame is cleared only after the provider has adopted the frame. If anything
                // throws earlier, the finally block still disposes the caller's clone.
                ownedFrame = null;
                _bitmapFrameData = frameData;
                _hasNv12 = false;
                _hasBgra = true;
                Interlocked.Exchange(ref _ptsNs, frameData.PresentationTimestampNs);
                Interlocked.Increment(ref _frameVersion);
            }
            return true;
        }
        catch (Exception ex)
        {
            publicationFailure = ex;
            throw;
        }
        finally
        {
            // This runs outside the frame lock, so a frame's Dispose never runs while the lock is
            // held. Failures are combined with any publication exception.
            DisposeDecodedOwners(ownedFrame, releasedBitmap, priorFailure: publicationFailure);
        }
    }

    /// <summary>Validates that a bitmap describes strided sRGB BGRA storage matching its frame metadata.</summary>
    private static FrameData ValidateBitmapFrame(
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame frame,
        SKBitmap bitmap)
    {
        var info = bitmap.Info;
        var pixels = bitmap.GetPixels(out var length);
        var rowBytes = bitmap.RowBytes;
        var alphaMode = info.AlphaType switch
        {
            SKAlphaType.Opaque => CallaVia.Studio.Core.Media.VideoAlphaMode.Opaque,
            SKAlphaType.Premul => CallaVia.Studio.Core.Media.VideoAlphaMode.Premultiplied,
            SKAlphaType.Unpremul => CallaVia.Studio.Core.Media.VideoAlphaMode.Straight,
            _ => CallaVia.Studio.Core.Media.VideoAlphaMode.Unknown,
        };
        // The last row only needs Width*4 bytes, not a full stride. For example, 2 rows of width
        // 10 with a 48-byte stride need 48 + 40 = 88 bytes. The long arithmetic keeps large frames
        // from overflowing int.
        if (info.Width <= 0 || info.Height <= 0 || pixels == IntPtr.Zero ||
            info.ColorType != SKColorType.Bgra8888 ||
            alphaMode == CallaVia.Studio.Core.Media.VideoAlphaMode.Unknown ||
            info.ColorSpace is { IsSrgb: false } ||
            rowBytes < info.Width * 4L ||
            length.ToInt64() < (long)(info.Height - 1) * rowBytes + info.Width * 4L)
            throw new ArgumentException("A retained bitmap requires valid strided BGRA sRGB storage.", nameof(frame));

        var surface = CallaVia.Studio.Core.Media.VideoSurfaceDescriptor.Create(
            VideoPixelFormat.BgraPacked,
            CallaVia.Studio.Core.Media.VideoColorDescriptor.SrgbFull,
            alphaMode);
        ValidateDecodedMetadata(frame, info.Width, info.Height, surface);
        if (frame.Format != VideoPixelFormat.BgraPacked)
            throw new ArgumentException("A retained bitmap lease must describe its CPU bitmap, not a GPU primary.", nameof(frame));

        return new FrameData(
            pixels,
            info.Width,
            info.Height,
            rowBytes,
            FrameFormat.BGRA,
            GetCpuPresentationTimestamp(frame),
            surface,
            default);
    }

    /// <summary>Detaches the retained bitmap. Returns it for disposal unless an active read still owns it.</summary>
    private CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? RetireBitmapFrameCore()
    {
        // If the bitmap being retired is the one an active read still holds, it is not returned
        // for disposal. The read-owner slot keeps it alive until ReleasePreviousBitmapReadCore or
        // DisposeBitmapFrames.
        var releasedBitmap = ReferenceEquals(_bitmapFrame, _bitmapReadOwner) ? null : _bitmapFrame;
        _bitmapFrame = null;
        _bitmapFrameData = default;
        _hasBgra = false;
        return releasedBitmap;
    }

    private void ReleasePreviousBitmapReadCore()
    {
        // Read ownership passes to the current bitmap only when it is no longer the published one.
        // A read owner that is still published stays owned by _bitmapFrame and must not be
        // disposed here.
        var releasedReadOwner = ReferenceEquals(_bitmapReadOwner, _bitmapFrame) ? null : _bitmapReadOwner;
        _bitmapReadOwner = null;
        DisposeDecodedOwners(releasedReadOwner);
    }

    private bool TryGetRetainedBitmapFrame(bool retainRead, out FrameData frame)
    {
        frame = default;
        if (!_hasBgra || _bitmapFrame == null) return false;
        frame = _bitmapFrameData;
        if (retainRead)
            _bitmapReadOwner = _bitmapFrame;
        return true;
    }

    private void DisposeBitmapFrames()
    {
        var releasedBitmap = RetireBitmapFrameCore();
        // On shutdown the read owner is released as well. If it is the same object as the retired
        // bitmap, RetireBitmapFrameCore has already returned null, so it is disposed only once.
        var releasedReadOwner = _bitmapReadOwner;
        _bitmapReadOwner = null;
        DisposeDecodedOwners(releasedBitmap, releasedReadOwner);
    }

    /// <summary>Publishes a new NV12 frame.</summary>
    /// <param name="nv12Data">The backend frame owns this block while this method runs; publication copies into the inactive buffer.</param>
    /// <param name="width">NV12 frame width in pixels.</param>
    /// <param name="height">NV12 frame height in pixels.</param>
    public void SetNv12Frame(byte[] nv12Data, int width, int height, long ptsNs = 0,
        CallaVia.Studio.Core.Media.VideoSurfaceDescriptor surfaceDescriptor = default)
    {
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? releasedBitmap;
        using (_frameLock.EnterScope())
        {
            if (_activeFrameLease.IsValid) return;
            releasedBitmap = SetNv12FrameCore(nv12Data, width, height, ptsNs, surfaceDescriptor);
        }
        DisposeDecodedOwners(releasedBitmap);
    }

    private CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? SetNv12FrameCore(
        byte[] nv12Data,
        int width,
        int height,
        long ptsNs,
        CallaVia.Studio.Core.Media.VideoSurfaceDescriptor surfaceDescriptor)
    {
        if (Volatile.Read(ref _disposeState) != 0) return null;

        // Data is assumed to be NV12 4:2:0: a full-size Y plane plus a half-size interleaved UV
        // plane. For example, 1920x1080 needs 3,110,400 bytes. The int product can overflow for
        // huge sizes; the result is then non-positive and rejected.
        var bytes = width * height * 3 / 2;
        if (bytes <= 0 || bytes > nv12Data.Length) return null;

        // Both buffers are pinned so that PinnedArrayPtr addresses stay valid. A buffer is
        // reallocated only when it is too small, so a larger old buffer is reused.
        if (_nv12Back == null || _nv12Back.Length < bytes)
            _nv12Back = GC.AllocateArray<byte>(bytes, pinned: true);
        Buffer.BlockCopy(nv12Data, 0, _nv12Back, 0, bytes);

        _nv12Width = width;
        _nv12Height = height;
        PublishCpuSurfaceDescriptor(
            ref _nv12SurfaceStateVersion,
            ref _nv12SurfaceDescriptor,
            surfaceDescriptor.IsSpecified
                ? surfaceDescriptor
                : CallaVia.Studio.Core.Media.VideoSurfaceDescriptor.SdrNv12Bt709Limited);
        Interlocked.Exchange(ref _ptsNs, ptsNs);

        // Publication moves the completed back storage to the reader side without copying planes.
        var old = Interlocked.Exchange(ref _nv12Front, _nv12Back);
        // On the first publication there is no old front, so a fresh back buffer of the same size
        // is allocated.
        _nv12Back = old ?? GC.AllocateArray<byte>(bytes, pinned: true);

        _hasNv12 = true;
        // Retire any retained bitmap; an active bitmap read keeps its own reference.
        var releasedBitmap = RetireBitmapFrameCore();
        Interlocked.Increment(ref _frameVersion);
        return releasedBitmap;
    }

    /// <summary>Publishes a newly rendered BGRA frame.</summary>
    /// <param name="srcPtr">Borrowed source bitmap pixels copied before return.</param>
    /// <param name="width">Frame width in pixels.</param>
    /// <param name="height">Frame height in pixels.</param>
    /// <param name="stride">Source bitmap row pitch in bytes.</param>
    public void SetBgraFrame(IntPtr srcPtr, int width, int height, int stride, long ptsNs = 0,
        CallaVia.Studio.Core.Media.VideoSurfaceDescriptor surfaceDescriptor = default)
    {
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? releasedBitmap;
        using (_frameLock.EnterScope())
        {
            if (_activeFrameLease.IsValid) return;
            releasedBitmap = SetBgraFrameCore(srcPtr, width, height, stride, ptsNs, surfaceDescriptor);
        }
        DisposeDecodedOwners(releasedBitmap);
    }

    private unsafe CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? SetBgraFrameCore(
        IntPtr srcPtr, int width, int height, int stride, long ptsNs,
        CallaVia.Studio.Core.Media.VideoSurfaceDescriptor surfaceDescriptor)
    {
        if (Volatile.Read(ref _disposeState) != 0 || srcPtr == IntPtr.Zero)
            return null;

        // The int product stride * height must fit in memory. The source is expected to hold at
        // least that many bytes; this is not checked.
        var totalBytes = stride * height;
        if (_bgraBuffer == null || _bgraBuffer.Length < totalBytes)
            _bgraBuffer = GC.AllocateArray<byte>(totalBytes, pinned: true);

        // The array is pinned, so fixed does not move it. The same pointer that PinnedArrayPtr
        // hands out later is written here.
        fixed (byte* dst = _bgraBuffer)
            Buffer.MemoryCopy(srcPtr.ToPointer(), dst, totalBytes, totalBytes);

        _bgraWidth = width;
        _bgraHeight = height;
        _bgraStride = stride;
        PublishCpuSurfaceDescriptor(
            ref _bgraSurfaceStateVersion,
            ref _bgraSurfaceDescriptor,
            surfaceDescriptor.IsSpecified
                ? surfaceDescriptor
                : CallaVia.Studio.Core.Media.VideoSurfaceDescriptor.SdrBgra8SrgbFullPremultiplied);
        Interlocked.Exchange(ref _ptsNs, ptsNs);
        var releasedBitmap = RetireBitmapFrameCore();
        _hasNv12 = false;
        _hasBgra = true;
        Interlocked.Increment(ref _frameVersion);
        return releasedBitmap;
    }

    /// <summary>Publishes a D3D11 NV12 <c>Texture2DArray</c> slice for the HDR renderer's GPU YUV→RGB path.</summary>
    public void SetD3D11Frame(CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame clone, nint texture, int arrayIndex, int width, int height, long ptsNs = 0)
    {
        using (_frameLock.EnterScope())
        {
            // Never dispose an older bridge owner while an ILeasedFrameProvider read is
            // executing. The rejected publication is still released immediately.
            if (_activeFrameLease.IsValid) { clone.Dispose(); return; }
            SetD3D11FrameCore(clone, texture, arrayIndex, width, height, ptsNs);
        }
    }

    private void SetD3D11FrameCore(
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame clone,
        nint texture,
        int arrayIndex,
        int width,
        int height,
        long ptsNs)
    {
        // After shutdown, or when the clone's plane-view format contradicts its descriptor, the
        // clone is disposed and nothing changes. An Unknown plane-view format is accepted.
        if (Volatile.Read(ref _disposeState) != 0) { clone.Dispose(); return; }
        // SRV handles, publication identity, generation, surface/range and texture
        // dimensions are immutable together. An invalid/mismatched owner publishes nothing.
        var planeViews = clone.D3D11BiPlanarPlaneViews;
        var descriptor = clone.SurfaceDescriptor;
        if (!descriptor.IsSpecified || (planeViews.PixelFormat != VideoPixelFormat.Unknown && planeViews.PixelFormat != descriptor.PixelFormat))
        { clone.Dispose(); return; }
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? releasedClone;
        bool publication;
        using (_d3d11Lock.EnterScope())
        {
            // Dispose may legitimately run from a video callback while this thread is
            // between releasing frame serialisation and entering the D3D11 lane.
            // Never expose a new _d3d11Texture pointer after shutdown has started.
            if (Volatile.Read(ref _disposeState) != 0)
            {
                releasedClone = clone;
                publication = false;
            }
            else
            {
                // Publish the complete field group before the new owner becomes visible.
                _d3d11Width = width;
                _d3d11Height = height;
                _d3d11Texture = texture;
                _d3d11ArrayIndex = arrayIndex;
                _d3d11YView = planeViews.YView;
                _d3d11UvView = planeViews.UvView;
                _d3d11TextureWidth = planeViews.TextureWidth;
                _d3d11TextureHeight = planeViews.TextureHeight;
                _d3d11SurfaceDescriptor = descriptor;
                _d3d11ToneMapParameters = clone.ToneMapParameters;
                Interlocked.Exchange(ref _d3d11PoolGeneration, planeViews.PoolGeneration);
                Interlocked.Exchange(ref _d3d11DeviceEpoch, planeViews.DeviceEpoch);
                _d3d11PlaneViewFallbackReason = (int)planeViews.FallbackReason;
                _d3d11PlaneViewRoute = (int)planeViews.Route;
                Interlocked.Exchange(ref _ptsNs, ptsNs);
                _d3d11PtsNs = ptsNs;
                // Checked arithmetic: an exhausted publication counter throws rather than wrapping
                // round to an identity a reader may still hold.
                _d3d11Publication = checked(_d3d11Publication + 1);
                _hasD3D11 = true;

                // Only this provider's reference to the previous owner retires here.
                releasedClone = Interlocked.Exchange(ref _d3d11Frame, clone);
                publication = true;
            }
        }
        // In the disposed branch the new clone is released; in the published branch the old one
        // is.
        releasedClone?.Dispose();
        if (!publication) return;

        Interlocked.Increment(ref _frameVersion);
    }

    /// <summary>Clears the D3D11 publication and releases the provider's owning reference.</summary>
    public void ClearD3D11Frame()
    {
        // Clearing while a lease is active throws rather than retire an owner the lease may be
        // reading.
        using (_frameLock.EnterScope()) { RejectReentrantFrameRetirement(); ClearD3D11FrameCore(); }
    }

    private void ClearD3D11FrameCore()
    {
        DisposeDecodedOwners(DetachD3D11FrameCore());
    }

    private CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? DetachD3D11FrameCore()
    {
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? disposable;
        bool published;
        using (_d3d11Lock.EnterScope())
        {
            // Clearing an already empty lane must not look like a new publication.
            published = _hasD3D11 || _d3d11Texture != IntPtr.Zero || Volatile.Read(ref _d3d11Frame) != null;
            _d3d11Texture = IntPtr.Zero;
            _d3d11ArrayIndex = 0;
            _d3d11Width = 0;
            _d3d11Height = 0;
            _d3d11YView = 0;
            _d3d11UvView = 0;
            _d3d11TextureWidth = 0;
            _d3d11TextureHeight = 0;
            _d3d11SurfaceDescriptor = default;
            _d3d11ToneMapParameters = default;
            _d3d11PtsNs = 0;
            if (published)
                _d3d11Publication = checked(_d3d11Publication + 1);
            Interlocked.Exchange(ref _d3d11PoolGeneration, 0);
            Interlocked.Exchange(ref _d3d11DeviceEpoch, 0);
            _d3d11PlaneViewRoute = 0;
            _d3d11PlaneViewFallbackReason = 0;
            _hasD3D11 = false;

            disposable = Interlocked.Exchange(ref _d3d11Frame, null);
        }
        if (published)
            Interlocked.Increment(ref _frameVersion);
        // The caller disposes the detached owner, usually outside the D3D11 lock.
        return disposable;
    }

    /// <summary>Atomic texture borrow: on success the D3D11 lock stays held, so publication, clearing and disposal cannot invalidate the texture until the caller calls <see cref="ExitD3D11Read()"/>.</summary>
    public bool TryEnterD3D11Read(out nint tex, out int arrayIndex, out int w, out int h, out long ptsNs,
        out CallaVia.Studio.MediaPlayer.Interfaces.D3D11BiPlanarPlaneViewDescriptor planeViews,
        out CallaVia.Studio.Core.Media.VideoSurfaceDescriptor surfaceDescriptor,
        out CallaVia.Studio.Core.Media.HdrToneMapParameters toneMapParameters,
        out long publication)
    {
        // The lock is entered before any field is read and is kept on success. Every field in the
        // group is therefore copied from one publication, and the texture cannot be cleared or
        // replaced until ExitD3D11Read.
        _d3d11Lock.Enter();
        tex = _d3d11Texture;
        arrayIndex = _d3d11ArrayIndex;
        w = _d3d11Width;
        h = _d3d11Height;
        ptsNs = _d3d11PtsNs;
        publication = _d3d11Publication;
        surfaceDescriptor = _d3d11SurfaceDescriptor;
        toneMapParameters = _d3d11ToneMapParameters;
        planeViews = new CallaVia.Studio.MediaPlayer.Interfaces.D3D11BiPlanarPlaneViewDescriptor(
            _d3d11YView,
            _d3d11UvView,
            _d3d11TextureWidth,
            _d3d11TextureHeight,
            surfaceDescriptor.PixelFormat,
            Interlocked.Read(ref _d3d11PoolGeneration),
            Interlocked.Read(ref _d3d11DeviceEpoch),
            (CallaVia.Studio.MediaPlayer.Interfaces.D3D11BiPlanarPlaneViewRoute)_d3d11PlaneViewRoute,
            (CallaVia.Studio.MediaPlayer.Interfaces.D3D11BiPlanarPlaneViewFallbackReason)_d3d11PlaneViewFallbackReason);
        if (Volatile.Read(ref _disposeState) != 0 ||
            !_hasD3D11 ||
            tex == IntPtr.Zero ||
            w <= 0 ||
            h <= 0)
        { _d3d11Lock.Exit(); tex = IntPtr.Zero; planeViews = default; surfaceDescriptor = default; toneMapParameters = default; publication = 0; return false; }
        return true;  // held — caller MUST call ExitD3D11Read()
    }

    /// <summary>Back-compatible texture borrow without its SRV descriptor.</summary>
    public bool TryEnterD3D11Read(out nint tex, out int arrayIndex, out int w, out int h, out long ptsNs)
    {
        return TryEnterD3D11Read(out tex, out arrayIndex, out w, out h, out ptsNs, out _, out _, out _, out _);
    }

    /// <summary>Back-compatible borrow. Plane views are copied inside the D3D11 lock.</summary>
    public bool TryEnterD3D11Read(out nint tex, out int arrayIndex, out int w, out int h, out long ptsNs,
        out CallaVia.Studio.MediaPlayer.Interfaces.D3D11BiPlanarPlaneViewDescriptor planeViews)
    {
        return TryEnterD3D11Read(out tex, out arrayIndex, out w, out h, out ptsNs, out planeViews, out _, out _, out _);
    }

    public void ExitD3D11Read() => _d3d11Lock.Exit();

    /// <summary>
    /// Precedence: decoded, then D3D11, then NV12, then retained bitmap, then BGRA buffer. Each
    /// publisher clears the flags of the lanes it replaces, so only one CPU lane is normally
    /// active.
    /// </summary>
    private bool TryGetFrameCore(out FrameData frame, bool retainRead = false)
    {
        frame = default;
        if (Volatile.Read(ref _disposeState) != 0) return false;
        // A retaining read first releases the previous read's bitmap owner.
        if (retainRead)
            ReleasePreviousBitmapReadCore();

        // A decoded publication takes precedence; older D3D11 or CPU fields never shadow it.
        if (TryGetDecodedCpuFrame(preview: false, retainRead, out frame, out var hasDecodedFrame))
            return true;
        // A decoded frame that exists but cannot be read here, such as a native frame without
        // readback demand, hides every older lane instead of falling through to stale data.
        if (hasDecodedFrame)
            return false;

        // D3D11 GPU texture path
        if (_hasD3D11)
        {
            var t = _d3d11Texture;
            if (t != IntPtr.Zero)
            {
                frame = new FrameData(t, _d3d11ArrayIndex, _d3d11Width, _d3d11Height,
                    Interlocked.Read(ref _ptsNs), _d3d11SurfaceDescriptor, _d3d11ToneMapParameters);
                return true;
            }
        }

        if (_hasNv12)
        {
            var buffer = _nv12Front;
            if (buffer is { Length: > 0 })
            {
                // NV12 rows are packed, so the stride equals the width.
                frame = new FrameData(PinnedArrayPtr(buffer), _nv12Width, _nv12Height,
                    _nv12Width, FrameFormat.NV12, Interlocked.Read(ref _ptsNs), ReadCpuSurfaceDescriptor(ref _nv12SurfaceStateVersion, ref _nv12SurfaceDescriptor));
                return true;
            }
        }
        // A retained bitmap read keeps its own reference for the consumer's lifetime.
        if (TryGetRetainedBitmapFrame(retainRead, out frame))
            return true;
        if (_hasBgra && _bgraBuffer != null)
        {
            frame = new FrameData(PinnedArrayPtr(_bgraBuffer), _bgraWidth, _bgraHeight,
                _bgraStride, FrameFormat.BGRA, Interlocked.Read(ref _ptsNs), ReadCpuSurfaceDescriptor(ref _bgraSurfaceStateVersion, ref _bgraSurfaceDescriptor));
            return true;
        }
        return false;
    }

    /// <summary>Returns the same video as <see cref="TryGetFrame"/>, preferring a retained BGRA preview of a decoded source when one is available.</summary>
    public bool TryGetPreviewFrame(out FrameData frame)
    {
        using var lockScope = _frameLock.EnterScope();
        frame = default;
        return !_activeFrameLease.IsValid && TryGetPreviewFrameCore(out frame, retainRead: true);
    }

    /// <summary>
    /// Unlike TryGetFrameCore, this skips the D3D11 texture and prefers CPU BGRA over NV12, so
    /// callers receive packed pixels where possible.
    /// </summary>
    private bool TryGetPreviewFrameCore(out FrameData frame, bool retainRead = false)
    {
        frame = default;
        if (Volatile.Read(ref _disposeState) != 0) return false;
        if (retainRead)
            ReleasePreviousBitmapReadCore();
        if (TryGetDecodedCpuFrame(preview: true, retainRead, out frame, out var hasDecodedFrame))
            return true;
        if (hasDecodedFrame)
            return false;
        if (TryGetRetainedBitmapFrame(retainRead, out frame))
            return true;
        if (_hasBgra && _bgraBuffer != null)
        {
            frame = new FrameData(PinnedArrayPtr(_bgraBuffer), _bgraWidth, _bgraHeight,
                _bgraStride, FrameFormat.BGRA, Interlocked.Read(ref _ptsNs), ReadCpuSurfaceDescriptor(ref _bgraSurfaceStateVersion, ref _bgraSurfaceDescriptor));
            return true;
        }
        if (_hasNv12)
        {
            var buffer = _nv12Front;
            if (buffer is { Length: > 0 })
            {
                frame = new FrameData(PinnedArrayPtr(buffer), _nv12Width, _nv12Height,
                    _nv12Width, FrameFormat.NV12, Interlocked.Read(ref _ptsNs), ReadCpuSurfaceDescriptor(ref _nv12SurfaceStateVersion, ref _nv12SurfaceDescriptor));
                return true;
            }
        }
        return false;
    }

    /// <summary>Marks the provider disposed, shuts down CPU readback demand and releases every retained frame owner. Collected failures are rethrown after all cleanup ran.</summary>
    public void Dispose()
    {
        Exception? failure = null;
        using (_frameLock.EnterScope())
        {
            // Dispose during a lease throws before the disposed flag is set, so a later Dispose
            // can still run.
            RejectReentrantFrameRetirement();
            // A second disposal must never re-enter media shutdown or clear providers
            // which callers may have independently retired and recycled.
            if (Interlocked.Exchange(ref _disposeState, 1) != 0) return;
            // The version bump lets consumers that poll FrameVersion notice the shutdown.
            Interlocked.Increment(ref _frameVersion);
        }

        // Readback demand is shut down outside the frame lock, because its deactivate callback
        // must not run inside a read boundary.
        try { _cpuReadbackDemand.Dispose(); }
        catch (Exception ex) { failure = ex; }

        using (_frameLock.EnterScope())
        {
            // Release owning references after read-demand shutdown.
            try { ClearD3D11FrameCore(); }
            catch (Exception ex)
            {
                failure = failure == null ? ex : new AggregateException(failure, ex);
            }
            try { DisposeDecodedFrames(); }
            catch (Exception ex)
            {
                failure = failure == null ? ex : new AggregateException(failure, ex);
            }
            try
            {
                DisposeBitmapFrames();
            }
            catch (Exception ex)
            {
                failure = failure == null ? ex : new AggregateException(failure, ex);
            }
        }

        if (failure != null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Publishes a value as one seqlock read-side generation. Odd means a field copy is in progress.</summary>
    private static void PublishCpuSurfaceDescriptor(
        ref long stateVersion,
        ref CallaVia.Studio.Core.Media.VideoSurfaceDescriptor target,
        CallaVia.Studio.Core.Media.VideoSurfaceDescriptor descriptor)
    {
        // The first increment makes the version odd while the struct is copied, and the second
        // makes it even again. Writers must be serialised; the callers hold the frame lock.
        Interlocked.Increment(ref stateVersion);
        target = descriptor;
        Interlocked.Increment(ref stateVersion);
    }

    /// <summary>The address of a buffer allocated on the pinned heap, which never moves.</summary>

    private static unsafe nint PinnedArrayPtr(byte[] buffer) =>

        (nint)System.Runtime.CompilerServices.Unsafe.AsPointer(ref System.Runtime.InteropServices.MemoryMarshal.GetArrayDataReference(buffer));


    private static CallaVia.Studio.Core.Media.VideoSurfaceDescriptor ReadCpuSurfaceDescriptor(
        ref long stateVersion,
        ref CallaVia.Studio.Core.Media.VideoSurfaceDescriptor source)
    {
        while (true)
        {
            var before = Interlocked.Read(ref stateVersion);
            // Spins while a write is in progress, then keeps the copy only if the version has not
            // changed. A torn multi-field struct is never returned.
            if ((before & 1) != 0) continue;
            var descriptor = source;
            if (before == Interlocked.Read(ref stateVersion)) return descriptor;
        }
    }

    /// <summary>Frame version increments once for every new source publication.</summary>
    public long FrameVersion => Interlocked.Read(ref _frameVersion);

    /// <summary>Latest presentation timestamp in nanoseconds.</summary>
    public long PresentationTimestampNs => Interlocked.Read(ref _ptsNs);

    /// <summary>Frames are published asynchronously to composition.</summary>
    public FrameTimingMode TimingMode => FrameTimingMode.Async;

    /// <summary>Acquires an owned compositor source with stable identity and a read guard. Only one lease can be outstanding; returns false after <see cref="Dispose"/> or while another lease is active.</summary>
    public bool TryAcquireFrame(out FrameReadLease lease) => TryAcquireFrameCore(preview: false, out lease);

    public bool TryAcquirePreviewFrame(out FrameReadLease lease) => TryAcquireFrameCore(preview: true, out lease);

    /// <summary>
    /// On success the frame lock is deliberately left held and the lease owns it until
    /// ReleaseFrame. Every other path exits it in the finally block, including when the token check
    /// throws.
    /// </summary>
    private bool TryAcquireFrameCore(bool preview, out FrameReadLease lease)
    {
        lease = default;
        _frameLock.Enter();
        var acquired = false;
        try
        {
            // A disposed provider or an existing lease fails without throwing. Only one lease can
            // exist at a time.
            if (Volatile.Read(ref _disposeState) != 0 || _activeFrameLease.IsValid) return false;
            // Tokens only grow, so a released lease can never be confused with a later one.
            // Reaching long.MaxValue stops further leases instead of wrapping round to a token
            // already used.
            if (_nextFrameLeaseToken == long.MaxValue)
                throw new InvalidOperationException("Video read lease identity exhausted.");

            // These reads run with retainRead false, so the lease never retains a bitmap or
            // decoded read owner. The held frame lock keeps every publication out until release.
            if (!(preview ? TryGetPreviewFrameCore(out var frame) : TryGetFrameCore(out frame))) return false;
            var version = FrameVersion;
            // The lease identity records the frame version it read, for the lease consumer.
            var identity = new FrameLeaseIdentity(_nextFrameLeaseToken + 1, OwnerGeneration: 1, ResourceSlot: 0, ResourceGeneration: version);
            lease = FrameReadLease.CreateOwned(frame, version, this, identity);
            _nextFrameLeaseToken = identity.LeaseToken;
            _activeFrameLease = identity;
            acquired = true;
            return true;
        }
        finally
        {
            if (!acquired)
                _frameLock.Exit();
        }
    }

    void IFrameLeaseOwner.ReleaseFrame(in FrameLeaseIdentity identity) => ReleaseFrame(identity);

    public void ReleaseFrame(in FrameLeaseIdentity identity)
    {
        // Runs only on the thread that still holds the frame lock from a successful acquire, and
        // only for the exact active identity. A stale, default or foreign identity is ignored, so
        // a double release cannot exit the lock twice.
        if (!_frameLock.IsHeldByCurrentThread || !identity.IsValid || identity != _activeFrameLease) return;
        _activeFrameLease = default;
        _frameLock.Exit();
    }

    /// <summary>Simple form for external <c>Layer</c> code that has not yet adopted the new lease.</summary>
    public bool TryGetFrame(out FrameData frame)
    {
        using var lockScope = _frameLock.EnterScope();
        frame = default;
        // While a lease is active, only its owner may read; it must call ReleaseFrame.
        return !_activeFrameLease.IsValid && TryGetFrameCore(out frame, retainRead: true);
    }

    /// <summary>Throws if a clear or retirement runs while a frame read lease is active.</summary>
    private void RejectReentrantFrameRetirement()
    {
        if (_activeFrameLease.IsValid)
            throw new InvalidOperationException("Release the current video frame read before retiring its provider resources.");
    }

    /// <summary>Zero-copy IOSurface source for the current native publication, or null.</summary>
    public IIosurfaceFrameSource? IosurfaceFrameSource
    {
        get
        {
            using var lockScope = _frameLock.EnterScope();
            // An IOSurface is served only when the current decoded frame is native and neither
            // DMA-BUF nor CUDA. The store may still hold an invalidated earlier generation.
            return Volatile.Read(ref _disposeState) != 0 || _decodedFrame == null || !_decodedIsNative || _nativeIsDmaBuf || _nativeIsCuda
                ? null : _iosurfaceStore;
        }
    }

    /// <summary>Zero-copy CUDA source for the current native publication, or null.</summary>
    public ICudaFrameSource? CudaFrameSource
    {
        get
        {
            using var lockScope = _frameLock.EnterScope();
            return Volatile.Read(ref _disposeState) != 0 || _decodedFrame == null || !_nativeIsCuda
                ? null : _cudaStore;
        }
    }

    /// <summary>Zero-copy DMA-BUF source for the current native publication, or null.</summary>
    public IDmaBufFrameSource? DmaBufFrameSource
    {
        get
        {
            using var lockScope = _frameLock.EnterScope();
            return Volatile.Read(ref _disposeState) != 0 || _decodedFrame == null || !_nativeIsDmaBuf
                ? null : _dmaBufStore;
        }
    }

    /// <summary>Publishes a decoded CPU, IOSurface, DMA-BUF or CUDA video frame as the current decoded frame, replacing earlier CPU and D3D11 publications. The provider takes ownership of <paramref name="clone"/>; native transports retain a further clone in their frame store.</summary>
    public bool SetDecodedFrame(CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame clone)
    {
        System.ArgumentNullException.ThrowIfNull(clone);
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? createdOwner = null;
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? releasedFrame = null;
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? releasedD3D11 = null;
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? releasedBitmap = null;
        CallaVia.Studio.Core.Media.IosurfaceFrameStore? iosurfaceCandidate = null;
        CallaVia.Studio.Core.Media.DmaBufFrameStore? dmaBufCandidate = null;
        CallaVia.Studio.Core.Media.CudaFrameStore? cudaCandidate = null;
        Exception? publicationFailure = null;
        try
        {
        // Publishing while this thread holds a D3D11 read would need the D3D11 lock inside
        // DetachD3D11FrameCore. The call returns false instead. The finally block still disposes
        // the caller's clone.
        if (_d3d11Lock.IsHeldByCurrentThread)
            return false;

        var isDmaBuf = clone is IDmaBufVideoFrame;
        var isCuda = clone is ICudaVideoFrame;
        var isNative = clone is IIosurfaceVideoFrame;
        var isNativeTransport = isDmaBuf || isCuda || isNative;
        // Implementing more than one native interface makes the transport ambiguous, so the frame
        // is rejected before any store sees it.
        if ((isDmaBuf ? 1 : 0) + (isCuda ? 1 : 0) + (isNative ? 1 : 0) > 1)
            throw new ArgumentException("A native video publication must have one unambiguous transport.", nameof(clone));
        // A CPU publication must carry a validated bi-planar descriptor with exact
        // supported SDR or HDR10 color; native transports carry their own metadata.
        CpuBiPlanarFrameDescriptor raw = default;
        CpuBiPlanarFrameDescriptor? rawDescriptor = null;
        if (!isNativeTransport && clone is CallaVia.Studio.MediaPlayer.Interfaces.ICpuBiPlanarVideoFrame cpu &&
            cpu.TryGetCpuBiPlanarFrame(out raw))
        {
            raw.Validate();
            ValidateDecodedMetadata(clone, raw.Width, raw.Height, raw.SurfaceDescriptor);
            var descriptor = raw.SurfaceDescriptor;
            var cpuSdrMatchesFormat = clone.Format == descriptor.PixelFormat &&
                (BiPlanarSdrColorContract.IsSupported(raw.SurfaceDescriptor) ||
                 Hdr10P010ColorContract.IsSupported(descriptor));
            if (!cpuSdrMatchesFormat)
                throw new ArgumentException("A decoded CPU publication requires exact supported SDR or HDR10 bi-planar color.", nameof(clone));
            rawDescriptor = raw;
        }
        // A non-native frame with no CPU bi-planar descriptor is refused, and the finally block
        // disposes it.
        if (!isNativeTransport && rawDescriptor == null)
            return false;

        DmaBufFrameDescriptor dmaBuf = default;
        IosurfaceFrameDescriptor surface = default;
        CudaFrameDescriptor cuda = default;
        long cudaPlaybackGeneration = 0;
        if (isCuda)
        {
            var cudaOwner = (ICudaVideoFrame)clone;
            if (!cudaOwner.TryGetCudaFrame(out cuda))
                return false;
            cudaPlaybackGeneration = cudaOwner.PlaybackGeneration;
            // Playback generation 0 or negative is refused, so the stored generation never matches
            // a missing value by accident.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cudaPlaybackGeneration);
            // Reject a malformed native descriptor before the native store is published.
            cuda.Validate();
            ValidateDecodedMetadata(clone, cuda.Width, cuda.Height, cuda.SurfaceDescriptor);
            if (cuda.ToneMapParameters != clone.ToneMapParameters)
                throw new ArgumentException("CUDA metadata must retain the exact decoded tone-map parameters.", nameof(clone));
        }
        else if (isDmaBuf)
        {
            if (!((IDmaBufVideoFrame)clone).TryGetDmaBuf(out dmaBuf))
                return false;
            // Reject a malformed DMA-BUF descriptor before it becomes visible.
            dmaBuf.Validate();
            ValidateDecodedMetadata(clone, dmaBuf.Width, dmaBuf.Height, dmaBuf.SurfaceDescriptor);
        }
        else if (isNative)
        {
            if (!((IIosurfaceVideoFrame)clone).TryGetIosurface(out surface))
                return false;
            // Reject an incomplete plane descriptor before it becomes visible.
            surface.Validate();
            ValidateDecodedMetadata(clone, surface.ContentWidth, surface.ContentHeight, surface.SurfaceDescriptor);
        }

        var primaryTimestampNs = isCuda ? cuda.PresentationTimestampNs :
            isDmaBuf ? dmaBuf.PresentationTimestampNs :
            isNative ? surface.PresentationTimestampNs :
            GetCpuPresentationTimestamp(clone);
        var incomingMetadata = new DecodedFrameMetadata(
            clone.Width,
            clone.Height,
            clone.SurfaceDescriptor,
            clone.ToneMapParameters,
            primaryTimestampNs);
        // The CPU primary is built before locking. Only field assignment happens under the frame
        // lock.
        var primary = rawDescriptor.HasValue ? CreateDecodedPrimary(rawDescriptor.Value, incomingMetadata) : default;

        using (_frameLock.EnterScope())
        {
            if (Volatile.Read(ref _disposeState) != 0 || _activeFrameLease.IsValid) return false;
            // Each native store gets its own clone; the provider keeps the original clone as
            // _decodedFrame. If the store does not adopt the clone, it stays in createdOwner and
            // is disposed in the finally block.
            if (isNativeTransport) createdOwner = clone.Clone();

            if (isCuda)
            {
                // The store takes the CUDA clone only on a successful publish; otherwise
                // the clone is released with the other unadopted owners.
                var owner = createdOwner as ICudaVideoFrame;
                if (owner is null || !owner.TryGetCudaFrame(out var storedCuda) ||
                    storedCuda != cuda || owner.PlaybackGeneration != cudaPlaybackGeneration)
                    throw new InvalidOperationException("A CUDA clone must retain the exact native publication.");
                if (_cudaStore == null)
                {
                    _cudaStore = new CudaFrameStore();
                    _cudaStore.Open();
                }
                // A change of playback generation or device context retires the previous CUDA
                // generation before the new one is published, so receivers never pair old state
                // with a new context.
                if (_cudaPlaybackGeneration != cudaPlaybackGeneration ||
                    _cudaDeviceContext != cuda.DeviceContext)
                    _cudaStore.InvalidateLatest();
                if (!_cudaStore.TryPublishOwned(owner, cuda))
                    return false;
                cudaCandidate = _cudaStore;
                createdOwner = null;
                _cudaPlaybackGeneration = cudaPlaybackGeneration;
                _cudaDeviceContext = cuda.DeviceContext;
            }
            else if (isDmaBuf)
            {
                var owner = createdOwner as IDmaBufVideoFrame;
                if (owner is null || !owner.TryGetDmaBuf(out var clonedDmaBuf) || clonedDmaBuf != dmaBuf)
                    throw new InvalidOperationException("A DMA-BUF clone must retain the exact native publication.");
                if (_dmaBufStore == null)
                {
                    _dmaBufStore = new DmaBufFrameStore();
                    _dmaBufStore.Open();
                }
                if (!_dmaBufStore.TryPublishOwned(owner, dmaBuf))
                    return false;
                dmaBufCandidate = _dmaBufStore;
                createdOwner = null;
            }
            else if (isNative)
            {
                var owner = createdOwner as IIosurfaceVideoFrame;
                if (owner is null || !owner.TryGetIosurface(out var clonedSurface) || clonedSurface != surface)
                    throw new InvalidOperationException("An IOSurface clone must retain the exact native publication.");
                // Preserve the exact pooled frame until every clone and consumer reference
                // is gone, matching the DMA-BUF publication contract.
                if (_iosurfaceStore == null)
                {
                    _iosurfaceStore = new IosurfaceFrameStore();
                    _iosurfaceStore.Open();
                }
                if (!_iosurfaceStore.TryPublishOwned(owner, surface))
                    return false;
                iosurfaceCandidate = _iosurfaceStore;
                createdOwner = null;
            }

            // Under the frame lock no reader can observe a mix of the old read owner
            // and the new preview or CPU descriptor.
            if (_hasD3D11) releasedD3D11 = DetachD3D11FrameCore();
            // An old frame that a retained primary read still holds is not disposed here. The read
            // slot releases it on the next read.
            releasedFrame = ReferenceEquals(_decodedFrame, _decodedPrimaryReadOwner)
                ? null : _decodedFrame;
            _decodedFrame = clone;
            // clone is nulled once _decodedFrame owns it, so the finally block does not dispose
            // the published frame.
            clone = null!;
            _nativeIsDmaBuf = isDmaBuf;
            _nativeIsCuda = isCuda;
            _decodedIsNative = isNativeTransport;
            _decodedCpuDescriptor = rawDescriptor;
            _decodedPrimaryFrame = primary;
            _decodedMetadata = incomingMetadata;
            _decodedCpuUnavailable = false;
            releasedBitmap = RetireBitmapFrameCore();
            _hasNv12 = false;
            _hasBgra = false;
            Interlocked.Exchange(ref _ptsNs, primaryTimestampNs);
            // The decoded publication equals the frame version it produced. The preview cache
            // compares against it to detect staleness.
            _decodedPublication = Interlocked.Increment(ref _frameVersion);
            // A new publication retires the latest generation of the other native
            // stores so no receiver can arm a stale one on its next handshake.
            if (!isDmaBuf) _dmaBufStore?.InvalidateLatest();
            if (!isNative) _iosurfaceStore?.InvalidateLatest();
            if (!isCuda) _cudaStore?.InvalidateLatest();
        }

        }
        catch (Exception ex)
        {
            publicationFailure = ex;
            throw;
        }
        finally
        {
            // Every owner not adopted by this publication is released, also on failure.
            DisposeDecodedOwners(
                createdOwner, clone, releasedFrame, publicationFailure, releasedD3D11, releasedBitmap);
        }
        // Receivers are notified only after the lock is released and the publication is complete.
        iosurfaceCandidate?.NotifyFrameAvailable();
        dmaBufCandidate?.NotifyFrameAvailable();
        cudaCandidate?.NotifyFrameAvailable();
        return true;
    }

    /// <summary>Validates a publication before its decoded object becomes visible. The metadata must match the retained frame exactly.</summary>
    private static void ValidateDecodedMetadata(
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame frame,
        int width,
        int height,
        CallaVia.Studio.Core.Media.VideoSurfaceDescriptor surface)
    {
        if (width != frame.Width || height != frame.Height || surface != frame.SurfaceDescriptor)
            throw new ArgumentException("Decoded metadata must describe the exact retained video frame.", nameof(frame));
    }

    private static long GetCpuPresentationTimestamp(CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame frame)
    {
        // Seconds are converted to nanoseconds. For example, 1.5 s becomes 1,500,000,000. NaN,
        // infinity, negative values and values at or above long.MaxValue are refused before the
        // checked cast.
        var nanoseconds = frame.PresentationTime * 1_000_000_000d;
        if (!double.IsFinite(nanoseconds) || nanoseconds < 0 || nanoseconds >= long.MaxValue)
            throw new ArgumentException("A decoded CPU publication requires a finite non-negative presentation timestamp.", nameof(frame));
        return checked((long)nanoseconds);
    }

    /// <summary>Clears the decoded video frame and releases the provider's owners of it.</summary>
    public void ClearDecodedFrame()
    {
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? releasedFrame;
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? releasedPreview;
        Exception? firstFailure = null;
        using (_frameLock.EnterScope())
        {
            RejectReentrantFrameRetirement();
            // Retire native receiver generations before their source video object can be
            // reused or released by a caller.
            try { _iosurfaceStore?.InvalidateLatest(); }
            catch (Exception ex) { firstFailure = ex; }
            try { _dmaBufStore?.InvalidateLatest(); }
            catch (Exception ex) { firstFailure = firstFailure == null ? ex : new AggregateException(firstFailure, ex); }
            try { _cudaStore?.InvalidateLatest(); }
            catch (Exception ex) { firstFailure = firstFailure == null ? ex : new AggregateException(firstFailure, ex); }
            releasedFrame = _decodedFrame;
            // A preview currently borrowed by a read is kept. The next decoded read clears the
            // borrowed flag and the owner is released then.
            releasedPreview = _decodedPreviewBorrowed ? null : _decodedPreviewOwner;
            _decodedFrame = null;
            if (!_decodedPreviewBorrowed)
            {
                _decodedPreviewOwner = null;
                _decodedPreviewFrame = default;
            }
            _decodedPreviewPublication = 0;
            _decodedCpuDescriptor = null;
            _decodedPrimaryFrame = default;
            _decodedMetadata = default;
            _decodedCpuUnavailable = false;
            _decodedIsNative = false;
            _decodedPublication = 0;
            if (releasedFrame != null)
                Interlocked.Increment(ref _frameVersion);
            // If a retained primary read still holds the cleared frame, that read slot releases it
            // later.
            if (ReferenceEquals(releasedFrame, _decodedPrimaryReadOwner))
                releasedFrame = null;
        }
        DisposeDecodedOwners(releasedFrame, releasedPreview, priorFailure: firstFailure);
        if (firstFailure != null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstFailure).Throw();
    }

    /// <summary>Returns the immutable decoded CPU source whenever one exists. GPU publications copy their validated CPU descriptor once per decoded generation; old native/bitmap fields can never shadow a newly published source.</summary>
    private bool TryGetDecodedCpuFrame(bool preview, bool retainRead, out FrameData frame, out bool hasDecodedFrame)
    {
        frame = default;
        // The frame lock is re-entrant here; callers already hold it.
        using var lockScope = _frameLock.EnterScope();
        // Non-leased accessors have already reported the previous borrower inactive.
        // Retire the only borrowed preview before re-checking disposal or CPU demand.
        _decodedPreviewBorrowed = false;
        hasDecodedFrame = _decodedFrame != null;
        var releasedPrimaryReadOwner = ReferenceEquals(_decodedPrimaryReadOwner, _decodedFrame)
            ? null : _decodedPrimaryReadOwner;
        _decodedPrimaryReadOwner = null;
        if (!hasDecodedFrame)
        {
            var releasedPreviewOwner = _decodedPreviewOwner;
            _decodedPreviewOwner = null;
            _decodedPreviewFrame = default;
            DisposeDecodedOwners(releasedPrimaryReadOwner, releasedPreviewOwner);
            return false;
        }
        DisposeDecodedOwners(releasedPrimaryReadOwner);
        // Native frames need active CPU readback demand before their pixels may be touched on the
        // CPU.
        if (Volatile.Read(ref _disposeState) != 0 || (_decodedIsNative && ActiveCpuReadbackLeaseCount == 0))
            return false;

        // An owner without a validated source descriptor is not CPU-readable and
        // must not be retained as a borrowed native/GPU read result.
        if (!preview)
        {
            if (!_decodedCpuUnavailable &&
                _decodedFrame is CallaVia.Studio.MediaPlayer.Interfaces.ICpuBiPlanarVideoFrame cpuCandidate)
            {
                // For native frames the CPU descriptor is resolved lazily, once per decoded
                // publication, and cached with its primary.
                if (_decodedCpuDescriptor == null)
                {
                    ValidateDecodedCpuOwner(cpuCandidate, _decodedMetadata);
                    if (cpuCandidate.TryGetCpuBiPlanarFrame(out var owner))
                    {
                        owner.Validate();
                        var bindsDecodedPublication = owner.Width == _decodedMetadata.Width &&
                            owner.Height == _decodedMetadata.Height &&
                            owner.SurfaceDescriptor == _decodedMetadata.Surface &&
                            (BiPlanarSdrColorContract.IsSupported(owner.SurfaceDescriptor) ||
                             Hdr10P010ColorContract.IsSupported(owner.SurfaceDescriptor));
                        if (!bindsDecodedPublication)
                            throw new InvalidOperationException("CPU samples must retain the exact decoded publication metadata.");
                        var primary = CreateDecodedPrimary(owner, _decodedMetadata);
                        _decodedCpuDescriptor = owner;
                        _decodedPrimaryFrame = primary;
                    }
                    else if (_decodedIsNative && BiPlanarSdrColorContract.IsSupported(_decodedMetadata.Surface))
                    {
                        // A native SDR frame without CPU samples is served through its bitmap preview.
                        _decodedCpuUnavailable = true;
                    }
                    else
                    {
                        return false;
                    }
                }

                if (!_decodedCpuUnavailable)
                {
                    frame = _decodedPrimaryFrame;
                    if (retainRead)
                        _decodedPrimaryReadOwner = _decodedFrame;
                    return true;
                }
            }
        }

        // The cached preview is reused only when it belongs to the current decoded publication.
        if (_decodedPreviewOwner != null && _decodedPreviewPublication == _decodedPublication)
        {
            frame = _decodedPreviewFrame;
            _decodedPreviewBorrowed = retainRead;
            return true;
        }

        // Clone the decoded owner so the preview retains its own bitmap reference.
        var sharedDecodedFrame = _decodedFrame.Clone();
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? downsampledPreview = null;
        Exception? previewFailure = null;
        try
        {
        if (sharedDecodedFrame != null && _decodedFrame is CallaVia.Studio.MediaPlayer.Interfaces.ICpuBiPlanarVideoFrame)
        {
            ValidateDecodedCpuOwner(sharedDecodedFrame, _decodedMetadata);
            if (sharedDecodedFrame is not CallaVia.Studio.MediaPlayer.Interfaces.ICpuBiPlanarVideoFrame cpu ||
                !_decodedIsNative && _decodedCpuDescriptor is { } decodedCpuDescriptor &&
                    (!cpu.TryGetCpuBiPlanarFrame(out var cloneDescriptor) || cloneDescriptor != decodedCpuDescriptor))
                throw new InvalidOperationException("A CPU preview clone must retain the exact decoded primary publication.");
        }
        if (sharedDecodedFrame is null ||
            !sharedDecodedFrame.TryGetBitmap(out var bitmap) ||
            bitmap is null)
        { return false; }

        var directSample = bitmap.Width == sharedDecodedFrame.Width &&
                           bitmap.Height == sharedDecodedFrame.Height;
        if (!directSample)
        {
            // A smaller bitmap is only accepted through an independently retained
            // sRGB BGRA clone that shares the same bitmap and presentation time.
            downsampledPreview = sharedDecodedFrame.CloneBitmap();
            // A downscaled bitmap is accepted only when an independent BGRA clone wraps the very
            // same bitmap instance at the same time, so its lifetime is bound to an owner.
            directSample = downsampledPreview is not null &&
                           bitmap.Width > 0 && bitmap.Height > 0 &&
                           bitmap.Width <= sharedDecodedFrame.Width &&
                           bitmap.Height <= sharedDecodedFrame.Height &&
                           downsampledPreview.Width == bitmap.Width &&
                           downsampledPreview.Height == bitmap.Height &&
                           downsampledPreview.PresentationTime ==
                               sharedDecodedFrame.PresentationTime &&
                           downsampledPreview.Format == VideoPixelFormat.BgraPacked &&
                           downsampledPreview.TryGetBitmap(out var previewBitmap) &&
                           ReferenceEquals(bitmap, previewBitmap) &&
                           downsampledPreview.SurfaceDescriptor == CallaVia.Studio.Core.Media.VideoSurfaceDescriptor.Create(
                               VideoPixelFormat.BgraPacked,
                               CallaVia.Studio.Core.Media.VideoColorDescriptor.SrgbFull,
                               bitmap.AlphaType == SKAlphaType.Opaque
                                   ? CallaVia.Studio.Core.Media.VideoAlphaMode.Opaque
                                   : CallaVia.Studio.Core.Media.VideoAlphaMode.Premultiplied);
        }
        // Only 8-bit opaque or premultiplied sRGB BGRA pixels can be adopted as the packed preview.
        var cpuSampleDescriptor = CallaVia.Studio.Core.Media.VideoSurfaceDescriptor.Create(
            VideoPixelFormat.BgraPacked,
            CallaVia.Studio.Core.Media.VideoColorDescriptor.SrgbFull,
            bitmap.AlphaType == SKAlphaType.Opaque
                ? CallaVia.Studio.Core.Media.VideoAlphaMode.Opaque
                : CallaVia.Studio.Core.Media.VideoAlphaMode.Premultiplied);
        // Both direct and downscaled samples must be non-null 8-bit opaque or premultiplied sRGB
        // BGRA pixels. Any other sample is an error, not a miss.
        if (!directSample || bitmap.GetPixels() == IntPtr.Zero ||
            bitmap.ColorType != SKColorType.Bgra8888 ||
            bitmap.AlphaType != SKAlphaType.Opaque &&
                bitmap.AlphaType != SKAlphaType.Premul ||
            bitmap.ColorSpace is { IsSrgb: false })
        {
            throw new InvalidOperationException(
                "Decoded preview must provide full-resolution or independently retained downscaled sRGB BGRA pixels.");
        }

        frame = new FrameData(
            bitmap.GetPixels(),
            bitmap.Width,
            bitmap.Height,
            bitmap.RowBytes,
            FrameFormat.BGRA,
            Interlocked.Read(ref _ptsNs),
            cpuSampleDescriptor);
        var releasedPreview = _decodedPreviewOwner;
        _decodedPreviewOwner = sharedDecodedFrame;
        sharedDecodedFrame = null;
        _decodedPreviewFrame = frame;
        _decodedPreviewPublication = _decodedPublication;
        // The previous preview owner is replaced before disposal, so the cache never points at a
        // disposed frame.
        DisposeDecodedOwners(releasedPreview);
        _decodedPreviewBorrowed = retainRead;
        return true;

        }
        catch (Exception ex)
        {
            previewFailure = ex;
            throw;
        }
        finally
        {
            // This releases the clone and the downscale helper only when they were not adopted.
            DisposeDecodedOwners(sharedDecodedFrame, downsampledPreview,
                priorFailure: previewFailure);
        }
    }

    /// <summary>Detaches every decoded owner and disposes the native frame stores; collected failures are rethrown.</summary>
    private void DisposeDecodedFrames()
    {
        using (_frameLock.EnterScope())
        {
            var releasedNativeFrame = _decodedFrame;
            var releasedPreview = _decodedPreviewOwner;
            var releasedPrimaryReadOwner = ReferenceEquals(_decodedPrimaryReadOwner, _decodedFrame)
                ? null : _decodedPrimaryReadOwner;
            _decodedFrame = null;
            _decodedPrimaryReadOwner = null;
            _decodedCpuDescriptor = null;
            _decodedPrimaryFrame = default;
            _decodedMetadata = default;
            _decodedCpuUnavailable = false;
            _decodedIsNative = false;
            _decodedPreviewOwner = null;
            _decodedPreviewFrame = default;
            _decodedPreviewBorrowed = false;
            Exception? firstFailure = null;
            try { _iosurfaceStore?.Dispose(); }
            catch (Exception ex) { firstFailure = ex; }
            try { _dmaBufStore?.Dispose(); }
            catch (Exception ex)
            {
                firstFailure = firstFailure == null ? ex : new AggregateException(firstFailure, ex);
            }
            try { _cudaStore?.Dispose(); }
            catch (Exception ex)
            {
                firstFailure = firstFailure == null ? ex : new AggregateException(firstFailure, ex);
            }
            DisposeDecodedOwners(releasedNativeFrame, releasedPreview, releasedPrimaryReadOwner, firstFailure);
            if (firstFailure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstFailure).Throw();
        }
    }

    /// <summary>
    /// Every owner is tried even if one fails. A single failure is rethrown with its stack; a prior
    /// failure is combined with the new one.
    /// </summary>
    private static void DisposeDecodedOwners(
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? first,
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? second = null,
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? third = null,
        Exception? priorFailure = null,
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? fourth = null,
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? fifth = null)
    {
        Exception? failure = null;
        DisposeDecodedOwner(first, ref failure);
        DisposeDecodedOwner(second, ref failure);
        DisposeDecodedOwner(third, ref failure);
        DisposeDecodedOwner(fourth, ref failure);
        DisposeDecodedOwner(fifth, ref failure);

        if (failure == null)
            return;
        if (priorFailure != null)
            throw new AggregateException(priorFailure, failure);
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// This list is static and never emptied. Owners whose Dispose threw stay rooted for the life
    /// of the process.
    /// </summary>
    private static readonly List<CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame> QuarantinedDecodedFrames = new();

    private static void DisposeDecodedOwner(
        CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame? frame,
        ref Exception? failure)
    {
        if (frame == null) return;
        try { frame.Dispose(); }
        catch (Exception ex)
        {
            // A failed release may have been partial; keep the owner permanently rooted
            // instead of leaving it to finalization.
            lock (QuarantinedDecodedFrames) QuarantinedDecodedFrames.Add(frame);
            System.Diagnostics.Trace.TraceError($"Decoded owner retained permanently after failed release: {ex}");
            failure = failure == null ? ex : new AggregateException(failure, ex);
        }
    }

    private static FrameData CreateDecodedPrimary(
        CpuBiPlanarFrameDescriptor raw,
        DecodedFrameMetadata metadata)
    {
        // The P010 HDR10 format maps to P010 and every other supported format maps to NV12. The
        // timestamp and colour come from the publication metadata rather than from the raw
        // descriptor.
        return new FrameData(
            raw.DataPointer,
            raw.Width,
            raw.Height,
            raw.Stride,
            raw.SurfaceDescriptor.PixelFormat == VideoPixelFormat.SemiPlanar420P010Hdr10
                ? FrameFormat.P010
                : FrameFormat.NV12,
            metadata.PresentationTimestampNs,
            metadata.Surface,
            metadata.ToneMap);
    }

    private static void ValidateDecodedCpuOwner(CallaVia.Studio.MediaPlayer.Interfaces.IVideoFrame frame, DecodedFrameMetadata metadata)
    {
        if (frame.Width != metadata.Width || frame.Height != metadata.Height ||
            frame.SurfaceDescriptor != metadata.Surface || frame.Format != metadata.Surface.PixelFormat ||
            frame.ToneMapParameters != metadata.ToneMap)
            throw new InvalidOperationException("A CPU owner must retain the exact decoded publication metadata.");
    }

    private readonly record struct DecodedFrameMetadata(
        int Width,
        int Height,
        CallaVia.Studio.Core.Media.VideoSurfaceDescriptor Surface,
        CallaVia.Studio.Core.Media.HdrToneMapParameters ToneMap,
        long PresentationTimestampNs);
}
