/*
 * Draws a set of overlay widgets, an optional thirds grid and gesture or menu indicators onto a
 * caller-supplied SkiaSharp canvas, or a calibration frame alone when one is pending. Draw drives
 * every step in order: it applies a new configuration object by creating or disposing widget
 * states, lays them out again when the configuration or viewport size changes, and reads the
 * shared overlay state again when its version moves. After that it paints. Non-teleprompter
 * widgets are recorded into cached SKPictures keyed by version and composited with a per-widget
 * paint that carries their opacity. The teleprompter is drawn live each frame, and
 * RequiresAnimationFrame reports whether another frame would change it. A failure while creating,
 * recording or drawing a widget hides only that widget, while a captured cleanup failure is
 * rethrown by later Draw and Dispose calls.
 */
using System.Linq;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Engine.Projection.Overlay;
using CallaVia.Studio.Engine.Diagnostics;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Projection;

/// <summary>
/// Draws projection overlays onto the caller's SkiaSharp canvas.
/// </summary>
internal sealed class SkiaProjectionOverlay : IDisposable
{
    /// <summary>
    /// Mutable record for one widget kind. Picture caches the recording made for Version, and
    /// RetiredPicture holds the replaced picture only until it is disposed. Visible is the
    /// effective flag: intended by IsVisible and not Failed. Bounds is the placement in viewport
    /// pixels, and CompositePaint's alpha sets the opacity for compositing.
    /// </summary>
    private sealed class WidgetState
    {
        public readonly OverlayWidgetKind Kind;
        public IOverlayWidget? Widget;
        public SKPicture? Picture;
        public SKPicture? RetiredPicture;
        public int Version;
        public bool Visible;
        /// <summary>
        /// Holds the IsVisible result from the last update. A false-to-true change clears Failed,
        /// so a failed widget gets another try when it is shown again.
        /// </summary>
        public bool PreviouslyIntended;
        public bool Failed;
        public SKRect Bounds;
        public readonly SKPaint CompositePaint;

        public WidgetState(OverlayWidgetKind kind)
        {
            Kind = kind;
            CompositePaint = new SKPaint();
        }
    }

    private readonly ProjectionOverlayState _state;
    private readonly Func<OverlayWidgetKind, IOverlayWidget> _createWidget;
    private readonly Func<long> _nowNs;
    /// <summary>
    /// Indexed by position in OverlayWidgetFactory.CanonicalOrder. A null slot means the kind is
    /// disabled in the current configuration.
    /// </summary>
    private readonly WidgetState?[] _widgets = new WidgetState?[OverlayWidgetFactory.CanonicalOrder.Count];
    /// <summary>
    /// Holds the non-null states in the configuration's effective order. Layout and the animation
    /// check use this order, not the painting order in _drawWidgets.
    /// </summary>
    private WidgetState[] _orderedWidgets = [];
    private WidgetState[] _drawWidgets = [];
    private int _viewportWidth;
    private int _viewportHeight;
    private ProjectionOverlayConfig? _configuration;
    private ProjectionOverlaySnapshot? _snapshot;
    /// <summary>
    /// Holds the _state.Version seen when _snapshot was last read. Any difference makes Draw read
    /// the snapshot again.
    /// </summary>
    private int _lastVersion;
    /// <summary>
    /// Holds the teleprompter animation progress at its last draw. RequiresAnimationFrame compares
    /// against it to decide whether the scroll has settled.
    /// </summary>
    private double _lastTeleprompterProgress = double.NaN;
    private bool _disposed;
    /// <summary>
    /// Once set, both Draw and Dispose rethrow this exception, so the failure keeps surfacing with
    /// its original stack.
    /// </summary>
    private ExceptionDispatchInfo? _cleanupFailure;

    private SKPath? _gridLines;
    private SKPath? _gridSafeArea;
    private SKPaint? _gridShadowPaint;
    private SKPaint? _gridLinePaint;
    private SKPaint? _gridSafePaint;
    private SKPathEffect? _gridDash;
    private SKRect _gridRect;
    private ProjectionCalibrationPainter? _calibrationPainter;
    private readonly ElementControlsPainter _elementControlsPainter = new();
    private readonly RadialMenuPainter _radialMenuPainter = new();
    private readonly ToolAreaIndicator _toolAreaIndicator = new(invert: true);
    private readonly SKPaint _selectionAreaPaint = new()
    {
        Color = SelectionAreaWidget.Color,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 2f,
        IsAntialias = true
    };

    public SkiaProjectionOverlay()
        : this(ProjectionOverlayState.Instance, OverlayWidgetFactory.Create)
    {
    }

    internal SkiaProjectionOverlay(
        ProjectionOverlayState state,
        Func<OverlayWidgetKind, IOverlayWidget> createWidget,
        Func<long>? nowNs = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(createWidget);
        _state = state;
        _createWidget = createWidget;
        // The clock supplies the timestamps used for teleprompter animation progress; it defaults
        // to MonotonicClock.NowNs.
        _nowNs = nowNs ?? (() => MonotonicClock.NowNs);
    }

    /// <summary>
    /// Uses the snapshot from the last Draw. It returns true only when the object is not disposed,
    /// the scroll reports motion, a visible teleprompter exists, and progress now differs from the
    /// progress at the last teleprompter draw.
    /// </summary>
    internal bool RequiresAnimationFrame()
    {
        if (_disposed || _snapshot?.TeleprompterScroll is not { HasMotion: true } scroll) return false;
        foreach (var entry in _orderedWidgets)
            if (entry is { Visible: true, Widget: TeleprompterWidget })
                return !scroll.GetAnimationProgress(_nowNs()).Equals(_lastTeleprompterProgress);
        return false;
    }

    public void Draw(
        SKCanvas canvas,
        int viewportWidth,
        int viewportHeight,
        SKRect sceneRect,
        ProjectionOverlayConfig config,
        ProjectionCalibrationOverlayState? calibration = null)
    {
        // This check comes before the disposed check, so a failed Dispose keeps reporting its own
        // exception instead of ObjectDisposedException.
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(config);
        // An empty or negative viewport makes the call a silent no-op: no state, layout or
        // snapshot is updated.
        if (viewportWidth <= 0 || viewportHeight <= 0) return;

        // A pending calibration frame replaces the whole overlay. While calibration.Failure is set
        // nothing is drawn, and draw errors go to the calibration state and the log instead of the
        // caller.
        if (calibration?.Frame is { } frame)
        {
            if (calibration.Failure is not null) return;
            try
            {
                _calibrationPainter ??= new ProjectionCalibrationPainter();
                _calibrationPainter.Draw(canvas, frame, viewportWidth, viewportHeight);
                calibration.MarkPresented(frame);
            }
            catch (Exception ex)
            {
                calibration.ReportFailure(ex);
                DiagnosticsLogger.Error(nameof(SkiaProjectionOverlay), ex);
            }
            return;
        }

        // The stored size starts at 0 and is set only by UpdateLayout, so the first valid Draw
        // always counts as a viewport change.
        var viewportChanged = _viewportWidth != viewportWidth || _viewportHeight != viewportHeight;
        // ApplyConfiguration must run first, because UpdateLayout reads the _orderedWidgets array
        // that it rebuilds.
        var configChanged = ApplyConfiguration(config);
        if (configChanged || viewportChanged)
            UpdateLayout(config, viewportWidth, viewportHeight);

        var version = _state.Version;
        // States created by a configuration change have no pictures yet, so the widgets are
        // refreshed after layout changes as well as when the version moves.
        if (configChanged || viewportChanged || _snapshot is null || version != _lastVersion)
        {
            // The version is read before the snapshot. A change that lands in between leaves
            // _lastVersion behind, so the next Draw reads the snapshot again.
            _lastVersion = version;
            _snapshot = _state.ReadSnapshot();
            UpdateWidgets(_snapshot);
        }

        // The outer save and restore undo the mirror transform and viewport clip for the caller,
        // even if drawing throws.
        var count = canvas.Save();
        try
        {
            // Translating by the width and then scaling by -1 maps x to width - x; with width
            // 1920, x = 100 lands at 1820.
            if (config.MirrorHorizontal)
            {
                canvas.Translate(viewportWidth, 0);
                canvas.Scale(-1f, 1f);
            }

            canvas.ClipRect(SKRect.Create(viewportWidth, viewportHeight), SKClipOperation.Intersect, antialias: false);

            // The grid needs a positive, finite scene rect. Width and Height are checked too,
            // because the difference of two large finite edges can overflow to infinity.
            if (config.ShowGrid
                && sceneRect.Width > 0
                && sceneRect.Height > 0
                && float.IsFinite(sceneRect.Left) && float.IsFinite(sceneRect.Top)
                && float.IsFinite(sceneRect.Right) && float.IsFinite(sceneRect.Bottom)
                && float.IsFinite(sceneRect.Width) && float.IsFinite(sceneRect.Height))
            {
                DrawGrid(canvas, sceneRect);
            }

            foreach (var entry in _drawWidgets)
                DrawWidget(canvas, entry);

            // Selection coordinates are fractions of the scene rect. With Left 100, Width 1000 and
            // X 0.25, the rectangle starts at x = 350.
            if (config.ShowGesturesAndMenus && _snapshot?.SelectionArea is { } selectionArea
                && sceneRect.Width > 0 && sceneRect.Height > 0)
            {
                var saved = canvas.Save();
                try
                {
                    canvas.ClipRect(sceneRect, SKClipOperation.Intersect, antialias: false);
                    canvas.DrawRect(SKRect.Create(
                        sceneRect.Left + selectionArea.X * sceneRect.Width,
                        sceneRect.Top + selectionArea.Y * sceneRect.Height,
                        selectionArea.Width * sceneRect.Width,
                        selectionArea.Height * sceneRect.Height), _selectionAreaPaint);
                }
                finally
                {
                    canvas.RestoreToCount(saved);
                }
            }

            // The tool area is a centre plus radii, all as fractions. X 0.5 and RadiusX 0.1 in a
            // scene 1000 wide at Left 0 give a rect from 400 that is 200 wide.
            if (config.ShowGesturesAndMenus && _snapshot?.ToolArea is { } toolArea
                && sceneRect.Width > 0 && sceneRect.Height > 0)
            {
                var saved = canvas.Save();
                try
                {
                    canvas.ClipRect(sceneRect, SKClipOperation.Intersect, antialias: false);
                    _toolAreaIndicator.Draw(canvas, SKRect.Create(
                        sceneRect.Left + (toolArea.X - toolArea.RadiusX) * sceneRect.Width,
                        sceneRect.Top + (toolArea.Y - toolArea.RadiusY) * sceneRect.Height,
                        2f * toolArea.RadiusX * sceneRect.Width,
                        2f * toolArea.RadiusY * sceneRect.Height), toolArea.IsDeletion);
                }
                finally
                {
                    canvas.RestoreToCount(saved);
                }
            }

            // ShowRadialDrawingMenu makes the element controls and the radial menu mutually
            // exclusive in a given frame.
            if (config.ShowGesturesAndMenus && _snapshot is { ShowRadialDrawingMenu: false } &&
                _snapshot.ElementControls is { } elementControls &&
                sceneRect.Width > 0 && sceneRect.Height > 0)
            {
                var saved = canvas.Save();
                try
                {
                    canvas.ClipRect(sceneRect, SKClipOperation.Intersect, antialias: false);
                    canvas.Translate(sceneRect.Left + elementControls.X * sceneRect.Width,
                        sceneRect.Top + elementControls.Y * sceneRect.Height);
                    // The painter draws in a fixed 416×196 space. A target 208 px wide (Width 0.2
                    // of a 1040 px scene) gives an x scale of 0.5.
                    canvas.Scale(elementControls.Width * sceneRect.Width / 416f,
                        elementControls.Height * sceneRect.Height / 196f);
                    _elementControlsPainter.Draw(canvas, elementControls);
                }
                finally
                {
                    canvas.RestoreToCount(saved);
                }
            }
            if (config.ShowGesturesAndMenus && _snapshot is { ShowRadialDrawingMenu: true } &&
                _snapshot.RadialMenu is { } radialMenu &&
                sceneRect.Width > 0 && sceneRect.Height > 0)
            {
                var saved = canvas.Save();
                try
                {
                    canvas.ClipRect(sceneRect, SKClipOperation.Intersect, antialias: false);
                    canvas.Translate(sceneRect.Left + radialMenu.X * sceneRect.Width,
                        sceneRect.Top + radialMenu.Y * sceneRect.Height);
                    // The radial menu painter works in a fixed 512×512 space, scaled the same way
                    // to the normalized target size.
                    canvas.Scale(radialMenu.Width * sceneRect.Width / 512f,
                        radialMenu.Height * sceneRect.Height / 512f);
                    _radialMenuPainter.Draw(canvas, radialMenu);
                }
                finally
                {
                    canvas.RestoreToCount(saved);
                }
            }
        }
        finally
        {
            canvas.RestoreToCount(count);
        }
    }

    /// <summary>
    /// Compares by reference: a new instance counts as a change even if it is equal, and mutating
    /// the stored instance does not. Enabled kinds gain a state, disabled kinds have theirs
    /// disposed, and both widget orders are rebuilt.
    /// </summary>
    private bool ApplyConfiguration(ProjectionOverlayConfig config)
    {
        if (ReferenceEquals(config, _configuration)) return false;

        for (var i = 0; i < _widgets.Length; i++)
        {
            var kind = OverlayWidgetFactory.CanonicalOrder[i];
            if (!config.IsWidgetEnabled(kind))
            {
                if (_widgets[i] is { } previous)
                {
                    // The dispose error is captured into _cleanupFailure before it propagates, so
                    // later Draw and Dispose calls rethrow it too.
                    try { DisposeWidget(previous); }
                    catch (Exception ex) { _cleanupFailure = ExceptionDispatchInfo.Capture(ex); throw; }
                }
                _widgets[i] = null;
                continue;
            }
            if (_widgets[i] is { } active)
            {
                // Applying a configuration again gives existing widgets a fresh try. States whose
                // creation failed keep a null Widget and stay skipped.
                if (active.Widget is not null) active.Failed = false;
                continue;
            }
            var entry = new WidgetState(kind);
            _widgets[i] = entry;
            // A null from the factory counts as a failure. The state stays in its slot with no
            // widget until the kind is disabled and enabled again.
            try { entry.Widget = _createWidget(kind) ?? throw new InvalidOperationException("The overlay widget factory returned null."); }
            catch (Exception ex) { HideFailedWidget(entry, ex); }
        }

        _configuration = config;
        // Maps the configuration's effective order onto existing states, and OfType drops kinds
        // that have no state.
        _orderedWidgets = config.GetEffectiveWidgetOrder()
            .Select(kind => _widgets.FirstOrDefault(entry => entry?.Kind == kind))
            .OfType<WidgetState>()
            .ToArray();

        // Sorts by layer, using 0 when no setting exists, with the teleprompter first within a
        // layer. OrderBy is stable, so other ties keep the effective order, and later entries
        // paint on top.
        _drawWidgets = _orderedWidgets
            .OrderBy(entry => config.WidgetSettings.GetValueOrDefault(entry.Kind.ToString())?.Layer ?? 0)
            .ThenBy(entry => entry.Widget is TeleprompterWidget ? 0 : 1)
            .ToArray();
        return true;
    }

    /// <summary>
    /// Only ordinary widgets go to Arrange; the teleprompter and subtitle use their own rules.
    /// Placements are consumed in item order, so the filter below and the loop's branches must
    /// select the same widgets.
    /// </summary>
    private void UpdateLayout(ProjectionOverlayConfig config, int width, int height)
    {
        _viewportWidth = width;
        _viewportHeight = height;
        var items = _orderedWidgets
            .Where(entry => entry.Widget is not null and not TeleprompterWidget and not SubtitleWidget)
            .Select(entry => new OverlayLayoutItem(entry.Kind, entry.Widget!.Width, entry.Widget.Height))
            .ToArray();
        var placements = ProjectionOverlayLayout.Arrange(width, height, items, config);
        var desktopPlacement = 0;

        foreach (var entry in _orderedWidgets)
        {
            if (entry.Widget is null) continue;
            if (entry.Widget is TeleprompterWidget teleprompter)
            {
                var exact = ProjectionOverlayLayout.ResolveTeleprompterBounds(config.Teleprompter, width, height);
                // Rounds the origin and takes the ceiling of the size to get whole pixels: left
                // 10.4 and width 300.2 become 10 and 301.
                entry.Bounds = SKRect.Create(MathF.Round(exact.Left), MathF.Round(exact.Top),
                    MathF.Ceiling(exact.Width), MathF.Ceiling(exact.Height));
                teleprompter.Configure(config.Teleprompter, (int)entry.Bounds.Width, (int)entry.Bounds.Height,
                    ProjectionOverlayLayout.ComputeRenderScale(width));
                // Full alpha means DrawWidget skips the offscreen layer for the teleprompter.
                entry.CompositePaint.Color = SKColors.White;
            }
            else if (entry.Widget is SubtitleWidget)
            {
                // The effective scale is divided by 0.85 before ResolveBounds, so a scale of 0.85
                // is passed as 1.
                entry.Bounds = SubtitleWidget.ResolveBounds(width, height,
                    config.GetEffectiveWidgetScale(OverlayWidgetKind.Subtitle) / 0.85f);
                // Opacity in 0..1 becomes an alpha byte. MathF.Round rounds halves to even, so 0.5
                // gives 127.5, which rounds to 128.
                entry.CompositePaint.Color = SKColors.White.WithAlpha((byte)MathF.Round(
                    config.GetEffectiveWidgetOpacity(OverlayWidgetKind.Subtitle) * 255f));
            }
            else
            {
                var placement = placements[desktopPlacement++];
                entry.Bounds = placement.Bounds;
                entry.CompositePaint.Color = SKColors.White.WithAlpha((byte)MathF.Round(placement.Opacity * 255f));
            }
        }
    }

    /// <summary>
    /// Works out Visible for every live widget on each snapshot, and records a new picture only
    /// when a widget's version changes or it has no picture yet.
    /// </summary>
    private void UpdateWidgets(ProjectionOverlaySnapshot snapshot)
    {
        for (var i = 0; i < _widgets.Length; i++)
        {
            var entry = _widgets[i];
            var widget = entry?.Widget;
            if (widget is null) continue;
            SKPicture? newPicture = null;
            int newVersion;
            try
            {
                var intended = widget.IsVisible(snapshot);
                // Stays hidden after a failure until visibility goes from false to true, or until
                // a configuration is applied again.
                if (intended && !entry!.PreviouslyIntended) entry.Failed = false;
                entry!.PreviouslyIntended = intended;
                entry.Visible = intended && !entry.Failed;
                if (!entry.Visible) continue;
                newVersion = widget.GetVersion(snapshot);
                // The teleprompter is drawn live each frame, so only its version is stored and no
                // picture is recorded.
                if (widget is TeleprompterWidget)
                {
                    entry.Version = newVersion;
                    continue;
                }
                if (entry.Picture is not null && newVersion == entry.Version) continue;

                using var recorder = new SKPictureRecorder();
                var bounds = SKRect.Create(widget.Width, widget.Height);
                var recordingCanvas = recorder.BeginRecording(bounds);
                // Clipping to the widget's own size keeps anything drawn outside it out of the
                // picture.
                recordingCanvas.ClipRect(bounds, antialias: false);
                widget.Draw(recordingCanvas, snapshot);
                newPicture = recorder.EndRecording();
            }
            catch (Exception ex)
            {
                // On failure the previous picture is kept but the widget stays hidden because
                // Visible is false.
                HideFailedWidget(entry!, ex);
                continue;
            }

            // The old picture is parked in RetiredPicture until it is disposed, so a throwing
            // Dispose still leaves it reachable for DisposeWidget.
            entry.RetiredPicture = entry.Picture;
            entry.Picture = newPicture;
            entry.Version = newVersion;
            try
            {
                (entry.RetiredPicture as IDisposable)?.Dispose();
                entry.RetiredPicture = null;
            }
            catch (Exception ex) { _cleanupFailure = ExceptionDispatchInfo.Capture(ex); throw; }
        }
    }

    /// <summary>
    /// Maps the widget's own Width×Height space into Bounds. A 400×200 widget placed in 800×400
    /// bounds is scaled by 2.
    /// </summary>
    private void DrawWidget(SKCanvas canvas, WidgetState? entry)
    {
        if (entry is not { Visible: true } || entry.Widget is not { } widget) return;
        // Non-teleprompter widgets need a recorded picture before they can be drawn.
        if (widget is not TeleprompterWidget && entry.Picture is null) return;

        var count = canvas.Save();
        try
        {
            canvas.Translate(entry.Bounds.Left, entry.Bounds.Top);
            canvas.Scale(entry.Bounds.Width / widget.Width, entry.Bounds.Height / widget.Height);
            canvas.ClipRect(SKRect.Create(widget.Width, widget.Height), SKClipOperation.Intersect, antialias: false);
            if (widget is TeleprompterWidget teleprompter && _snapshot is not null)
            {
                // The teleprompter is drawn directly, not from a picture, so any opacity below
                // full needs a layer. The RestoreToCount in finally pops that layer.
                var opacity = entry.CompositePaint.Color.Alpha;
                if (opacity != byte.MaxValue)
                    canvas.SaveLayer(SKRect.Create(widget.Width, widget.Height), entry.CompositePaint);
                try
                {
                    var monotonicNow = _nowNs();
                    teleprompter.Draw(canvas, _snapshot, monotonicNow);
                    // The progress is stored for RequiresAnimationFrame to compare against.
                    _lastTeleprompterProgress = _snapshot.TeleprompterScroll?.GetAnimationProgress(monotonicNow) ?? double.NaN;
                }
                catch (Exception ex) { HideFailedWidget(entry, ex); }
                return;
            }
            if (entry.Picture is not null) canvas.DrawPicture(entry.Picture, entry.CompositePaint);
        }
        finally
        {
            canvas.RestoreToCount(count);
        }
    }

    /// <summary>
    /// Paths and paints are allocated on the first call. The geometry is rebuilt only when
    /// sceneRect differs from the last one: two thirds lines each way, a 28 px centre cross, and a
    /// dashed safe area at 5% and 95%.
    /// </summary>
    private void DrawGrid(SKCanvas canvas, SKRect sceneRect)
    {
        if (_gridLines is null)
        {
            _gridLines = new SKPath();
            _gridSafeArea = new SKPath();
            _gridDash = SKPathEffect.CreateDash([4f, 4f], 0);
            _gridShadowPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 3f,
                Color = new SKColor(0, 0, 0, 90),
                IsAntialias = true
            };
            _gridLinePaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1f,
                Color = new SKColor(255, 255, 255, 170),
                IsAntialias = true
            };
            _gridSafePaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1f,
                PathEffect = _gridDash,
                Color = new SKColor(255, 214, 79, 150),
                IsAntialias = true
            };
        }

        if (_gridRect != sceneRect)
        {
            _gridRect = sceneRect;
            _gridLines.Reset();
            _gridSafeArea!.Reset();

            for (var i = 1; i <= 2; i++)
            {
                // In a scene 900 wide at Left 0, the vertical lines fall at x = 300 and 600.
                var x = sceneRect.Left + sceneRect.Width * i / 3f;
                var y = sceneRect.Top + sceneRect.Height * i / 3f;
                AddLine(_gridLines, x, sceneRect.Top, x, sceneRect.Bottom);
                AddLine(_gridLines, sceneRect.Left, y, sceneRect.Right, y);
            }

            AddLine(_gridLines, sceneRect.MidX - 14f, sceneRect.MidY, sceneRect.MidX + 14f, sceneRect.MidY);
            AddLine(_gridLines, sceneRect.MidX, sceneRect.MidY - 14f, sceneRect.MidX, sceneRect.MidY + 14f);

            // In a scene 1000 wide at Left 0, the safe area's sides fall at x = 50 and 950.
            var areaLeft = sceneRect.Left + sceneRect.Width * 0.05f;
            var areaRight = sceneRect.Left + sceneRect.Width * 0.95f;
            var areaTop = sceneRect.Top + sceneRect.Height * 0.05f;
            var areaBottom = sceneRect.Top + sceneRect.Height * 0.95f;
            AddLine(_gridSafeArea, areaLeft, areaTop, areaLeft, areaBottom);
            AddLine(_gridSafeArea, areaRight, areaTop, areaRight, areaBottom);
            AddLine(_gridSafeArea, areaLeft, areaTop, areaRight, areaTop);
            AddLine(_gridSafeArea, areaLeft, areaBottom, areaRight, areaBottom);
        }

        var count = canvas.Save();
        try
        {
            canvas.ClipRect(sceneRect, SKClipOperation.Intersect, antialias: false);
            // One shadow paint serves both paths: solid under the lines and dashed under the safe
            // area, using the same dash as the yellow stroke so the two align. Shadows are drawn
            // first, so the light strokes end up on top.
            _gridShadowPaint!.PathEffect = null;
            canvas.DrawPath(_gridLines!, _gridShadowPaint);
            _gridShadowPaint.PathEffect = _gridDash;
            canvas.DrawPath(_gridSafeArea!, _gridShadowPaint);
            canvas.DrawPath(_gridLines!, _gridLinePaint!);
            canvas.DrawPath(_gridSafeArea!, _gridSafePaint!);
        }
        finally
        {
            canvas.RestoreToCount(count);
        }
    }

    private static void AddLine(SKPath path, float x1, float y1, float x2, float y2)
    {
        path.MoveTo(x1, y1);
        path.LineTo(x2, y2);
    }

    /// <summary>
    /// The warning is logged only when a widget first fails. Repeated failures on later frames stay
    /// silent until Failed is cleared.
    /// </summary>
    private static void HideFailedWidget(WidgetState entry, Exception failure)
    {
        entry.Visible = false;
        var newFailure = !entry.Failed;
        entry.Failed = true;
        if (newFailure)
        {
            DiagnosticsLogger.Warn(
                nameof(SkiaProjectionOverlay),
                $"Widget {entry.Kind} hidden until next show/configuration: {failure}");
        }
    }

    /// <summary>
    /// Tries to dispose every resource even after one throws. A single failure is rethrown with its
    /// original stack, and several are wrapped in an AggregateException. References are cleared
    /// only when all disposals succeed.
    /// </summary>
    private static void DisposeWidget(WidgetState entry)
    {
        List<Exception>? failures = null;
        DisposeResource(entry.Picture, ref failures);
        DisposeResource(entry.RetiredPicture, ref failures);
        DisposeResource(entry.Widget, ref failures);
        DisposeResource(entry.CompositePaint, ref failures);
        if (failures is [{ } single]) ExceptionDispatchInfo.Throw(single);
        if (failures is not null) throw new AggregateException(failures);
        entry.Picture = null;
        entry.RetiredPicture = null;
        entry.Widget = null;
    }

    /// <summary>
    /// A captured failure is rethrown even on repeated calls. _disposed is set first, so a failing
    /// cleanup is not run again, and all failures are collected into one stored AggregateException.
    /// </summary>
    public void Dispose()
    {
        _cleanupFailure?.Throw();
        if (_disposed) return;
        _disposed = true;

        List<Exception>? failures = null;
        foreach (var entry in _widgets)
        {
            if (entry is null) continue;
            try { DisposeWidget(entry); }
            catch (Exception ex) { AddCleanupFailure(ref failures, ex); }
        }
        DisposeResource(_gridLines, ref failures);
        DisposeResource(_gridSafeArea, ref failures);
        DisposeResource(_gridShadowPaint, ref failures);
        DisposeResource(_gridLinePaint, ref failures);
        DisposeResource(_gridSafePaint, ref failures);
        DisposeResource(_gridDash, ref failures);
        DisposeResource(_elementControlsPainter, ref failures);
        DisposeResource(_radialMenuPainter, ref failures);
        DisposeResource(_toolAreaIndicator, ref failures);
        DisposeResource(_selectionAreaPaint, ref failures);
        DisposeResource(_calibrationPainter, ref failures);
        if (failures is not null)
        {
            _cleanupFailure = ExceptionDispatchInfo.Capture(
                new AggregateException("Projector overlay cleanup failed.", failures));
            _cleanupFailure.Throw();
        }
    }

    /// <summary>
    /// Collects a disposal error instead of stopping at it, and skips a null resource.
    /// </summary>
    private static void DisposeResource(IDisposable? resource, ref List<Exception>? failures)
    {
        try { resource?.Dispose(); }
        catch (Exception ex) { AddCleanupFailure(ref failures, ex); }
    }

    /// <summary>
    /// The list is created only on the first failure, so a clean pass allocates nothing.
    /// </summary>
    private static void AddCleanupFailure(ref List<Exception>? failures, Exception failure)
    {
        (failures ??= []).Add(failure);
    }
}
