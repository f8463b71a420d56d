/*
 * Wraps a BGRA SKBitmap as a video frame whose pixels are shared between clones through a
 * reference-counted lease owner. Each frame instance holds one reference: CloneBitmap takes
 * another through TryRetain, and Dispose gives its own back once, guarded by an interlocked
 * disposed flag. When the count reaches zero, the bitmap goes to the pool callback if one was
 * supplied, or is disposed otherwise. No D3D11 texture is ever exposed.
 */
using System;
using System.Threading;

using SkiaSharp;

using CallaVia.Studio.MediaPlayer.Interfaces;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Shares one immutable or pooled FFmpeg BGRA bitmap among all owners of a logical frame.
/// </summary>
internal partial class BitmapVideoFrame : IVideoFrame
{
    /// <summary>
    /// Owns exactly one native pixel buffer and its delayed lifetime state.
    /// </summary>
    private sealed partial class BitmapLeaseOwner
    {
        internal BitmapLeaseOwner(SKBitmap bitmap, Action<SKBitmap> returnToPool)
        {
            // The creating frame owns the first reference, so the count starts at 1 rather than 0.
            _referenceCount = 1;
            _bitmap = bitmap;
            _returnToPool = returnToPool;
        }

        internal SKBitmap? Bitmap => Volatile.Read(ref _bitmap);

        internal bool TryRetain()
        {
            while (true)
            {
                var observed = Volatile.Read(ref _referenceCount);
                // A count of zero means the bitmap has already been released, so the
                // compare-exchange loop refuses rather than bringing a returned buffer back to
                // life.
                if (observed <= 0) return false;
                if (Interlocked.CompareExchange(ref _referenceCount, observed + 1, observed) == observed)
                {
                    return true;
                }
            }
        }

        internal void Release()
        {
            var result = Interlocked.Decrement(ref _referenceCount);
            if (result < 0)
            {
                throw new InvalidOperationException("Bitmap frame lease reference count underflow.");
            }

            if (result != 0)
            {
                return;
            }
            // The exchange lets only one caller return or dispose the bitmap, and Bitmap reads
            // null from then on.
            var bitmap = Interlocked.Exchange(ref _bitmap, null);
            if (bitmap == null)
            {
                return;
            }
            if (_returnToPool is { } returnToPool)
            {
                returnToPool(bitmap);
            }
            else
            {
                bitmap.Dispose();
            }
        }
    }

    public VideoPixelFormat Format => VideoPixelFormat.Bgra8;

    public bool TryGetD3D11Texture(out IntPtr texture, out int arrayIndex)
    {
        texture = IntPtr.Zero;
        arrayIndex = 0;
        return false;
    }

    public bool TryGetBitmap(out SKBitmap? bitmap)
    {
        bitmap = Volatile.Read(ref _disposed) == 0 ? _owner.Bitmap : null;
        return bitmap != null;
    }

    public IVideoFrame? CloneBitmap()
    {
        if (Volatile.Read(ref _disposed) != 0 || !_owner.TryRetain()) return null;
        try
        {
            return new BitmapVideoFrame(this);
        }
        catch
        {
            // If constructing the clone throws, the reference just taken must be given back or the
            // bitmap would never be freed.
            _owner.Release();
            throw;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _owner.Release();
        }
    }
}
