// Stand-in for the FlashCap camera capture library (not served here): format and frame types only.
namespace FlashCap;

public enum PixelFormats
{
    Unknown,
    RGB24,
    RGB32,
    ARGB32,
    UYVY,
    YUYV,
}

public sealed class VideoCharacteristics(PixelFormats pixelFormat, int width, int height, double framesPerSecond)
{
    public PixelFormats PixelFormat { get; } = pixelFormat;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public double FramesPerSecond { get; } = framesPerSecond;
}

public sealed class PixelBuffer
{
    private readonly ArraySegment<byte> _image;

    internal PixelBuffer(ArraySegment<byte> image) => _image = image;

    public ArraySegment<byte> ReferImage() => _image;
}

public sealed class PixelBufferScope
{
    internal PixelBufferScope(PixelBuffer buffer) => Buffer = buffer;

    public PixelBuffer Buffer { get; }
}
