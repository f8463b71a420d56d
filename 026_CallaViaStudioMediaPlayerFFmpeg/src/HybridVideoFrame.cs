/*
 * Combines two frames. Size, timing, format, surface, tone-map, texture and NV12 queries go to the
 * D3D11 frame, and bitmap queries go to the bitmap frame. IsFullRange and IsBt709 are stored here
 * and are not forwarded. Dispose releases both inner frames, so the hybrid owns them.
 */
using System;
using SkiaSharp;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal class HybridVideoFrame : IVideoFrame
{
    private readonly IVideoFrame _d3d11Frame;
    private readonly IVideoFrame _bitmapFrame;

    public double PresentationTime => _d3d11Frame.PresentationTime;
    public int Width => _d3d11Frame.Width;
    public int Height => _d3d11Frame.Height;
    public CallaVia.Studio.Core.Media.VideoPixelFormat Format => _d3d11Frame.Format;
    public CallaVia.Studio.Core.Media.VideoSurfaceDescriptor SurfaceDescriptor => _d3d11Frame.SurfaceDescriptor;
    public CallaVia.Studio.Core.Media.HdrToneMapParameters ToneMapParameters => _d3d11Frame.ToneMapParameters;
    public bool IsFullRange { get; set; }
    public bool IsBt709 { get; set; } = true;

    public HybridVideoFrame(IVideoFrame d3d11Frame, IVideoFrame bitmapFrame)
    {
        _d3d11Frame = d3d11Frame;
        _bitmapFrame = bitmapFrame;
    }

    public bool TryGetD3D11Texture(out IntPtr texture, out int arrayIndex)
    {
        return _d3d11Frame.TryGetD3D11Texture(out texture, out arrayIndex);
    }

    public D3D11BiPlanarPlaneViewDescriptor D3D11BiPlanarPlaneViews => _d3d11Frame.D3D11BiPlanarPlaneViews;

    public bool TryGetBitmap(out SKBitmap? bitmap)
    {
        return _bitmapFrame.TryGetBitmap(out bitmap);
    }

    public bool TryGetNv12Bytes(out byte[]? data, out int width, out int height)
    {
        return _d3d11Frame.TryGetNv12Bytes(out data, out width, out height);
    }

    /// <summary>
    /// Returns a clone of the D3D11 frame alone, not a hybrid, so the bitmap side is absent from
    /// the result. CloneBitmap likewise clones only the bitmap frame.
    /// </summary>
    public IVideoFrame Clone()
    {
        return _d3d11Frame.Clone();
    }

    public IVideoFrame CloneBitmap()
    {
        return _bitmapFrame.CloneBitmap();
    }

    public void Dispose()
    {
        _d3d11Frame.Dispose();
        _bitmapFrame.Dispose();
    }
}
