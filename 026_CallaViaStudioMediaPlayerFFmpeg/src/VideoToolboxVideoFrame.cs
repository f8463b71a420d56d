/*
 * Wraps a decoded FFmpeg frame with an IOSurface descriptor as reference-counted public handles.
 * Each handle points at one SharedFrame: Clone adds a handle and raises the count, and Dispose
 * lowers it, freeing the shared frame at zero. All handle state and the count change under the
 * owner's Gate lock.
 */
using System;
using FFmpeg.AutoGen;
using SkiaSharp;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;
namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Represents one public frame handle backed by a shared <see cref="AVFrame"/>.
/// Cloning adds a reference to the same decoded output;
/// each returned public handle must be disposed exactly once.
/// </summary>
internal sealed unsafe partial class VideoToolboxVideoFrame : IIosurfaceVideoFrame
{
    private VideoToolboxVideoFrame(SharedFrame owner)
    {
        _owner = owner;
        // Flags start from the surface's color description; each handle can then override its own
        // copy without affecting others.
        _isFullRange = owner.Descriptor.SurfaceDescriptor.Color.Range == VideoColorRange.Full;
        _isBt709 = owner.Descriptor.SurfaceDescriptor.Color.Matrix == VideoMatrixCoefficients.Bt709;
    }

    public double PresentationTime => _owner.PresentationTime;
    public int Width => _owner.Descriptor.Width;
    public int Height => _owner.Descriptor.Height;
    public VideoPixelFormat Format => _owner.Descriptor.SurfaceDescriptor.PixelFormat;
    public VideoSurfaceDescriptor SurfaceDescriptor => _owner.Descriptor.SurfaceDescriptor;

    public bool IsFullRange
    {
        get { lock (_owner.Gate) return _isFullRange; }
        set { lock (_owner.Gate) _isFullRange = value; }
    }

    public bool IsBt709
    {
        get { lock (_owner.Gate) return _isBt709; }
        set { lock (_owner.Gate) _isBt709 = value; }
    }

    public bool TryGetIosurface(out IosurfaceFrameDescriptor frame)
    {
        lock (_owner.Gate)
        {
            // A disposed handle yields the default descriptor and false, even while other handles
            // keep the shared frame alive.
            frame = _disposed ? default : _owner.Descriptor;
            return !_disposed;
        }
    }
    /// <summary>
    /// This frame type has no Direct3D 11 path, so this always fails.
    /// </summary>
    public bool TryGetD3D11Texture(out nint texture, out int arrayIndex) { texture = 0; arrayIndex = 0; return false; }
    public bool TryGetBitmap(out SKBitmap? bitmap)
    {
        lock (_owner.Gate) { bitmap = _disposed ? null : _owner.GetBitmap(); return bitmap != null; }
    }
    public IVideoFrame? CloneBitmap() { lock (_owner.Gate) return _disposed ? null : _owner.CloneBitmap(); }

    public IVideoFrame? Clone()
    {
        lock (_owner.Gate)
        {
            if (_disposed) return null;
            // The clone copies this handle's current flag overrides rather than re-reading the
            // descriptor.
            var clone = new VideoToolboxVideoFrame(_owner) { _isFullRange = _isFullRange, _isBt709 = _isBt709 };
            _owner.ReferenceCount = checked(_owner.ReferenceCount + 1);
            return clone;
        }
    }

    public void Dispose()
    {
        lock (_owner.Gate)
        {
            if (_disposed) return;
            _disposed = true;
            // The _disposed flag keeps each handle to one decrement; the last one frees the shared
            // frame, still under the lock.
            if (--_owner.ReferenceCount == 0) _owner.Dispose();
        }
    }

    private sealed unsafe partial class SharedFrame : IDisposable
    {
        internal IVideoFrame? CloneBitmap() { return _bitmap?.CloneBitmap(); }
        public void Dispose()
        {
            // A null _frame means the frame was already freed, so a repeat call does nothing.
            if (_frame == null) return;
            // The finally block frees the AVFrame even if the bitmap or surface release throws.
            try
            {
                _bitmap?.Dispose();
                _bitmap = null;
                if (Descriptor.NativeSurface != 0) VideoToolboxIosurfaceInterop.Release(Descriptor.NativeSurface);
            }
            finally { var frame = _frame; _frame = null; ffmpeg.av_frame_free(&frame); }
        }
    }
}
