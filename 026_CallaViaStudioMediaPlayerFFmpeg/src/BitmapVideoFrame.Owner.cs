using SkiaSharp;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal partial class BitmapVideoFrame
{
    private readonly BitmapLeaseOwner _owner;
    private int _disposed;

    /// <summary>
    /// Takes ownership of the bitmap; when the last view is disposed it goes back to the pool, or is
    /// disposed when there is none.
    /// </summary>
    internal BitmapVideoFrame(SKBitmap bitmap, double presentationTime, Action<SKBitmap>? returnToPool = null)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        _owner = new BitmapLeaseOwner(bitmap, returnToPool!);
        PresentationTime = presentationTime;
        Width = bitmap.Width;
        Height = bitmap.Height;
    }

    /// <summary>Another view of the same lease; the caller has already retained it.</summary>
    private BitmapVideoFrame(BitmapVideoFrame source)
    {
        _owner = source._owner;
        PresentationTime = source.PresentationTime;
        Width = source.Width;
        Height = source.Height;
        IsFullRange = source.IsFullRange;
        IsBt709 = source.IsBt709;
    }

    public double PresentationTime { get; }
    public int Width { get; }
    public int Height { get; }
    public bool IsFullRange { get; set; } = true;
    public bool IsBt709 { get; set; } = true;

    private sealed partial class BitmapLeaseOwner
    {
        private SKBitmap? _bitmap;
        private int _referenceCount;
        private readonly Action<SKBitmap>? _returnToPool;
    }
}
