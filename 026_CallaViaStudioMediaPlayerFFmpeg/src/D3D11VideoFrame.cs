/*
 * Exposes a decoded Direct3D 11 texture slice, with its surface, tone-map and plane-view
 * descriptors, and shares the native AVFrame through an atomic lease count. Dispose runs once
 * through an interlocked flag, returns this frame's plane-view pool reference, then releases one
 * lease. The last lease frees the AVFrame.
 */
using System;
using System.Threading;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>Represents a single video frame stored in a Direct3D 11 texture array or single texture.</summary>
internal partial class D3D11VideoFrame : IVideoFrame
{
    public VideoSurfaceDescriptor SurfaceDescriptor => _surfaceDescriptor;

    public HdrToneMapParameters ToneMapParameters => _toneMapParameters;

    public D3D11BiPlanarPlaneViewDescriptor D3D11BiPlanarPlaneViews => _planeViews;

    public bool TryGetD3D11Texture(out nint texture, out int arrayIndex)
    {
        texture = _decoderTexture;
        arrayIndex = _arrayIndex;
        // The outputs are always filled in, but the result is true only for a nonzero texture on a
        // frame that has not been disposed.
        return _decoderTexture != nint.Zero && Volatile.Read(ref _disposed) == 0;
    }

    public bool TryGetBitmap(out SkiaSharp.SKBitmap bitmap)
    {
        bitmap = null;
        return false;
    }

    /// <summary>Releases the plane-view reference and the owned AVFrame reference.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Exchanging to null ensures the pool reference is returned at most once, and the finally
        // releases the lease even if that throws.
        D3D11BiPlanarPlaneViewPool planeViewPool = Interlocked.Exchange(ref _planeViewPool, null!);
        try
        {
            if (planeViewPool is not null)
                planeViewPool.ReleaseFrameReference();
        }
        finally
        {
            _frameOwner.ReleaseOwnedFrame();
        }
    }

    /// <summary>
    /// The compare-exchange loop never raises a count that has reached zero, so a frame already
    /// freed cannot gain a new lease.
    /// </summary>
    private bool TryRetainOwnedFrame()
    {
        long references;
        do
        {
            references = Interlocked.Read(ref _ownedFrameReferenceCount);
            if (references <= 0)
                return false;
        } while (Interlocked.CompareExchange(ref _ownedFrameReferenceCount, references + 1, references) != references);

        return true;
    }

    private unsafe void ReleaseOwnedFrame()
    {
        long references = Interlocked.Decrement(ref _ownedFrameReferenceCount);
        // A negative count means more releases than retains, and it throws instead of freeing
        // twice.
        if (references < 0)
            throw new InvalidOperationException("D3D11 AVFrame lease reference count underflow.");
        if (references != 0)
            return;

        // The exchange means only one caller gets the pointer, so the AVFrame is freed at most
        // once.
        nint ownedRef = Interlocked.Exchange(ref _ownedFrameRef, 0);
        if (ownedRef == 0)
            return;

        AVFrame* frame = (AVFrame*)ownedRef;
        ffmpeg.av_frame_free(&frame);
    }
}
