using System;

namespace CallaVia.Studio.Domain.Elements;

public interface IProvidersSource
{
    event Action? ProvidersChanged;
}

public enum BrowserNavAction { Back, Forward, Reload }

public enum ElementType
{
    /// <summary>
    /// Element kinds are persisted and switched on widely; append new kinds at the end.
    /// </summary>
    Text, Image, Pdf, Video, Gif, ScreenCapture, Stroke, Arrow, Line, Rectangle, Circle, Browser,
    Model3D, Camera, NdiSource, WebRtcSource, Audio, NativeModel3D,
    AsciiArt,
    Attendance,
    Barcode,
    BrowserAudio,
    Bubble,
    Callout,
    Capture,
    Counter,
    Emoji,
    EmojiSet,
    ExtractionCallout,
    Game,
    GeometricCallout,
    Html,
    ImageSequence,
    Layer,
    Lottie,
    Object,
    Ocr,
    Pipe,
    Polyline,
    Pptx,
    Qrcode,
    Scene,
    Texture,
    Transition,
    Translate,
    Triangle,
    Vimeo,
    VrPhotoSphere,
    YouTube,
    YouTubeLive,
    ACLModel = NativeModel3D,
    AnimatedImage = Gif,
    BrowserVideo = Browser,
    Drawing = Stroke,
    DrawingLine = Line,
    Ellipse = Circle,
    Freehand = Stroke,
    Geometric = Rectangle,
    GeometricShape = Rectangle,
    Graphic = Pdf,
    Media = Video,
    Model3d = Model3D,
    Native3D = NativeModel3D,
    NativeVideoSource = WebRtcSource,
    Ndi = NdiSource,
    PdfPage = Pdf,
    QrCode = Qrcode,
    Rect = Rectangle,
    Screen = ScreenCapture,
    Shape = Rectangle,
    SharedAudio = Audio,
    Strokes = Stroke,
    WebRTC = WebRtcSource,
    WebRTCSource = WebRtcSource,
    WebRtc = WebRtcSource,
    Whep = WebRtcSource,
}

public enum WebRtcRuntimeState
{
    Disconnected,
    Connecting,
    Connected,
    Failed,
    Idle = Disconnected,
    Stopped = Disconnected,
}

/// <summary>
/// Which contribution path produced the WebRTC element's current Connected state.
/// Selects which path an explicit Disconnect() closes and how it surfaces in the UI.
/// </summary>
public enum WebRtcRuntimeRoute
{
    Unknown,
    LiveKit,
    Direct,
    None = Unknown,
    Relay = LiveKit,
}

public enum GeometricLineEnding
{
    /// <summary>
    /// Explicit numbers are the stored form, so never renumber existing endings.
    /// </summary>
    None = 0,
    Arrow = 1,
    Callout = 2,
    OpenArrow = 3,
    ArrowClosed = Arrow,
    ArrowOpen = OpenArrow,
    Filled = Arrow,
    Open = OpenArrow,
    RightArrow = Arrow,
}

[Flags]
public enum GeometricCalloutAnchor
{
    /// <summary>
    /// Anchors are flags, so Both equals Start plus End, that is 3.
    /// </summary>
    None = 0,
    Start = 1,
    End = 2,
    Both = Start | End,
    BottomRight = 4,
    Nearest = 8,
    TopCenter = 16,
    All = Both,
}

public enum GeometricLineStyle
{
    Solid = 0,
    Dashed = 1,
    Dotted = 2,
    Dash = Dashed,
    Dot = Dotted,
    Straight = Solid,
}
public enum GeometricLineRouting
{
    Straight = 0,
    Curved = 1,
    Elbow = 2,
    Curve = Curved,
    RightAngle = Elbow,
    Segment = Straight,
}

public enum GeometricShapeKind
{
    Rectangle = 0,
    RoundRectangle = 1,
    Ellipse = 2,
    Triangle = 3,
    Parallelogram = 4,
    Trapezoid = 5,
    Message = 6,
    Bullet = 7,
    Donut = 8,
    Ring = 9,
    DiagonalStripe = 10,
    Plus = 11,
    Chevron = 12,
    Sliver = 13,
    /// <summary>
    /// Path is the free-form kind; every other kind has a fixed parametric outline.
    /// </summary>
    Path = 14,
    Arrow = 15,
    Line = 16,
    Pentagon = 17,
    Polyline = 18,
    RegularPolygon = 19,
    Star = 20,
    Cross = Plus,
    DiagStripe = DiagonalStripe,
    Free = Path,
    FreeformPath = Path,
    Oval = Ellipse,
    Rect = Rectangle,
    RoundRect = RoundRectangle,
    RoundedRectangle = RoundRectangle,
    SpeechBubble = Message,
    Vector = Path,
}

/// <summary>
/// How a stroke is rendered. Centerline is the legacy, unchanged fixed-width
/// path; PressureOutline draws an input-run's actually-recorded per-segment
/// width variation as a filled polygon.
/// </summary>
public enum StrokeRenderingMode
{
    /// <summary>
    /// Centerline is the default and keeps fixed-width rendering unchanged.
    /// </summary>
    Centerline,
    PressureOutline,
    CenterlineTrail = Centerline,
}

/// <summary>
/// The command verb of a finite vector path. The first command is always Move;
/// Line, Quadratic and Cubic may repeat, and Close may appear zero or more
/// times. Values are an append-only wire format.
/// </summary>
public enum VectorPathVerb
{
    /// <summary>
    /// Values are an append-only wire format; new verbs go after Close and existing ones never
    /// move.
    /// </summary>
    Move,
    Line,
    Quadratic,
    Cubic,
    Close,
    CubicTo = Cubic,
    LineTo = Line,
    MoveTo = Move,
    QuadraticTo = Quadratic,
}

/// <summary>Closed-path fill rule. Nonzero is the initial effective rule.</summary>
public enum VectorPathFillRule
{
    /// <summary>
    /// Nonzero is the zero value, so an unset rule behaves as nonzero.
    /// </summary>
    Nonzero,
    EvenOdd,
    NonZero = Nonzero,
}

public enum TextFontSlant
{
    Normal,
    Italic,
    Oblique,
}

public enum TextAutoFit
{
    None,
    ShrinkToFit,
    AutoFit = ShrinkToFit,
    Off = None,
    Shrink = ShrinkToFit,
    ShrinkOnOverflow = ShrinkToFit,
    ShrinkText = ShrinkToFit,
}

/// <summary>
/// How an audio source routes to the headphone monitor: off, monitor-only or
/// monitor plus output. Off by default.
/// </summary>
public enum AudioMonitoring
{
    /// <summary>
    /// Off is first so a default-initialized source does not monitor.
    /// </summary>
    Off,
    MonitorOnly,
    MonitorAndOutput,
    Isolated = MonitorOnly,
    Mixed = MonitorAndOutput,
    Muted = Off,
    None = Off,
    Normal = MonitorAndOutput,
    On = MonitorAndOutput,
    /// <summary>Same as <see cref="MonitorAndOutput"/>: heard at its level on the program output.</summary>
    OnLevel = MonitorAndOutput,
}
