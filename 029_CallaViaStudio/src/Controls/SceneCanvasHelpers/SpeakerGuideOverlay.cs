/*
 * Draws a speaker silhouette guide on the scene canvas. The guide is three quarters of the canvas
 * height, sits on the bottom edge, and is placed in a left, right or centre slot. Attach loads the
 * SVG path for the current position from app assets into an Avalonia geometry. A Position change
 * drops that geometry and reloads it, and ReleaseResources drops it until the next Attach. Render
 * fills the geometry with the chosen colour under a drop shadow, and draws a simple head-and-body
 * placeholder while no matching geometry is loaded. When IsInverted is set, Render instead queues
 * a Skia draw operation that erases the silhouette shape from what is already drawn.
 */
using SkiaSharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Linq;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Models;
using Rect = Avalonia.Rect;
using Size = Avalonia.Size;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

public sealed class SpeakerGuideOverlay : ICanvasOverlay
{
    /// <summary>
    /// RefreshInversionResources builds these and wraps them in a DisposableRef. Each queued draw
    /// operation holds its own reference obtained through AddRef.
    /// </summary>
    private sealed class InversionResources : IDisposable
    {
        public SKPath Path
        {
            get;
        }

        public SKPaint Paint
        {
            get;
        }

        public InversionResources(string pathData, byte alpha)
        {
            // ParseSvgPathData yields null for data it cannot parse, and the constructor then
            // throws rather than keep a null path.
            Path = SKPath.ParseSvgPathData(pathData)
            ?? throw new InvalidDataException("Speaker inversion path is invalid.");
            Path.FillType = SKPathFillType.Winding;
            // DstOut keeps the destination only where the path is not painted, so filling the path
            // removes the pixels beneath it. The colour channels are ignored and the alpha sets
            // how much is removed: 255 clears fully and 128 roughly halves what was there.
            Paint = new SKPaint
            {
                Color = new SKColor(255, 255, 255, alpha),
                BlendMode = SKBlendMode.DstOut,
                IsAntialias = true
            };
        }

        public void Dispose()
        {
            Path.Dispose();
            Paint.Dispose();
        }
    }

    /// <summary>
    /// Runs on the render thread and draws the inversion path scaled from source artboard units
    /// into the destination bounds. Equals always returns false, so an operation is never treated
    /// as equal to another one.
    /// </summary>
    private sealed class InversionDrawOperation : ICustomDrawOperation
    {
        private readonly Rect _bounds;
        private readonly Rect _source;
        private readonly bool _mirror;
        private readonly InversionResources _resources;
        private readonly DisposableRef _lease;
        /// <summary>
        /// The first Dispose sets this to 1. Interlocked.Exchange releases the lease reference
        /// exactly once, even if Dispose runs twice or on two threads.
        /// </summary>
        private int _disposed;

        public InversionDrawOperation(
            Rect bounds,
            Rect source,
            bool mirror,
            InversionResources resources,
            DisposableRef lease)
        {
            _bounds = bounds;
            _source = source;
            _mirror = mirror;
            _resources = resources;
            _lease = lease;
        }

        public Rect Bounds => _bounds;

        public bool HitTest(Avalonia.Point point) => false;

        public bool Equals(ICustomDrawOperation? other) => false;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _lease.Dispose();
        }

        public void Render(ImmediateDrawingContext context)
        {
            // The native SKCanvas is required. Without the Skia lease feature the operation throws
            // instead of silently drawing nothing.
            using var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>()?.Lease();
            if (lease is null)
                throw new NotSupportedException(
                    "Speaker inversion requires the Skia renderer.");
            var canvas = lease.SkCanvas;
            // The saved state is restored in finally, so the translate and scale never leak into
            // later drawing, even if DrawPath throws.
            int state = canvas.Save();
            try
            {
                // When mirrored, the origin moves to the right edge and the x scale turns
                // negative. Source x = 0 then lands on bounds.Right and source x = source.Width
                // lands on bounds.X. Example: bounds width 418 over source width 1106 gives an x
                // scale of about -0.378.
                canvas.Translate(
                    (float)(_mirror ? _bounds.Right : _bounds.X),
                    (float)_bounds.Y);
                canvas.Scale(
                    (float)(_bounds.Width / _source.Width) * (_mirror ? -1 : 1),
                    (float)(_bounds.Height / _source.Height));
                canvas.DrawPath(_resources.Path, _resources.Paint);
            }
            finally
            {
                canvas.RestoreToCount(state);
            }
        }
    }

    /// <summary>
    /// Fraction of the canvas height occupied by the speaker image.
    /// </summary>
    public const double GuideHeightRatio = 3d / 4d;
    /// <summary>
    /// Drop shadow settings, shared by every instance through one immutable effect.
    /// </summary>
    internal const double ShadowOffsetX = 0;
    internal const double ShadowOffsetY = 4;
    internal const double ShadowBlurRadius = 12;
    internal const double ShadowOpacity = 0.24;
    private static readonly ImmutableDropShadowEffect _shadowEffect = new(
        ShadowOffsetX, ShadowOffsetY, ShadowBlurRadius,
        Colors.Black, ShadowOpacity);
    /// <summary>
    /// Used whenever Color is null.
    /// </summary>
    private static readonly ImmutableSolidColorBrush _defaultBrush =
        new(Avalonia.Media.Color.FromArgb(
            SceneSpeakerSettings.DefaultColor.A,
            SceneSpeakerSettings.DefaultColor.R,
            SceneSpeakerSettings.DefaultColor.G,
            SceneSpeakerSettings.DefaultColor.B));
    /// <summary>
    /// _position is what the caller asked for. _geometryPosition is the position the loaded
    /// geometry was read for, and is None when nothing is loaded, so a mismatch means the geometry
    /// is missing or stale.
    /// </summary>
    private SpeakerGuidePosition _position;
    private SpeakerGuidePosition _geometryPosition;
    private Geometry? _geometry;
    private bool _isAttached;
    /// <summary>
    /// Stops EnsureGeometryLoaded from retrying a failed asset on every call. It is cleared by a
    /// Position change, by setting the same Position while attached, by the first Attach, and by
    /// ReleaseResources.
    /// </summary>
    private bool _loadFailed;
    private Rect? _normalizedBounds;
    private ColorRgba? _color;
    private ImmutableSolidColorBrush? _colorBrush;
    /// <summary>
    /// Keeps the raw SVG path text, so the Skia inversion resources can be rebuilt when IsInverted
    /// or Color changes without reading the asset again.
    /// </summary>
    private string? _pathData;
    private InversionResources? _inversionResources;
    private DisposableRef? _inversionLease;
    private bool _isInverted;
    private bool _isVisible = true;

    public bool IsInverted
    {
        get => _isInverted;
        set
        {
            // Setting the current value does nothing. A real change builds or drops the Skia
            // inversion resources at once.
            if (_isInverted == value)
                return;
            _isInverted = value;
            RefreshInversionResources();
        }
    }

    public ColorRgba? Color
    {
        get => _color;
        set
        {
            // A new colour rebuilds the brush and also the inversion resources, because the
            // inversion paint takes its alpha from this colour. Null falls back to the default
            // brush and the default alpha.
            if (_color == value)
                return;
            _color = value;
            _colorBrush = value is { } color
                ? new ImmutableSolidColorBrush(
                    Avalonia.Media.Color.FromArgb(
                        color.A, color.R, color.G, color.B))
                : null;
            RefreshInversionResources();
        }
    }

    /// <summary>
    /// ComputeImageRect uses only the centre X of this rectangle, as a fraction of canvas width.
    /// Its Y and size do not affect the image.
    /// </summary>
    public Rect? NormalizedBounds
    {
        get => _normalizedBounds;
        set => _normalizedBounds = value;
    }

    internal bool HasLoadedGeometry => _geometry is not null;
    internal SpeakerGuidePosition LoadedGeometryPosition => _geometryPosition;
    internal bool LoadFailed => _loadFailed;

    public SpeakerGuidePosition Position
    {
        get => _position;
        set
        {
            // Setting the same position acts as a retry: if the last load failed and the overlay
            // is attached, the flag is cleared and the load runs again.
            if (_position == value)
            {
                if (_loadFailed && _isAttached)
                {
                    _loadFailed = false;
                    EnsureGeometryLoaded();
                }
                return;
            }

            // A new position drops the old geometry and inversion resources first, so a failed new
            // load shows the placeholder rather than the old shape.
            ReleaseGeometry();
            _position = value;
            _loadFailed = false;
            EnsureGeometryLoaded();
        }
    }

    public bool IsActive
    {
        // The setter only records visibility. The getter also reports inactive whenever Position
        // is None, whatever was set.
        get => _isVisible && _position is not SpeakerGuidePosition.None;
        set => _isVisible = value;
    }

    public int ZOrder => 75;

    public void Render(DrawingContext ctx, Size canvasSize)
    {
        if (!IsActive)
            return;

        var bounds = ComputeImageRect(
            canvasSize, _position, _normalizedBounds);
        if (bounds.Width <= 0d || bounds.Height <= 0d)
            return;

        // Inversion takes precedence over the normal fill and is drawn without a shadow. Resources
        // and lease both exist only while inverted with path data loaded.
        if (_isInverted &&
            _inversionResources is { } resources &&
            _inversionLease is { } lease)
        {
            // Each operation gets its own reference through AddRef and releases it in its own
            // Dispose. This is separate from the overlay's lease, which RefreshInversionResources
            // disposes.
            ctx.Custom(new InversionDrawOperation(
                bounds,
                GetImageSourceRect(_position),
                _position == SpeakerGuidePosition.Left,
                resources,
                lease.AddRef()));
            return;
        }

        // The shadow is pushed before choosing between geometry and placeholder, so both cast it.
        using var _ = ctx.PushEffect(_shadowEffect, bounds);
        // Geometry is used only if it was loaded for the current position. Otherwise, after a
        // failed or pending load or while detached, Render falls through to the placeholder.
        if (_geometry is not null && _geometryPosition == _position)
        {
            var source = GetImageSourceRect(_position);
            double scaleX = bounds.Width / source.Width;
            double scaleY = bounds.Height / source.Height;
            bool mirror = _position == SpeakerGuidePosition.Left;
            // Maps artboard units onto bounds by scaling by the bounds-to-source ratio and
            // translating to the top-left. For Left it negates the x scale and translates to the
            // right edge, so the shared side artwork is drawn flipped.
            using var __ = ctx.PushTransform(new Matrix(
                mirror ? -scaleX : scaleX,
                0d, 0d, scaleY,
                mirror ? bounds.Right : bounds.X,
                bounds.Y));
            ctx.DrawGeometry(
                _colorBrush ?? _defaultBrush,
                null,
                _geometry);
            return;
        }

        DrawPlaceholder(ctx, bounds);
    }

    public void Attach()
    {
        // Only the first Attach clears a previous load failure. Calling Attach again while
        // attached does not retry a failed load; assigning Position does.
        if (!_isAttached)
        {
            _isAttached = true;
            _loadFailed = false;
        }
        EnsureGeometryLoaded();
    }

    public void ReleaseResources()
    {
        // Detaches and drops the geometry and inversion resources but keeps Position, so a later
        // Attach reloads the same asset.
        _isAttached = false;
        _loadFailed = false;
        ReleaseGeometry();
    }

    public static Rect ComputeImageRect(
        Size canvasSize,
        SpeakerGuidePosition position) =>
        ComputeImageRect(canvasSize, position, null);

    /// <summary>
    /// Computes the unclipped destination rectangle for a full speaker image.
    /// The destination aspect ratio is always taken from the SVG artboard.
    /// </summary>
    public static Rect ComputeImageRect(
        Size canvasSize,
        SpeakerGuidePosition position,
        Rect? normalizedBounds)
    {
        if (!IsGeometryValid(canvasSize) ||
            position is SpeakerGuidePosition.None)
        {
            // An empty rectangle, which Render treats as nothing to draw.
            return default;
        }

        var source = GetImageSourceRect(position);
        if (source.Width <= 0d || source.Height <= 0d)
            return default;

        // Without bounds, Left and Right sit a quarter in from each side and Center sits in the
        // middle. Example for an 800 by 600 canvas at Left: height 450, width 450 * 1106 / 1190 ≈
        // 418.2, x = 200 - 209.1 = -9.1, y = 150. The rectangle can extend past the canvas edge.
        double centerX = normalizedBounds is { } bounds
            ? bounds.Center.X
            : position switch
            {
                SpeakerGuidePosition.Left => 0.25d,
                SpeakerGuidePosition.Right => 1d - 0.25d,
                _ => 0.5d
            };
        // A NaN or infinite centre taken from the supplied bounds yields an empty rectangle
        // instead of a non-finite position.
        if (!double.IsFinite(centerX))
            return default;

        double height = canvasSize.Height * GuideHeightRatio;
        double width = height * source.Width / source.Height;
        return new Rect(
            canvasSize.Width * centerX - width / 2d,
            canvasSize.Height - height,
            width,
            height);
    }

    /// <summary>
    /// Artboard sizes of the assets, used for the aspect ratio; Left and Right share one asset. Any
    /// other position gives an empty rectangle, which ComputeImageRect rejects.
    /// </summary>
    internal static Rect GetImageSourceRect(SpeakerGuidePosition position) =>
        position switch
        {
            SpeakerGuidePosition.Left or SpeakerGuidePosition.Right =>
                new Rect(0, 0, 1106, 1190),
            SpeakerGuidePosition.Center =>
                new Rect(0, 0, 903.37, 1375),
            _ => default
        };

    private static bool IsGeometryValid(Size canvasSize) =>
        double.IsFinite(canvasSize.Width) &&
        double.IsFinite(canvasSize.Height) &&
        canvasSize.Width > 0d && canvasSize.Height > 0d;

    public bool OnPointerPressed(PointerPressedEventArgs e, Avalonia.Point position) => false;
    public bool OnPointerMoved(PointerEventArgs e, Avalonia.Point position) => false;
    public bool OnPointerReleased(PointerReleasedEventArgs e, Avalonia.Point position) => false;

    private void EnsureGeometryLoaded()
    {
        // Loads at most once per position. It does nothing while detached, at None, after a failed
        // load, or when the loaded geometry already matches.
        if (!_isAttached)
            return;

        if (_position is SpeakerGuidePosition.None || _loadFailed)
            return;

        if (_geometry is not null && _geometryPosition == _position)
            return;

        try
        {
            using var stream = AssetLoader.Open(GetAssetUri(_position));
            // DTDs are prohibited and no resolver is set, so a document declaring a DTD throws and
            // ends in the catch as a failed load.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using var reader = XmlReader.Create(stream, settings);
            var document = System.Xml.Linq.XDocument.Load(reader);
            System.Xml.Linq.XNamespace svg = "http://www.w3.org/2000/svg";
            // Single requires exactly one path element directly under the root. Zero or several
            // path elements throw and mark the load failed.
            var path = document.Root?
                .Elements(svg + "path")
                .Single();
            if (path is null)
                throw new InvalidDataException(
                    "Speaker SVG has no path.");
            _pathData = (string?)path.Attribute("d")
                ?? throw new InvalidDataException(
                    "Speaker SVG path is empty.");
            // The F1 prefix selects the nonzero fill rule in Avalonia path markup, matching the
            // Winding fill type of the Skia inversion path.
            _geometry = Geometry.Parse("F1 " + _pathData);
            _geometryPosition = _position;
            // Builds inversion resources from the new path data, which matters when IsInverted was
            // set before the geometry was loaded.
            RefreshInversionResources();
        }
        catch (Exception exception)
        {
            // Failures are logged and remembered instead of thrown, so rendering carries on and
            // later calls skip the load until the flag is cleared.
            _loadFailed = true;
            _geometryPosition = SpeakerGuidePosition.None;
            DiagnosticsLogger.Error(nameof(SpeakerGuideOverlay), exception);
        }
    }

    private void ReleaseGeometry()
    {
        _geometry = null;
        _pathData = null;
        _geometryPosition = SpeakerGuidePosition.None;
        RefreshInversionResources();
    }

    private void RefreshInversionResources()
    {
        // Disposes the overlay's lease on the current resources before anything else. New
        // resources are created only while inverted with path data present, and their alpha comes
        // from Color or the default colour.
        _inversionLease?.Dispose();
        _inversionLease = null;
        _inversionResources = null;
        if (!_isInverted || _pathData is null)
            return;

        var pathData = _pathData;
        var resources = new InversionResources(
            pathData,
            (_color ?? SceneSpeakerSettings.DefaultColor).A);
        var context = new DisposableRef(resources, "Speaker inversion");
        _inversionLease = context;
        _inversionResources = resources;
    }

    private static Uri GetAssetUri(SpeakerGuidePosition position)
    {
        // Left and Right share the side asset, and Render mirrors it for Left. None has no asset
        // and throws, though EnsureGeometryLoaded returns before asking for it.
        string fileName = position switch
        {
            SpeakerGuidePosition.Left or SpeakerGuidePosition.Right =>
                "speaker-side.svg",
            SpeakerGuidePosition.Center => "speaker-center.svg",
            _ => throw new ArgumentOutOfRangeException(
                nameof(position), position,
                "Speaker guide image is unavailable for this position.")
        };
        return new Uri(
            "avares://BrireVia/Assets/SpeakerSilhouettes/" + fileName);
    }

    private void DrawPlaceholder(DrawingContext ctx, Rect destination)
    {
        // Example for a 400 by 600 destination: head radius = min(48, 48) = 48, with the circle
        // centre 48 below the top so the head touches the top edge. The body starts 162 down,
        // spans x 108 to 292 and runs 438 tall, reaching the bottom.
        double headHeight = Math.Min(destination.Width * 0.12d, destination.Height * 0.08d);
        var head = new Avalonia.Point(
            destination.Center.X, destination.Y + headHeight);
        ctx.DrawEllipse(
            _colorBrush ?? _defaultBrush, null, head,
            headHeight, headHeight);
        var bodyY = destination.Y + destination.Height * 0.27d;
        ctx.DrawRectangle(
            _colorBrush ?? _defaultBrush, null,
            new Rect(destination.X + destination.Width * 0.27,
                bodyY,
                destination.Width * 0.46,
                destination.Height * 0.73));
    }
}
