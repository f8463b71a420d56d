using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace CallaVia.Studio.Controls;

/// <summary>
/// The frozen screen image one colour pick samples from. The newest undisposed session is the one
/// the picker reads; disposing it releases the image.
/// </summary>
internal sealed class ColorCaptureSession : IDisposable
{
    private static ColorCaptureSession? _current;
    private readonly object _gate = new();
    private byte[]? _pixels;
    private WriteableBitmap? _image;
    private bool _disposed;

    internal ColorCaptureSession() => _current = this;

    internal static ColorCaptureSession? Current => _current;

    internal event EventHandler? FrameChanged;

    internal int Width { get; private set; }

    internal int Height { get; private set; }

    internal Bitmap? Image
    {
        get { lock (_gate) return _image; }
    }

    /// <summary>Takes a copy of one BGRA frame with the given row pitch.</summary>
    internal void SetFrame(nint data, int width, int height, int rowPitch)
    {
        var pixels = new byte[width * height * 4];
        for (var row = 0; row < height; row++)
            Marshal.Copy(data + row * rowPitch, pixels, row * width * 4, width * 4);
        var image = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var buffer = image.Lock())
        {
            for (var row = 0; row < height; row++)
                Marshal.Copy(pixels, row * width * 4, buffer.Address + row * buffer.RowBytes, width * 4);
        }
        WriteableBitmap? previous;
        lock (_gate)
        {
            if (_disposed)
            {
                image.Dispose();
                return;
            }
            previous = _image;
            _image = image;
            _pixels = pixels;
            Width = width;
            Height = height;
        }
        previous?.Dispose();
        FrameChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The colour at a pixel of the frozen image; false outside it or before a capture.</summary>
    internal bool TryGetColor(int x, int y, out Color color)
    {
        lock (_gate)
        {
            if (_pixels is null || x < 0 || y < 0 || x >= Width || y >= Height)
            {
                color = default;
                return false;
            }
            var offset = (y * Width + x) * 4;
            color = Color.FromRgb(_pixels[offset + 2], _pixels[offset + 1], _pixels[offset]);
            return true;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _image?.Dispose();
            _image = null;
            _pixels = null;
        }
        Interlocked.CompareExchange(ref _current, null, this);
    }
}
