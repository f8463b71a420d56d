// Stand-in for CefSharp's paint, touch and audio structures (not served here).
using CefSharp.Enums;

namespace CefSharp.Structs;

public readonly record struct Rect(int X, int Y, int Width, int Height);

public sealed class ScreenInfo
{
    public float DeviceScaleFactor { get; set; }
}

public struct TouchEvent
{
    public int Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Pressure { get; set; }
    public TouchEventType Type { get; set; }
    public CefEventFlags Modifiers { get; set; }
    public PointerType PointerType { get; set; }
}

public struct AudioParameters
{
    public ChannelLayout ChannelLayout { get; set; }
    public int SampleRate { get; set; }
    public int FramesPerBuffer { get; set; }
}

public sealed class AcceleratedPaintInfo(nint sharedTextureHandle, ColorType format)
{
    public nint SharedTextureHandle { get; } = sharedTextureHandle;
    public ColorType Format { get; } = format;
}
