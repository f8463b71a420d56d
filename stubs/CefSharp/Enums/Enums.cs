// Stand-in for CefSharp's enumerations (not served here).
namespace CefSharp.Enums;

public enum PointerType { Touch, Mouse, Pen, Eraser, Unknown }

public enum TouchEventType { Released, Pressed, Moved, Cancelled }

public enum ColorType { Rgba8888, Bgra8888 }

public enum ChannelLayout { LayoutNone = 0, LayoutMono = 2, LayoutStereo = 3 }
