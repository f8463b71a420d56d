/*
 * Renders projection overlay widgets into per-widget Direct3D 11 textures and composites them onto
 * a projection render target, with a calibration frame able to replace all of them. Update runs
 * once per frame: while the calibration source has a frame, only that frame is rasterized;
 * otherwise it trims teleprompter GPU pools, redoes layout after a config change or resize,
 * rereads the shared overlay snapshot when its version moves or the teleprompter scrolls, and
 * redraws each visible widget whose version changed. Most widgets draw on a Skia CPU surface that
 * is copied into a dynamic texture, while the teleprompter is rasterized on the GPU into a
 * background texture and a taller text texture. Blit then draws either the calibration texture
 * alone, or the non-positioned widgets in layer order followed by the positioned markers placed
 * inside the scene rectangle. The widget, state and version arrays are parallel by index, and the
 * configured widget kinds occupy the first indices.
 */
using System.Runtime.ExceptionServices;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.Projection.Overlay;
using SkiaSharp;
using System.Drawing;

namespace CallaVia.Studio.Engine.Windows.Compositor.Overlay;

internal sealed partial class ProjectionOverlay : IDisposable
{
    /// <summary>
    /// Source handed in by SetCalibrationOverlayState; its Frame decides whether calibration mode
    /// is on.
    /// </summary>
    private ProjectionCalibrationOverlayState? _calibrationSource;
    /// <summary>
    /// Last frame object accepted for drawing, compared by reference so an unchanged frame is not
    /// redrawn.
    /// </summary>
    private ProjectionCalibrationFrame? _calibrationFrame;
    /// <summary>
    /// Single reusable state that holds the full-window calibration texture.
    /// </summary>
    private readonly WidgetState _calibrationWidget = new();
    private ProjectionCalibrationPainter? _calibrationPainter;

    /// <summary>
    /// True once UpdateCalibration has accepted a frame, not merely when a source is set, and false
    /// again only after an Update that finds no frame.
    /// </summary>
    internal bool IsCalibrationActive
        => _calibrationFrame is not null;

    /// <summary>
    /// Only stores the source; the frame is picked up at the next Update, so Blit keeps showing
    /// whatever that Update prepared.
    /// </summary>
    internal void SetCalibrationOverlayState(ProjectionCalibrationOverlayState? source)
    {
        _calibrationSource = source;
    }

    /// <summary>
    /// Returns true while calibration owns the overlay, so Update skips the widgets, and false when
    /// the source has no frame.
    /// </summary>
    private bool UpdateCalibration(int width, int height)
    {
        var frame = _calibrationSource?.Frame;
        if (frame is null)
        {
            // Leaving calibration frees its texture and sets _lastVersion to -1, so the next
            // widget pass rereads the snapshot instead of trusting cached state.
            if (_calibrationFrame is not null)
            {
                _calibrationFrame = null;
                DisposeWidgetGpu(_calibrationWidget);
                _lastVersion = -1;
            }
            return false;
        }

        var bounds = SKRect.Create(width, height);
        // The same frame that already failed stays failed, even after a resize; only a different
        // frame object clears the flag at the next step.
        if (ReferenceEquals(frame, _calibrationFrame)
            && _calibrationWidget.Failed)
            return true;
        // The same frame with a live texture at the current window size needs no redraw.
        if (ReferenceEquals(frame, _calibrationFrame)
            && _calibrationWidget.Srv is not null
            && _calibrationWidget.Bounds == bounds)
            return true;

        _calibrationWidget.Failed = false;
        // A size change drops the GPU resources so EnsureWidgetResources reallocates at the new
        // size; at the same size a new frame reuses the existing texture.
        if (_calibrationWidget.Bounds != bounds)
        {
            DisposeWidgetGpu(_calibrationWidget);
            _calibrationWidget.Bounds = bounds;
        }

        // The frame is recorded before drawing, so a failure below is tied to it and the first
        // early return stops retries for that frame.
        _calibrationFrame = frame;
        try
        {
            EnsureWidgetResources(_calibrationWidget);
            var surface = _calibrationWidget.Surface;
            var texture = _calibrationWidget.Tex;
            if (surface is null || texture is null)
                throw new InvalidOperationException("Calibration projection overlay is unavailable.");
            _calibrationPainter ??= new ProjectionCalibrationPainter();

            // The clear is needed because the surface is reused across frames and the painter may
            // not cover every pixel.
            surface.Canvas.Clear(SKColors.Transparent);
            _calibrationPainter.Draw(surface.Canvas, frame, width, height);
            surface.Flush();
            using var pixmap = surface.PeekPixels();
            if (pixmap is null || !UploadPixels(texture, width, height, pixmap))
                throw new InvalidOperationException("Calibration projection overlay upload failed.");
        }
        catch (Exception exception)
        {
            _calibrationWidget.Failed = true;
            _calibrationSource?.ReportFailure(exception);
            DiagnosticsLogger.Error("ProjectionOverlay", exception);
        }
        return true;
    }

    private void BlitCalibration(
        D3D11CompositorDevice compositor,
        ID3D11RenderTargetView destination,
        int width,
        int height)
    {
        // Nothing is drawn, and MarkPresented is not called, when drawing failed, no texture
        // exists or no frame was accepted.
        if (_calibrationWidget.Failed
            || _calibrationWidget.Srv is not { } source
            || _calibrationFrame is not { } frame)
            return;

        // Covers the whole window at opacity 1 with the mirror flag false, whatever
        // MirrorHorizontal is set to.
        compositor.BlitOverlayToProjection(
            destination, source, width, height,
            0, 0, width, height, 1, false, null, false);
        _calibrationSource?.MarkPresented(frame);
    }

    /// <summary>
    /// The painter is disposed and cleared even if releasing the GPU resources throws; a later
    /// calibration draw creates a new one.
    /// </summary>
    private void DisposeCalibration()
    {
        try
        {
            DisposeWidgetGpu(_calibrationWidget);
        }
        finally
        {
            _calibrationPainter?.Dispose();
            _calibrationPainter = null;
        }
    }

    /// <summary>
    /// Gap is also the spacing between widgets in ComputeBandScale.
    /// </summary>
    private const int Margin = 32;
    private const int Gap = 18;
    /// <summary>
    /// Render scale derived from the window width; it sizes positioned widgets and is passed to the
    /// teleprompter layout.
    /// </summary>
    private float _positionedScale = 1;
    private ProjectionOverlayConfig _configuration = new();
    /// <summary>
    /// Set by ApplyConfig so the next Update recomputes layout even when the window size is
    /// unchanged.
    /// </summary>
    private bool _layoutDirty = true;
    private int _viewportWidth;
    private int _viewportHeight;

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;

    /// <summary>
    /// _widgets, _states and _lastWidgetVersion are indexed alike; _configuredWidgetKinds covers
    /// only the leading configured entries.
    /// </summary>
    private IOverlayWidget[] _widgets = [];
    private OverlayWidgetKind[] _configuredWidgetKinds = [];
    /// <summary>
    /// Indices of non-positioned widgets in draw order, rebuilt by each ApplyConfig.
    /// </summary>
    private int[] _blitWidgetIndices = [];
    private bool _configurationInitialized;
    private WidgetState[] _states = [];
    private int[] _lastWidgetVersion = [];
    /// <summary>
    /// Snapshot version last read; -1 forces a reread and, through the per-widget versions, fresh
    /// rasterization.
    /// </summary>
    private int _lastVersion = -1;
    private ProjectionOverlaySnapshot? _snapshot;
    /// <summary>
    /// Nanosecond clock used for teleprompter scroll offset and animation progress.
    /// </summary>
    private readonly Func<long> _nowNs;
    /// <summary>
    /// Test hooks passed through to the GPU teleprompter canvas.
    /// </summary>
    private readonly D3D11SkiaCanvasTestHooks? _teleprompterTestHooks;
    private readonly TeleprompterCanvasRenderer _teleprompterRenderer = new();
    private D3D11SkiaCanvas? _teleprompterCanvas;
    /// <summary>
    /// Canvas whose disposal threw; kept only so TeleprompterGpuSurfaceBytes can still report its
    /// memory.
    /// </summary>
    private D3D11SkiaCanvas? _failedTeleprompterCanvas;
    /// <summary>
    /// Disposal failure captured by DisposeGpuTeleprompter; while set, every teleprompter draw and
    /// disposal rethrows it.
    /// </summary>
    private ExceptionDispatchInfo? _teleprompterCleanupFailure;

    public ProjectionOverlay(
        ID3D11Device device,
        ID3D11DeviceContext context,
        ProjectionOverlayConfig config,
        Func<long>? nowNs = null,
        D3D11SkiaCanvasTestHooks? teleprompterTestHooks = null)
    {
        _device = device;
        _context = context;
        // Falls back to the monotonic clock when no clock is injected.
        _nowNs = nowNs ?? (() => MonotonicClock.NowNs);
        _teleprompterTestHooks = teleprompterTestHooks;
        // Builds the widgets and layer order, so a new overlay can be updated at once.
        ApplyConfig(config);
    }

    /// <summary>
    /// Creates the configured widgets in order, then the five fixed input-feedback and menu
    /// widgets, and allocates matching state and version arrays.
    /// </summary>
    private void BuildWidgets(OverlayWidgetKind[] configuredKinds)
    {
        var widgets = new List<IOverlayWidget>(
            OverlayWidgetFactory.CanonicalOrder.Count + 5);
        try
        {
            foreach (var kind in configuredKinds)
                widgets.Add(OverlayWidgetFactory.Create(kind));
            // Input feedback displays and the radial menu are always present;
            // they are not configurable widget slots.
            widgets.Add(new TouchContactWidget());
            widgets.Add(new ToolAreaWidget());
            widgets.Add(new SelectionAreaWidget());
            widgets.Add(new ElementControlsWidget());
            widgets.Add(new RadialDrawingMenuWidget());
        }
        catch
        {
            // If any creation throws, the widgets created so far are disposed and the error
            // rethrown, leaving every field unchanged.
            foreach (var widget in widgets)
                widget.Dispose();
            throw;
        }

        _widgets = widgets.ToArray();
        _configuredWidgetKinds = configuredKinds;
        _configurationInitialized = true;
        _states = new WidgetState[_widgets.Length];
        _lastWidgetVersion = new int[_widgets.Length];
        // Every state starts invisible, unfailed, at scale and opacity 1, without GPU resources.
        for (var i = 0; i < _states.Length; i++) _states[i] = new WidgetState();
    }

    /// <summary>
    /// Each call makes layout dirty and clears all widget failures; widgets are rebuilt only when
    /// the ordered list of enabled kinds differs, e.g. going from A,B to B,A rebuilds, while only
    /// changing opacity does not.
    /// </summary>
    public void ApplyConfig(ProjectionOverlayConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var configuredKinds = ResolveConfiguredWidgetKinds(config);
        var structureChanged = !_configurationInitialized
            || !_configuredWidgetKinds.AsSpan().SequenceEqual(configuredKinds);

        _configuration = config;
        _layoutDirty = true;
        _lastVersion = -1;
        foreach (var state in _states)
        {
            state.Failed = false;
            state.LastFailure = null;
        }
        if (structureChanged)
        {
            DisposeWidgets();
            BuildWidgets(configuredKinds);
            _lastVersion = -1;
            // Dropping the snapshot forces Update to read a fresh one for the new widgets.
            _snapshot = null;
        }
        // Orders non-positioned widgets by the Layer set for their kind name (0 if unset), with
        // the teleprompter first among equal layers; OrderBy is stable, so other ties keep their
        // index order.
        _blitWidgetIndices = Enumerable.Range(0, _widgets.Length)
            .Where(i => _widgets[i] is not IPositionedOverlayWidget)
            .OrderBy(i => config.WidgetSettings.GetValueOrDefault(
                _configuredWidgetKinds[i].ToString())?.Layer ?? 0)
            .ThenBy(i => _widgets[i] is TeleprompterWidget ? 0 : 1)
            .ToArray();
    }

    /// <summary>
    /// Keeps the effective order but only the kinds listed as enabled; a null EnabledWidgets list
    /// yields no configured widgets, e.g. order A,B,C with enabled C,A gives A,C.
    /// </summary>
    private static OverlayWidgetKind[] ResolveConfiguredWidgetKinds(
        ProjectionOverlayConfig config)
    {
        var enabled = new HashSet<OverlayWidgetKind>(config.EnabledWidgets ?? []);
        return config.GetEffectiveWidgetOrder().Where(enabled.Contains).ToArray();
    }

    /// <summary>
    /// Non-positive sizes leave all state untouched; calibration, when active, bypasses trimming,
    /// layout and widgets entirely.
    /// </summary>
    public void Update(int winW, int winH = 1080)
    {
        if (winW <= 0 || winH <= 0) return;
        if (UpdateCalibration(winW, winH))
            return;
        // Stopwatch ticks for pool trimming, which uses a different time base from the nanosecond
        // clock used for animation.
        var frameTimestamp = Stopwatch.GetTimestamp();
        TrimTeleprompterGpuResources(
            frameTimestamp,
            D3D11SceneGraphRenderer.PoolTrimWindow);
        if (_layoutDirty || winW != _viewportWidth || winH != _viewportHeight)
            UpdateLayout(winW, winH);

        var nextVersion = ProjectionOverlayState.Instance.Version;
        var needsSnapshot = nextVersion != _lastVersion || _snapshot is null;
        // With an unchanged version, work continues only if the teleprompter scroll reports
        // motion; a null scroll also returns here.
        if (!needsSnapshot && _snapshot!.TeleprompterScroll is not { HasMotion: true })
            return;
        if (needsSnapshot)
        {
            _lastVersion = nextVersion;
            _snapshot = ProjectionOverlayState.Instance.ReadSnapshot();
        }
        var snapshot = _snapshot!;
        var frameTimestampNs = _nowNs();
        for (var i = 0; i < _widgets.Length; i++)
        {
            var w = _widgets[i];
            var st = _states[i];
            try
            {
                // Positioned widgets are shown only when gestures and menus are enabled, and any
                // widget only when it reports itself visible for this snapshot.
                var intended = (w is not IPositionedOverlayWidget
                        || _configuration.ShowGesturesAndMenus)
                    && w.IsVisible(snapshot);
                if (intended && !st.PrevIntended)
                {
                    // Off->on gives a failed widget a fresh attempt. A widget that stays
                    // visible keeps its failure instead of re-throwing every frame.
                    st.Failed = false;
                    st.LastFailure = null;
                }
                st.PrevIntended = intended;
                st.Visible = intended;
                if (!st.Visible) continue;
                if (st.Failed)
                {
                    st.Visible = false;
                    continue;
                }
                // A missing scroll gives NaN progress; double.Equals treats NaN as equal to NaN,
                // so a still teleprompter with an unchanged version is skipped.
                var widgetVersion = w.GetVersion(snapshot);
                var motionProgress = snapshot.TeleprompterScroll?.GetAnimationProgress(frameTimestampNs)
                    ?? double.NaN;
                // Redraw is skipped when a texture exists, the widget version matches and, for the
                // teleprompter, motion progress is unchanged.
                if (st.Srv is not null
                    && widgetVersion == _lastWidgetVersion[i]
                    && (w is not TeleprompterWidget
                        || motionProgress.Equals(st.LastMotionProgress)))
                    continue;
                if (w is TeleprompterWidget teleprompter)
                {
                    // The content-changed flag is true only when the version moved; pure scrolling
                    // just repositions or redraws the text texture.
                    RasterizeTeleprompterGpu(
                        st,
                        teleprompter,
                        snapshot,
                        frameTimestampNs,
                        widgetVersion != _lastWidgetVersion[i]);
                    st.LastMotionProgress = motionProgress;
                    _lastWidgetVersion[i] = widgetVersion;
                    continue;
                }

                // A failed allocation marks the state failed and leaves the surface null, which
                // hides the widget for this frame.
                EnsureWidgetResources(st);
                if (st.Surface is null || st.Tex is null)
                {
                    st.Visible = false;
                    continue;
                }

                var canvas = st.Surface.Canvas;
                // Save and RestoreToCount undo the scale after drawing, so transforms do not build
                // up on the reused surface across frames.
                var saved = canvas.Save();
                try
                {
                    canvas.Clear(SKColors.Transparent);
                    // Only configured widgets have settings; the fixed widgets at higher indices
                    // always get null.
                    var settings = i < _configuredWidgetKinds.Length
                        && _configuration.WidgetSettings.TryGetValue(
                            _configuredWidgetKinds[i].ToString(),
                            out var widgetSettings)
                        ? widgetSettings
                        : null;
                    // User overrides fix the widget's content space to one render tile;
                    // the explicit stretch differs per axis.
                    if (settings?.WidthFraction.HasValue == true
                        || settings?.HeightFraction.HasValue == true)
                        canvas.Scale(st.Bounds.Width / w.Width, st.Bounds.Height / w.Height);
                    else
                        canvas.Scale(st.Scale);
                    w.Draw(canvas, snapshot);
                }
                finally
                {
                    canvas.RestoreToCount(saved);
                }
                st.Surface.Flush();

                using var pixmap = st.Surface.PeekPixels();
                // The upload copies the tile size from Bounds, so the surface must be at least
                // that large, which EnsureWidgetResources guarantees from the same Bounds.
                if (pixmap is null || !UploadPixels(st.Tex, (int)st.Bounds.Width, (int)st.Bounds.Height, pixmap))
                {
                    st.Visible = false;
                    continue;
                }
                // The version is recorded only after a successful upload, so a failed draw is
                // retried on a later frame.
                _lastWidgetVersion[i] = widgetVersion;
            }
            catch (Exception ex)
            {
                // The warning is logged only on the first failure; the widget stays hidden until
                // it becomes not intended and then intended again.
                st.LastFailure = ex;
                st.Visible = false;
                if (!st.Failed)
                    DiagnosticsLogger.Warn(
                        "ProjectionOverlay",
                        $"Widget {_widgets[i].GetType().Name} hidden until next show: {ex}");
                st.Failed = true;
            }
        }
    }

    /// <summary>
    /// Recomputes scale, opacity and window-pixel bounds for every widget; the GPU textures are
    /// kept unless scale or size changed.
    /// </summary>
    private void UpdateLayout(int width, int height)
    {
        _positionedScale = ComputeRenderScale(width);
        var items = new List<OverlayLayoutItem>(_configuredWidgetKinds.Length);
        for (var i = 0; i < _configuredWidgetKinds.Length; i++)
        {
            // Teleprompter, subtitles and positioned widgets have their own placement rules and
            // are left out of the automatic arrangement.
            if (_widgets[i] is TeleprompterWidget or SubtitleWidget
                or IPositionedOverlayWidget)
                continue;
            items.Add(new OverlayLayoutItem(
                _configuredWidgetKinds[i],
                _widgets[i].Width,
                _widgets[i].Height));
        }
        // Placements come back in the order items were added and are consumed below by
        // automaticIndex in the same widget order.
        var automaticPlacements = ProjectionOverlayLayout.Arrange(
            width,
            height,
            CollectionsMarshal.AsSpan(items),
            _configuration);
        var automaticIndex = 0;
        for (var i = 0; i < _widgets.Length; i++)
        {
            var widget = _widgets[i];
            var state = _states[i];
            float nextScale;
            var nextOpacity = 1f;
            SKRect nextBounds;
            // Positioned widgets scale with the render scale regardless of per-widget
            // overrides (which describe the layout's content space, not the tile pixels).
            if (widget is IPositionedOverlayWidget)
            {
                // Positioned tiles are rounded up to whole pixels, e.g. a 120-wide widget at scale
                // 1.5 gives a 180-pixel tile.
                nextScale = _positionedScale;
                nextBounds = SKRect.Create(
                    MathF.Ceiling(widget.Width * nextScale),
                    MathF.Ceiling(widget.Height * nextScale));
            }
            else if (widget is SubtitleWidget)
            {
                // Subtitle bounds come from the window size and the effective subtitle scale
                // divided by 0.85, and the drawing scale follows from the resulting width.
                nextBounds = SubtitleWidget.ResolveBounds(
                    width,
                    height,
                    _configuration.GetEffectiveWidgetScale(
                        OverlayWidgetKind.Subtitles) / 0.85f);
                nextOpacity = _configuration.GetEffectiveWidgetOpacity(
                    OverlayWidgetKind.Subtitles);
                nextScale = nextBounds.Width / widget.Width;
                // Upload an integral surface at an integral position to keep glyph
                // masks stable during resizes.
                nextBounds = SKRect.Create(
                    MathF.Round(nextBounds.Left),
                    MathF.Round(nextBounds.Top),
                    Math.Max(1, MathF.Ceiling(nextBounds.Width)),
                    Math.Max(1, MathF.Ceiling(nextBounds.Height)));
            }
            else if (widget is TeleprompterWidget teleprompter)
            {
                nextScale = 1;
                var resolved = ProjectionOverlayLayout.ResolveTeleprompterBounds(
                    _configuration.Teleprompter, width, height);
                // The prompter's rectangle and text layout remain integral.
                nextBounds = SKRect.Create(
                    MathF.Round(resolved.Left),
                    MathF.Round(resolved.Top),
                    MathF.Ceiling(resolved.Width),
                    MathF.Ceiling(resolved.Height));
                // The teleprompter is laid out at the integer size it will be rasterized at, with
                // the positioned render scale.
                teleprompter.Configure(
                    _configuration.Teleprompter,
                    (int)nextBounds.Width,
                    (int)nextBounds.Height,
                    _positionedScale);
            }
            else
            {
                var placement = automaticPlacements[automaticIndex++];
                nextScale = placement.Scale;
                nextOpacity = placement.Opacity;
                nextBounds = placement.Bounds;
            }
            // Only a change in scale or size frees the textures; a pure move keeps them, since
            // only Bounds position is used at blit time.
            if (state.Scale != nextScale || state.Bounds.Size != nextBounds.Size)
                DisposeWidgetGpu(state);
            state.Scale = nextScale;
            state.Opacity = nextOpacity;
            state.Bounds = nextBounds;
        }

        _viewportWidth = width;
        _viewportHeight = height;
        _layoutDirty = false;
        // Cached widget textures are scale-dependent; force rasterize at the next Update.
        _lastVersion = -1;
    }

    /// <summary>
    /// The scene rectangle places positioned markers; the window size is passed on to each blit.
    /// </summary>
    public void Blit(
        D3D11CompositorDevice compositor,
        ID3D11RenderTargetView dstRtv,
        int winW,
        int winH,
        int sceneX,
        int sceneY,
        int sceneWidth,
        int sceneHeight)
    {
        if (winW <= 0 || winH <= 0) return;
        // Calibration replaces every widget and marker while active.
        if (IsCalibrationActive)
        {
            BlitCalibration(compositor, dstRtv, winW, winH);
            return;
        }
        // Blit each renderable widget in layer order; hidden widgets are skipped.
        foreach (var i in _blitWidgetIndices)
            BlitWidget(compositor, dstRtv, winW, winH, i);
        // Positioned markers are placed from the shared normalized positions
        // relative to the scene rectangle.
        LayoutPositionedWidgets(
            compositor,
            dstRtv,
            winW,
            winH,
            sceneX,
            sceneY,
            sceneWidth,
            sceneHeight);
    }

    /// <summary>
    /// Visible is recomputed by Update, and Srv can be null after a failed or skipped allocation.
    /// </summary>
    private bool IsRenderable(int i)
        => _states[i].Visible && _states[i].Srv is not null;

    /// <summary>
    /// Draws each position of each renderable positioned widget from the last snapshot, stretching
    /// the same texture to a size computed per position.
    /// </summary>
    private void LayoutPositionedWidgets(
        D3D11CompositorDevice compositor,
        ID3D11RenderTargetView dstRtv,
        int winW,
        int winH,
        int sceneX,
        int sceneY,
        int sceneWidth,
        int sceneHeight)
    {
        var snapshot = _snapshot;
        if (snapshot is null || sceneWidth <= 0 || sceneHeight <= 0) return;
        for (var i = 0; i < _widgets.Length; i++)
        {
            if (!IsRenderable(i)
                || _widgets[i] is not IPositionedOverlayWidget positioned) continue;
            var count = positioned.GetPositionCount(snapshot);
            for (var positionIndex = 0; positionIndex < count; positionIndex++)
            {
                if (!positioned.TryGetNormalizedCenter(
                    snapshot, positionIndex, out var centerNormX, out var centerNormY))
                    continue;
                // The default marker size is the tile size from layout; the checks below override
                // it from the snapshot regions scaled to the scene.
                var width = (int)_states[i].Bounds.Width;
                var height = (int)_states[i].Bounds.Height;
                // Selection segments are separate markers, but share one positional
                // target; the horizontal segments are wide and the vertical ones tall.
                var isToolArea = _widgets[i] is ToolAreaWidget;
                if (_widgets[i] is SelectionAreaWidget && snapshot.SelectionArea is { } region)
                {
                    // Even selection indices are 2-pixel-high horizontal segments and odd ones
                    // 2-pixel-wide vertical segments, e.g. a region 0.25 wide in a 1920 scene
                    // gives a 480x2 segment.
                    width = positionIndex % 2 == 0
                        ? Math.Max(1, (int)MathF.Round(region.Width * sceneWidth))
                        : 2;
                    height = positionIndex % 2 == 0
                        ? 2
                        : Math.Max(1, (int)MathF.Round(region.Height * sceneHeight));
                }
                if (isToolArea && snapshot.ToolArea is { } toolArea)
                {
                    // The tool area uses its radii as diameters, e.g. RadiusX 0.05 in a 1920-wide
                    // scene gives 192 pixels.
                    width = Math.Max(1, (int)MathF.Round(2 * toolArea.RadiusX * sceneWidth));
                    height = Math.Max(
                        1,
                        (int)MathF.Round(2 * toolArea.RadiusY * sceneHeight));
                }
                if (_widgets[i] is ElementControlsWidget
                    && snapshot.ElementControls is { } controls)
                {
                    width = Math.Max(1, (int)MathF.Round(controls.Width * sceneWidth));
                    height = Math.Max(1, (int)MathF.Round(controls.Height * sceneHeight));
                }
                if (_widgets[i] is RadialDrawingMenuWidget
                    && snapshot.RadialMenu is { } radialMenu)
                {
                    width = Math.Max(1, (int)MathF.Round(radialMenu.Width * sceneWidth));
                    height = Math.Max(1, (int)MathF.Round(radialMenu.Height * sceneHeight));
                }
                var bounds = ResolvePositionedBounds(
                    centerNormX,
                    centerNormY,
                    sceneX,
                    sceneY,
                    sceneWidth,
                    sceneHeight,
                    width,
                    height);
                if (isToolArea)
                    // Tool areas keep their exact, unclamped center.
                    bounds = (
                        sceneX + (int)MathF.Round(centerNormX * sceneWidth) - width / 2,
                        sceneY + (int)MathF.Round(centerNormY * sceneHeight) - height / 2,
                        width,
                        height);

                // Selection and tool-area markers get the scene rectangle as the clip rectangle;
                // other markers get none.
                compositor.BlitOverlayToProjection(
                    dstRtv,
                    _states[i].Srv!,
                    winW,
                    winH,
                    bounds.X,
                    bounds.Y,
                    bounds.Width,
                    bounds.Height,
                    1,
                    isToolArea,
                    _widgets[i] is SelectionAreaWidget || isToolArea
                        ? new Rectangle(sceneX, sceneY, sceneWidth, sceneHeight)
                        : null,
                    _configuration.MirrorHorizontal);
            }
        }
    }

    /// <summary>
    /// Converts a normalized center into a top-left rectangle; non-finite coordinates become 0 and
    /// others are clamped to 0..1.
    /// </summary>
    internal static (int X, int Y, int Width, int Height) ResolvePositionedBounds(
        float normalizedX,
        float normalizedY,
        int sceneX,
        int sceneY,
        int sceneWidth,
        int sceneHeight,
        int width,
        int height)
    {
        normalizedX = float.IsFinite(normalizedX)
            ? Math.Clamp(normalizedX, 0, 1)
            : 0;
        normalizedY = float.IsFinite(normalizedY)
            ? Math.Clamp(normalizedY, 0, 1)
            : 0;
        // E.g. x 1.2 clamps to 1, so with sceneX 100 and sceneWidth 1000 the center is 1100; a
        // width of 51 halves to 25 by integer division, giving left 1075.
        var centerX = sceneX + (int)MathF.Round(sceneWidth * normalizedX);
        var centerY = sceneY + (int)MathF.Round(sceneHeight * normalizedY);
        // The center is clamped to the scene; the marker's edges are not.
        var left = centerX - width / 2;
        var top = centerY - height / 2;
        return (left, top, width, height);
    }

    internal static float ComputeRenderScale(int winW) =>
        ProjectionOverlayLayout.ComputeRenderScale(winW);

    /// <summary>
    /// Shrinks the preferred scale so widgets, gaps and a top margin fit the window; non-positive
    /// inputs return the preferred scale unchanged.
    /// </summary>
    internal static float ComputeBandScale(
        int windowWidth,
        float preferredScale,
        int totalWidgetWidth,
        int widgetCount,
        bool allWidgetsEnabled)
    {
        if (windowWidth <= 0 || totalWidgetWidth <= 0 || widgetCount <= 0) return preferredScale;
        const int defaultTopMargin = 64;
        const int widgetGap = Gap;
        // E.g. widths totalling 1800 with 3 widgets need 1800 + 64 + 36 = 1900, so a 1920 window
        // allows about 1.01 and a preferred 1 is kept.
        float totalRequired = totalWidgetWidth + defaultTopMargin + widgetGap * Math.Max(0, widgetCount - 1);
        return Math.Min(preferredScale, windowWidth / totalRequired);
    }

    /// <summary>
    /// Test accessors expose per-widget state; the first two return null for out-of-range indices
    /// or missing resources.
    /// </summary>
    internal int? WidgetCanvasSaveCountForTest(int index) =>
        index >= 0 && index < _states.Length && _states[index].Surface is { } surface
            ? surface.Canvas.SaveCount
            : null;

    internal (int Width, int Height)? WidgetTextureSizeForTest(int index) =>
        index >= 0 && index < _states.Length && _states[index].Tex is { } texture
            ? ((int)texture.Description.Width, (int)texture.Description.Height)
            : null;

    internal int WidgetTextureAllocationCountForTest(int index) =>
        _states[index].TextureAllocationCount;

    /// <summary>
    /// Renderable and not marked failed.
    /// </summary>
    internal bool WidgetIsVisibleForTest(int index) =>
        IsRenderable(index) && !_states[index].Failed;

    internal Exception? WidgetFailureForTest(int index) => _states[index].LastFailure;

    /// <summary>
    /// Draws the widget texture at its bounds, truncated to integers, with its opacity and the
    /// configured mirroring.
    /// </summary>
    private void BlitWidget(
        D3D11CompositorDevice compositor,
        ID3D11RenderTargetView dstRtv,
        int winW,
        int winH,
        int index)
    {
        if (!IsRenderable(index)) return;
        var st = _states[index];
        compositor.BlitOverlayToProjection(
            dstRtv,
            st.Srv!,
            winW,
            winH,
            (int)st.Bounds.Left,
            (int)st.Bounds.Top,
            (int)st.Bounds.Width,
            (int)st.Bounds.Height,
            st.Opacity,
            false,
            null,
            _configuration.MirrorHorizontal);
        // Only the teleprompter has a text texture; it is drawn two rows taller, shifted up by
        // TextShift, and clipped to the widget bounds so the gutter rows and the sub-pixel offset
        // never show outside.
        if (st.TextSrv is { } textSource)
            compositor.BlitOverlayToProjection(
                dstRtv,
                textSource,
                winW,
                winH,
                st.Bounds.Left,
                st.Bounds.Top + st.TextShift,
                st.Bounds.Width,
                st.Bounds.Height + 2,
                st.Opacity,
                false,
                new Rectangle(
                    (int)st.Bounds.Left,
                    (int)st.Bounds.Top,
                    (int)st.Bounds.Width,
                    (int)st.Bounds.Height),
                _configuration.MirrorHorizontal);
    }

    /// <summary>
    /// Allocates a texture, view and Skia surface unless all three exist; a partial set is freed
    /// first so they always share one size.
    /// </summary>
    private void EnsureWidgetResources(WidgetState st)
    {
        if (st.Tex is not null && st.Srv is not null && st.Surface is not null) return;
        DisposeWidgetGpu(st);
        var w = (int)st.Bounds.Width;
        var h = (int)st.Bounds.Height;
        try
        {
            // Dynamic usage with CPU write lets UploadPixels map it with WriteDiscard each frame.
            st.Tex = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)w,
                Height = (uint)h,
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write
            });
            st.TextureAllocationCount++;
            st.Srv = _device.CreateShaderResourceView(st.Tex);
            // BGRA premultiplied matches the texture format, so pixel rows are copied without
            // conversion.
            st.Surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        }
        catch (Exception ex)
        {
            // A widget that cannot be allocated is hidden instead of failing the
            // whole overlay.
            DisposeWidgetGpu(st);
            st.Failed = true;
            DiagnosticsLogger.Warn(
                "ProjectionOverlay",
                "Widget resource alloc failed (widget hidden until next show): "
                + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Frees both texture pairs and the surface; LastIntegerOffset goes back to NaN so the
    /// teleprompter text is redrawn after reallocation.
    /// </summary>
    private static void DisposeWidgetGpu(WidgetState st)
    {
        st.Srv?.Dispose();
        st.Tex?.Dispose();
        st.Surface?.Dispose();
        st.TextSrv?.Dispose();
        st.TextTex?.Dispose();
        st.Srv = null;
        st.Tex = null;
        st.Surface = null;
        st.TextSrv = null;
        st.TextTex = null;
        st.LastIntegerOffset = double.NaN;
    }

    /// <summary>
    /// Copies w*4 bytes per row because the Skia row pitch and the mapped row pitch may differ;
    /// returns false when Skia exposes no pixels.
    /// </summary>
    private unsafe bool UploadPixels(ID3D11Texture2D tex, int w, int h, SKPixmap pixmap)
    {
        var src = (byte*)pixmap.GetPixels();
        if ((nint)src is 0) return false;
        var srcPitch = pixmap.RowBytes;
        var rowBytes = w * 4;
        var mapped = false;
        try
        {
            var m = _context.Map(tex, 0, MapMode.WriteDiscard, MapFlags.None);
            mapped = true;
            var dst = (byte*)m.DataPointer;
            var dstPitch = (int)m.RowPitch;
            for (var row = 0; row < h; row++)
                Buffer.MemoryCopy(
                    src + (long)row * srcPitch,
                    dst + (long)row * dstPitch,
                    rowBytes, rowBytes);
        }
        finally
        {
            // Unmap runs only when Map succeeded, so a failing Map is not followed by an Unmap.
            if (mapped) _context.Unmap(tex, 0);
        }
        return true;
    }

    public void Dispose()
    {
        DisposeWidgets();
    }

    /// <summary>
    /// Every cleanup step is attempted even if an earlier one throws, and all failures are reported
    /// together at the end.
    /// </summary>
    private void DisposeWidgets()
    {
        var failures = default(List<Exception>);
        try { DisposeCalibration(); }
        catch (Exception exception) { (failures ??= []).Add(exception); }
        foreach (var st in _states)
        {
            try { DisposeWidgetGpu(st); }
            catch (Exception exception) { (failures ??= []).Add(exception); }
        }
        foreach (var widget in _widgets)
        {
            try { widget.Dispose(); }
            catch (Exception exception) { (failures ??= []).Add(exception); }
        }
        try { DisposeGpuTeleprompter(); }
        catch (Exception exception) { (failures ??= []).Add(exception); }
        if (failures is not null)
            throw new AggregateException("Projection overlay cleanup failed.", failures);
    }

    /// <summary>
    /// Counts GPU rasterize calls; a content change counts two, a new integer scroll offset one.
    /// </summary>
    internal long TeleprompterGpuRasterizations { get; private set; }
    /// <summary>
    /// Falls back to the failed canvas so memory still held after a failed disposal is reported.
    /// </summary>
    internal long TeleprompterGpuSurfaceBytes =>
        (_teleprompterCanvas ?? _failedTeleprompterCanvas)?.SurfaceBytes ?? 0;

    internal bool HasFailedTeleprompterGpuOwner =>
        _failedTeleprompterCanvas is not null;

    /// <summary>
    /// The text texture needs height + 2 rows; capping height at int.MaxValue - 2 keeps that sum
    /// from overflowing before the size check.
    /// </summary>
    internal static bool SupportsTeleprompterSize(int width, int height)
    {
        const int maximumGutteredHeight = 0x7fff_fffd;
        return height > 0
            && height <= maximumGutteredHeight
            && D3D11SkiaCanvas.SupportsSize(width, checked(height + 2));
    }

    /// <summary>
    /// A trim failure discards the canvas and rethrows; if discarding also fails, both exceptions
    /// are thrown together.
    /// </summary>
    internal void TrimTeleprompterGpuResources(long timestamp, long window)
    {
        try
        {
            _teleprompterCanvas?.TrimIdleSurfaces(timestamp, window);
        }
        catch (Exception trimException)
        {
            try { DisposeGpuTeleprompter(); }
            catch (Exception disposeException)
            {
                throw new AggregateException(
                    "GPU teleprompter trim and cleanup failed.",
                    trimException,
                    disposeException);
            }
            throw;
        }
    }

    /// <summary>
    /// Draws the background once per content change and the text once per whole-pixel scroll step,
    /// leaving sub-pixel motion to the blit offset.
    /// </summary>
    private void RasterizeTeleprompterGpu(
        WidgetState state,
        TeleprompterWidget widget,
        ProjectionOverlaySnapshot snapshot,
        long timestampNs,
        bool contentChanged)
    {
        // After an earlier failed disposal, every draw rethrows that failure instead of using the
        // canvas again.
        _teleprompterCleanupFailure?.Throw();
        var logicalWidth = (int)state.Bounds.Width;
        var logicalHeight = (int)state.Bounds.Height;
        if (!SupportsTeleprompterSize(logicalWidth, logicalHeight))
            throw new ArgumentOutOfRangeException(
                nameof(state),
                "GPU teleprompter viewport including its sampling gutters exceeds the rasterizer limits.");
        var textOffset = widget.GetTextOffset(snapshot, timestampNs);
        var integerOffset = Math.Floor(textOffset);
        // Shifting the gutter source by the whole offset keeps this in (-2, -1].
        state.TextShift = -1f - (float)(textOffset - integerOffset);

        // Both pairs are rebuilt together; a missing member frees the rest first, and the
        // allocation counter rises once per pair.
        if (state.Tex is null || state.Srv is null
            || state.TextTex is null || state.TextSrv is null)
        {
            DisposeWidgetGpu(state);
            try
            {
                state.Tex = CreateTeleprompterTexture(logicalWidth, logicalHeight);
                state.Srv = _device.CreateShaderResourceView(state.Tex);
                state.TextTex = CreateTeleprompterTexture(
                    logicalWidth,
                    checked(logicalHeight + 2));
                state.TextSrv = _device.CreateShaderResourceView(state.TextTex);
                state.TextureAllocationCount++;
                // Fresh textures are empty, so both passes must run regardless of the widget
                // version.
                contentChanged = true;
            }
            catch
            {
                DisposeWidgetGpu(state);
                throw;
            }
        }
        // Created lazily and shared by all frames; it is recreated after DisposeGpuTeleprompter
        // clears it.
        _teleprompterCanvas ??= new D3D11SkiaCanvas(_device, _teleprompterTestHooks);
        try
        {
            if (contentChanged)
            {
                _teleprompterRenderer.Configure(
                    widget,
                    background: true,
                    offset: 0,
                    height: logicalHeight);
                // The background pass fills the logical-size texture at offset 0.
                _teleprompterCanvas.Rasterize(
                    _teleprompterRenderer,
                    logicalWidth,
                    logicalHeight,
                    1,
                    1,
                    0,
                    0,
                    SceneItemRenderContext.NoAnimation,
                    state.Tex);
                TeleprompterGpuRasterizations++;
            }
            if (contentChanged || !integerOffset.Equals(state.LastIntegerOffset))
            {
                // Rendering at integerOffset - 1 over height + 2 leaves one gutter row above and
                // below the visible text, which the negative TextShift moves back into view.
                _teleprompterRenderer.Configure(
                    widget,
                    background: false,
                    offset: (float)(integerOffset - 1),
                    height: checked(logicalHeight + 2));
                _teleprompterCanvas.Rasterize(
                    _teleprompterRenderer,
                    logicalWidth,
                    checked(logicalHeight + 2),
                    1,
                    1,
                    0,
                    0,
                    SceneItemRenderContext.NoAnimation,
                    state.TextTex);
                TeleprompterGpuRasterizations++;
                state.LastIntegerOffset = integerOffset;
            }
        }
        catch (Exception drawException)
        {
            // This is not draw-and-continue: destroying the reusable path owner is
            // safer than leaving its device resources or encoder state in doubt.
            try { DisposeGpuTeleprompter(); }
            catch (Exception cleanupException)
            {
                throw new AggregateException(
                    "GPU teleprompter draw and cleanup failed.",
                    drawException,
                    cleanupException);
            }
            throw;
        }
    }

    /// <summary>
    /// Default usage with no CPU access, since these textures are filled by the GPU canvas rather
    /// than by UploadPixels.
    /// </summary>
    private ID3D11Texture2D CreateTeleprompterTexture(int width, int height)
    {
        return _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
        });
    }

    /// <summary>
    /// Clears the canvas field before disposal; if disposal throws, the canvas and its exception
    /// are kept so later calls rethrow, and the renderer is disposed in either case.
    /// </summary>
    private void DisposeGpuTeleprompter()
    {
        _teleprompterCleanupFailure?.Throw();
        var canvas = _teleprompterCanvas;
        _teleprompterCanvas = null;
        try { canvas?.Dispose(); }
        catch (Exception exception)
        {
            _failedTeleprompterCanvas = canvas;
            _teleprompterCleanupFailure = ExceptionDispatchInfo.Capture(exception);
            throw;
        }
        finally { _teleprompterRenderer.Dispose(); }
    }

    /// <summary>
    /// Per-widget render state: Bounds is in window pixels, and the texture, view and surface live
    /// only between allocation and DisposeWidgetGpu.
    /// </summary>
    private sealed class WidgetState
    {
        public ID3D11Texture2D? Tex;
        public ID3D11ShaderResourceView? Srv;
        public SKSurface? Surface;
        public bool Visible;
        /// <summary>
        /// Whether the widget was intended to show last frame, used to detect the off-to-on switch
        /// that clears failures.
        /// </summary>
        public bool PrevIntended;
        public bool Failed;
        public Exception? LastFailure;
        public SKRect Bounds;
        public int TextureAllocationCount;
        /// <summary>
        /// The text texture and view are used only by the teleprompter.
        /// </summary>
        public ID3D11Texture2D? TextTex;
        public ID3D11ShaderResourceView? TextSrv;
        /// <summary>
        /// Vertical blit offset for the text texture, in (-2, -1].
        /// </summary>
        public float TextShift;
        public float Scale = 1;
        public float Opacity = 1;
        /// <summary>
        /// NaN until the first teleprompter draw, so the first comparison only matches another NaN
        /// progress.
        /// </summary>
        public double LastMotionProgress = double.NaN;
        public double LastIntegerOffset = double.NaN;
    }
}
