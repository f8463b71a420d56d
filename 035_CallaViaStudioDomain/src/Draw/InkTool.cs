namespace CallaVia.Studio.Domain.Draw;

/// <summary>
/// The user's selected working tool on the Ink canvas. A stroke's ElementType
/// is independent of this — only the active selection and interaction mode
/// decide the next stroke's type (see InkCanvasController).
/// </summary>
public enum InkTool
{
    /// <summary>
    /// Choosing a tool does not fix a stroke's ElementType; selection and interaction mode decide
    /// that.
    /// </summary>
    Drawing,
    Arrow,
    Line,
    Rectangle,
    Circle,
    Eraser,
    Selection,
    Interact,
    Browser,
    Text,
    /// <summary>
    /// One-shot "place an image element at a dropped/selected file" action.
    /// Like Text, this is not a draw tool — it never becomes an Active
    /// stroke state.
    /// </summary>
    Image,
    /// <summary>
    /// One-shot "place a GIF element at a dropped/selected file" action.
    /// A GIF is a <see cref="Elements.ElementType.Gif"/>
    /// element, not generic image content, and never decodes via ImageSharp.
    /// </summary>
    Gif,
    /// <summary>
    /// The placement tools from here on create elements rather than strokes.
    /// </summary>
    Video,
    Media,
    ScreenCapture,
    Camera,
    NdiSource,
    Model3D,
    WebRTC,
    Map,
    /// <summary>One-shot placement of a live OS window-capture element.</summary>
    WindowCapture,
    Audio,
    /// <summary>
    /// Augmented-reality vector eraser: removes only the overlap between the
    /// flattened backdrop and persistent vector strokes.
    /// </summary>
    VectorEraser,
    /// <summary>Creates one live silhouette-matte element.</summary>
    Silhouette,
    /// <summary>
    /// Native GPU-neutral 3D model: glTF bytes are the source of truth and an
    /// asset-free primitive drives the algebraically exact offline guard.
    /// </summary>
    NativeModel3D,
    /// <summary>Creates one operator-only teleprompter element.</summary>
    Teleprompter,
    AddVisionCapture,
    AsciiArt,
    Attendance,
    Barcode,
    Bubble,
    Clown,
    Counter,
    Cube,
    Curve,
    CurvedArrow,
    Desktop,
    EditImage,
    EditVideo,
    EllipseFilled,
    EllipseOutline,
    EmbedWebView,
    Emoji,
    EmojiFlyer,
    GeometricCallout,
    Gradient,
    Heart,
    HeatTrace,
    Highlighter,
    LaserPointer,
    LineArrow,
    LineDashed,
    LineSolid,
    Marker,
    MarkerPen,
    Move,
    None,
    Ocr,
    Pencil,
    Pie,
    PixelEraser,
    Polygon,
    PolygonLasso,
    Qr,
    Rainbow,
    RecentDetail,
    Rectangle3D,
    RectangleOutline,
    RectangleSolid,
    RoundedRectangle,
    ScrollingTextScreen,
    SelectionBrush,
    ShutterBug,
    Square,
    Star,
    Storyteller,
    TextOnPath,
    Translate,
    Triangle,
    WordArt,
    Add3DModel = Model3D,
    AddAudio = Audio,
    AddBrowser = Browser,
    AddCamera = Camera,
    AddImage = Image,
    AddMap = Map,
    AddNative3DModel = NativeModel3D,
    AddNdiSource = NdiSource,
    AddScreenCapture = ScreenCapture,
    AddText = Text,
    AddVideo = Video,
    AddWebRtcStream = WebRTC,
    BitmapEraser = Eraser,
    Ellipse = Circle,
    EraserArea = VectorEraser,
    Freehand = Drawing,
    GeometricLine = Line,
    GeometricShape = Rectangle,
    Ink = Drawing,
    Monitor = ScreenCapture,
    PaintBrush = Drawing,
    Pen = Drawing,
    Picture = Image,
    Screen = ScreenCapture,
    Select = Selection,
    SelectMove = Selection,
    Shape = Rectangle,
    Stroke = Drawing,
    TextOnly = Text,
    Url = Browser,
    VectorBrush = Drawing,
    VectorSelect = Selection,
    WebRtc = WebRTC,
    WebView = Browser,
}
