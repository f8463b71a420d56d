/*
 * Frames that expose one array slice of a decoder texture, with its surface descriptor, tone-map
 * parameters and optional plane views. The first view built from a decoded AVFrame owns that frame
 * and a count of its holders; clones point at the same owner, so the count always lives on that
 * first view however deep the cloning goes. Each view separately holds at most one frame reference
 * on a plane-view pool.
 */
using System.Threading;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal partial class D3D11VideoFrame
{
    private readonly nint _decoderTexture;
    private readonly int _arrayIndex;
    private readonly VideoSurfaceDescriptor _surfaceDescriptor;
    private readonly HdrToneMapParameters _toneMapParameters;
    private readonly D3D11BiPlanarPlaneViewDescriptor _planeViews;
    private D3D11BiPlanarPlaneViewPool _planeViewPool;
    /// <summary>The view that owns the AVFrame reference; clones share it and its count.</summary>
    private readonly D3D11VideoFrame _frameOwner;
    /// <summary>
    /// Native AVFrame pointer held as nint, with its holder count starting at one; only the owning
    /// view sets these, and clones leave their own copies at zero.
    /// </summary>
    private nint _ownedFrameRef;
    private long _ownedFrameReferenceCount;
    private int _disposed;

    /// <summary>
    /// Takes ownership of <paramref name="ownedFrame"/> and of one frame reference on
    /// <paramref name="planeViewPool"/> when it is not null.
    /// </summary>
    internal unsafe D3D11VideoFrame(
        nint texture,
        int arrayIndex,
        int width,
        int height,
        double presentationTime,
        AVFrame* ownedFrame,
        VideoSurfaceDescriptor surfaceDescriptor,
        HdrToneMapParameters toneMapParameters,
        D3D11BiPlanarPlaneViewDescriptor planeViews,
        D3D11BiPlanarPlaneViewPool? planeViewPool)
    {
        _decoderTexture = texture;
        _arrayIndex = arrayIndex;
        Width = width;
        Height = height;
        PresentationTime = presentationTime;
        _surfaceDescriptor = surfaceDescriptor;
        _toneMapParameters = toneMapParameters;
        _planeViews = planeViews;
        _planeViewPool = planeViewPool!;
        _frameOwner = this;
        _ownedFrameRef = (nint)ownedFrame;
        _ownedFrameReferenceCount = 1;
        // Derived once from the descriptor; clones copy the current values, so a later change
        // through the setters on one view does not reach the others.
        IsFullRange = surfaceDescriptor.Color.Range == VideoColorRange.Full;
        IsBt709 = surfaceDescriptor.Color.Matrix == VideoMatrixCoefficients.Bt709;
    }

    private D3D11VideoFrame(D3D11VideoFrame source, D3D11BiPlanarPlaneViewDescriptor planeViews,
        D3D11BiPlanarPlaneViewPool? planeViewPool)
    {
        _decoderTexture = source._decoderTexture;
        _arrayIndex = source._arrayIndex;
        Width = source.Width;
        Height = source.Height;
        PresentationTime = source.PresentationTime;
        _surfaceDescriptor = source._surfaceDescriptor;
        _toneMapParameters = source._toneMapParameters;
        _planeViews = planeViews;
        _planeViewPool = planeViewPool!;
        _frameOwner = source._frameOwner;
        IsFullRange = source.IsFullRange;
        IsBt709 = source.IsBt709;
    }

    public double PresentationTime { get; }
    public int Width { get; }
    public int Height { get; }
    public VideoPixelFormat Format => _surfaceDescriptor.PixelFormat;
    public bool IsFullRange { get; set; }
    public bool IsBt709 { get; set; } = true;

    /// <summary>
    /// Another view of the same decoder slice; null once the frame has been released. A clone
    /// whose pool reference cannot be taken keeps the texture but loses the direct views.
    /// </summary>
    public IVideoFrame? Clone()
    {
        // A disposed view refuses to clone; otherwise the owner must agree to retain the AVFrame,
        // which fails once the frame has been released.
        if (Volatile.Read(ref _disposed) != 0 || !_frameOwner.TryRetainOwnedFrame()) return null;
        var pool = Volatile.Read(ref _planeViewPool);
        var views = _planeViews;
        // The AVFrame stays retained even if the pool refuses: the clone then carries no pool and
        // an unavailable descriptor that keeps the pixel format, pool generation and device epoch
        // with reason ViewPoolUnavailable.
        if (pool is not null && !pool.TryAcquireFrameReference())
        {
            pool = null;
            views = D3D11BiPlanarPlaneViewDescriptor.Unavailable(_planeViews.PixelFormat,
                _planeViews.PoolGeneration, _planeViews.DeviceEpoch,
                D3D11BiPlanarPlaneViewFallbackReason.ViewPoolUnavailable);
        }
        return new D3D11VideoFrame(this, views, pool);
    }
}
