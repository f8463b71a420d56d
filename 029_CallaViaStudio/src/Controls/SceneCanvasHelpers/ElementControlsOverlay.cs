/*
 * Shows a floating control panel over the selected scene element: playback controls for media and
 * animated images, zoom and rotate controls for still images, and navigation for non-map browser
 * elements. SetElement and SetTransport bind the panel to an element and its media transport.
 * Events, pointer input, keys and a 120 ms timer all call Refresh. Refresh rebuilds the buttons,
 * places the panel in canvas pixels and publishes an ElementControlsSnapshot to
 * ProjectionOverlayState, which Render and the hit tests then read. Pointer handlers own a single
 * captured pointer and turn presses into button actions, progress scrubbing or volume drags, with
 * seeks serialized through SeekAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Notifications;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal sealed class ElementControlsOverlay : ICanvasOverlay
{
    /// <summary>
    /// Semi-transparent black fill behind the button row and sliders.
    /// </summary>
    private static readonly IBrush Background = new SolidColorBrush(Color.FromArgb(191, 0, 0, 0));

    private readonly SceneCanvas _canvas;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Parsed icon geometries keyed by their path string, so each icon is parsed once and reused on
    /// later frames.
    /// </summary>
    private readonly Dictionary<string, Geometry> _icons = [];
    /// <summary>
    /// Ids of extra pointers that went down while another pointer was already captured; they are
    /// swallowed until released or lost.
    /// </summary>
    private readonly HashSet<int> _ignoredPointers = [];
    private IPointer? _pointer;
    /// <summary>
    /// Button list from the last CreateButtons call, reused while _buttonState is unchanged.
    /// </summary>
    private ImmutableArray<ElementControlButton> _buttons;
    /// <summary>
    /// Inputs the current button list was built from; the trailing values are nested in an inner
    /// tuple.
    /// </summary>
    private (ElementType Type, bool Locked, bool AtMinimumZoom, bool AtMaximumZoom,
        bool SupportsLayerTransport, bool Playing, bool Muted,
        (bool HasDuration, string Culture, bool AnimatedImage)) _buttonState;
    /// <summary>
    /// Hit index under the pointer at press time, or -1; a button runs only if the release lands on
    /// the same index.
    /// </summary>
    private int _pressedIndex = -1;
    private int _hoveredIndex = -1;
    /// <summary>
    /// Stopwatch timestamp of the last hover change, used to delay tooltips by one second.
    /// </summary>
    private long _hoverStarted;
    private bool _seeking;
    private bool _scrubbing;
    private bool _adjustingVolume;
    /// <summary>
    /// Bumped on every element or transport change so a pending SeekAsync can tell its binding is
    /// stale.
    /// </summary>
    private long _bindingVersion;
    /// <summary>
    /// Playback position as a 0..1 fraction; while scrubbing it follows the pointer instead of the
    /// transport.
    /// </summary>
    private double _progress;
    private IMediaTransport? _transport;
    private ElementControlsSnapshot? _snapshot;
    /// <summary>
    /// Panel rectangle in canvas pixels; its width divided by 416 is the scale used by Render and
    /// ToLocal.
    /// </summary>
    private Rect _bounds;
    /// <summary>
    /// Localized error text shown as the tooltip after a failed action until the next action or
    /// rebinding.
    /// </summary>
    private string? _error;

    internal ElementControlsOverlay(SceneCanvas canvas)
    {
        _canvas = canvas;
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(120),
        };
        _timer.Tick += OnTick;
    }

    internal SceneElement? Element { get; private set; }
    internal Rect PanelBounds => _bounds;
    internal ElementControlsSnapshot? Snapshot => _snapshot;
    /// <summary>
    /// True while this overlay owns a pointer or is still swallowing extra ones; keys and new
    /// presses are refused or absorbed meanwhile.
    /// </summary>
    internal bool HasPointerCapture => _pointer is not null || _ignoredPointers.Count > 0;
    public int ZOrder => 110;
    public bool IsActive
    {
        get => Element is not null;
        // Only deactivation has an effect; setting true leaves the binding unchanged.
        set
        {
            if (!value)
            {
                SetElement(null);
            }
        }
    }
    /// <summary>
    /// Binds the panel to an element, or clears it. Unsupported elements are turned into null, so
    /// passing one also hides the panel.
    /// </summary>
    internal void SetElement(SceneElement? element)
    {
        // Only elements with controls enabled and effectively visible qualify, and only with
        // media, image or non-map browser properties.
        if (element is null
            || !element.ShowInteractiveControls
            || !element.EffectiveIsVisible
            || element.Properties is not MediaProperties
                && element.Properties is not ImageProperties
                && element.Properties is not BrowserProperties { IsMap: false })
        {
            element = null;
        }

        if (Element == element)
        {
            return;
        }

        // Drops any drag on the old element before event handlers are swapped.
        CancelPointer();
        if (Element is not null)
        {
            Element.ElementChanged -= OnElementChanged;
        }
        if (Element is not null)
        {
            LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        }

        Element = element;
        // Invalidates any seek started for the previous element.
        _bindingVersion++;
        _hoveredIndex = -1;
        _error = null;
        // The timer runs only while an element is bound; it is restarted below for a new one.
        _timer.Stop();
        SetTransport(element?.MediaSource as IMediaTransport);
        if (element is not null)
        {
            element.ElementChanged += OnElementChanged;
            LocalizationManager.Instance.CultureChanged += OnCultureChanged;
            _timer.Start();
        }

        // Publishes the new snapshot, or clears the published one when element is null.
        Refresh();
    }

    /// <summary>
    /// Swaps the transport subscription and resets seek state; a seek still running for the old
    /// transport will not clear _seeking afterward because the version no longer matches.
    /// </summary>
    private void SetTransport(IMediaTransport? transport)
    {
        if (_transport == transport)
        {
            return;
        }

        CancelPointer();
        if (_transport is not null)
        {
            _transport.TransportStateChanged -= OnTransportChanged;
        }
        _transport = transport;
        _bindingVersion++;
        _seeking = false;
        if (transport is not null)
        {
            transport.TransportStateChanged += OnTransportChanged;
        }
    }

    /// <summary>
    /// Transport events are posted to the UI thread before Refresh touches UI state.
    /// </summary>
    private void OnTransportChanged() => Dispatcher.UIThread.Post(Refresh);

    private void OnCultureChanged() => Refresh();

    /// <summary>
    /// Re-posts itself to the UI thread when raised elsewhere, then drops the binding if the
    /// element no longer qualifies for controls.
    /// </summary>
    private void OnElementChanged(SceneElement element, string property)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnElementChanged(element, property));
            return;
        }
        if (Element != element)
        {
            return;
        }
        if (!element.ShowInteractiveControls || !element.EffectiveIsVisible || element.Properties is BrowserProperties { IsMap: true })
        {
            SetElement(null);
            return;
        }
        // A new media source needs a new transport subscription before refreshing.
        if (property == nameof(SceneElement.MediaSource))
        {
            SetTransport(element.MediaSource as IMediaTransport);
        }
        Refresh();
    }

    /// <summary>
    /// Periodic refresh keeps the progress bar moving and lets the one-second hover tooltip appear
    /// without further input.
    /// </summary>
    private void OnTick(object? sender, EventArgs e) => Refresh();

    /// <summary>
    /// Recomputes layout and state into a new snapshot; nothing is published when the canvas is 16
    /// pixels or less in either dimension or not finite.
    /// </summary>
    internal void Refresh()
    {
        ElementControlsSnapshot? snapshot = null;
        Size size = _canvas.Bounds.Size;
        var element = Element;
        if (element is not null && size.Width > 16 && size.Height > 16
            && double.IsFinite(size.Width) && double.IsFinite(size.Height))
        {
            const double minimumWidth = 16;
            const double margin = 8;
            const double panelWidth = 416;
            // Uses the horizontal scale from the canvas to its top-level window, so the panel can
            // be enlarged when the canvas is shown shrunk.
            double scale = TopLevel.GetTopLevel(_canvas) is { } topLevel
                ? Math.Abs(_canvas.TransformToVisual(topLevel)?.M11 ?? 1) : 1;
            double panelHeight = element.Properties is BrowserProperties ? 112 : element.Properties is MediaProperties ? 196 : 152;
            var buttons = CreateButtons(element);
            double minimumHeight = panelHeight;
            // Content width is 64 per button plus 16 on each side; six buttons give 6*64+32 = 416,
            // exactly the panel width, four buttons give 288.
            double width = buttons.Length * 64 + 2 * minimumWidth;
            // Divides out the display scale, never below 1: at scale 0.5 the controls are drawn at
            // 2x so they keep their on-screen size.
            double controlScale = Math.Max(1 / Math.Max(0.01, scale), 1);
            // Caps the scale so the content fits inside the canvas with an 8-pixel margin per
            // side; a non-positive result leaves the previous snapshot as it is.
            controlScale = Math.Min(controlScale, Math.Min((size.Width - 16) / width, (size.Height - 16) / minimumHeight));
            if (controlScale <= 0)
            {
                return;
            }
            double height = 196 * controlScale;
            double panel = panelWidth * controlScale;
            var bounds = _canvas.ResolveDisplayedPose(element).AxisAlignedBounds;
            double contentWidth = width * controlScale;
            // Offset of the button content inside the wider panel; for 288-wide content at scale 1
            // it is (416-288)/2 = 64.
            double contentLeft = (panel - contentWidth) / 2;
            // Centers the content under the element horizontally and against its bottom edge,
            // clamps both within the margins, then shifts left by contentLeft so the content, not
            // the whole panel, is what gets clamped.
            _bounds = new Rect(Math.Clamp(
                bounds.X + bounds.Width / 2 - contentWidth / 2,
                margin,
                size.Width - contentWidth - margin) - contentLeft,
                Math.Clamp(bounds.Y + bounds.Height - minimumHeight * controlScale, margin, size.Height - minimumHeight * controlScale - margin),
                panel,
                height);
            bool supportsLayerTransport = element.Properties is MediaProperties || IsAnimatedImage(element);
            // During a scrub the pointer owns _progress, so the transport position must not
            // overwrite it.
            if (!_scrubbing)
            {
                // Position over duration, clamped to 0..1; a zero or missing duration gives 0.
                _progress = _transport is { Duration.Ticks: > 0 } transport
                    ? Math.Clamp(transport.Position.TotalSeconds / transport.Duration.TotalSeconds, 0, 1)
                    : 0;
            }
            string? tooltip = _error;
            // Errors take priority; otherwise a tooltip appears only after hovering one index for
            // at least 1000 ms.
            if (tooltip is null && _hoveredIndex >= 0
                && Stopwatch.GetElapsedTime(_hoverStarted).TotalMilliseconds >= 1000)
            {
                // Hover indices past the buttons mean the progress bar (Buttons.Length, shows the
                // time) and the volume slider (Buttons.Length + 1, shows the percentage).
                tooltip = _hoveredIndex < buttons.Length ? buttons[_hoveredIndex].Label
                    : _hoveredIndex == buttons.Length ? FormatTime()
                    : $"{LocalizationManager.Instance.Get("CommonPanel_Volume")}: {element.AudioVolume:P0}";
            }
            // Position and size are stored as fractions of the canvas size.
            snapshot = new ElementControlsSnapshot(
                (float)(_bounds.X / size.Width),
                (float)(_bounds.Y / size.Height),
                (float)(panel / size.Width),
                (float)(height / size.Height),
                buttons,
                _hoveredIndex,
                tooltip,
                _progress,
                supportsLayerTransport && _transport is { Duration.Ticks: > 0 },
                element.Properties is MediaProperties,
                element.AudioVolume);
        }
        // A snapshot that compares equal to the current one causes no publish and no redraw.
        if (snapshot == _snapshot)
        {
            return;
        }
        if (snapshot is null)
        {
            ProjectionOverlayState.Instance.ClearElementControls(_snapshot);
            _snapshot = null;
        }
        else
        {
            _snapshot = snapshot;
            ProjectionOverlayState.Instance.SetElementControls(snapshot);
        }
        _canvas.InvalidateVisual();
    }

    /// <summary>
    /// Builds the button list for the element type. The list is cached and rebuilt only when a
    /// state input changes, including the UI culture name so labels are re-localized.
    /// </summary>
    private ImmutableArray<ElementControlButton> CreateButtons(SceneElement element)
    {
        // Browser buttons follow the browser's support flag; transport buttons need a transport
        // and are disabled while a seek is running.
        bool availableSupported = element.Properties is BrowserProperties browserReference
            ? browserReference.IsSupported : _transport is not null && !_seeking;
        var imageProperties = element.Properties as ImageProperties;
        bool animatedImage = IsAnimatedImage(element);
        var state = (element.Type, element.IsLocked,
            imageProperties is null || imageProperties.CurrentZoom <= imageProperties.MinZoom,
            imageProperties is null || imageProperties.CurrentZoom >= imageProperties.MaxZoom,
            availableSupported, _transport?.IsPlaying == true, element.AudioMuted,
            (_transport?.Duration.Ticks > 0, System.Globalization.CultureInfo.CurrentUICulture.Name,
                animatedImage));
        if (!_buttons.IsDefault && state == _buttonState)
        {
            return _buttons;
        }
        _buttonState = state;
        // Every list ends with the hide button; Execute relies on the last index meaning hide.
        if (element.Properties is BrowserProperties)
        {
            _buttons = [
                Button(MaterialIconKind.ArrowLeft, "Back", availableSupported),
                Button(MaterialIconKind.ArrowRight, "Forward", availableSupported),
                Button(MaterialIconKind.Refresh, "Refresh", availableSupported),
                Button(MaterialIconKind.Close, "ElementControls_Hide"),
            ];
        }
        else if (element.Properties is ImageProperties image && animatedImage)
        {
            _buttons = [
                Button(_transport?.IsPlaying == true ? MaterialIconKind.Pause : MaterialIconKind.Play,
                    "MediaPlayPause", availableSupported),
                Button(MaterialIconKind.Stop, "MediaStop", availableSupported),
                Button(MaterialIconKind.MagnifyMinus, "ElementControls_ZoomOut",
                    !element.IsLocked && image.CurrentZoom > image.MinZoom),
                Button(MaterialIconKind.MagnifyPlus, "ElementControls_ZoomIn",
                    !element.IsLocked && image.CurrentZoom < image.MaxZoom),
                Button(MaterialIconKind.Restore, "ImageResetFrame", !element.IsLocked),
                Button(MaterialIconKind.Close, "ElementControls_Hide"),
            ];
        }
        else if (element.Properties is ImageProperties imageWithRotation)
        {
            _buttons = [
                Button(MaterialIconKind.MagnifyMinus, "ElementControls_ZoomOut",
                    !element.IsLocked && imageWithRotation.CurrentZoom > imageWithRotation.MinZoom),
                Button(MaterialIconKind.MagnifyPlus, "ElementControls_ZoomIn",
                    !element.IsLocked && imageWithRotation.CurrentZoom < imageWithRotation.MaxZoom),
                Button(MaterialIconKind.Restore, "ImageResetFrame", !element.IsLocked),
                Button(MaterialIconKind.RotateLeft, "ElementControls_RotateLeft", !element.IsLocked),
                Button(MaterialIconKind.RotateRight, "ElementControls_RotateRight", !element.IsLocked),
                Button(MaterialIconKind.Close, "ElementControls_Hide"),
            ];
        }
        else
        {
            // Media layout: index 4 is mute, and the skip buttons also need a known positive
            // duration.
            _buttons = [
                Button(_transport?.IsPlaying == true ? MaterialIconKind.Pause : MaterialIconKind.Play,
                    "MediaPlayPause", availableSupported),
                Button(MaterialIconKind.Stop, "MediaStop", availableSupported),
                Button(MaterialIconKind.Rewind10, "ElementControls_Backward",
                    availableSupported && _transport is { Duration.Ticks: > 0 }),
                Button(MaterialIconKind.FastForward10, "ElementControls_Forward",
                    availableSupported && _transport is { Duration.Ticks: > 0 }),
                Button(element.AudioMuted ? MaterialIconKind.VolumeOff : MaterialIconKind.VolumeHigh,
                    "ElementControls_Mute"),
                Button(MaterialIconKind.Close, "ElementControls_Hide"),
            ];
        }
        return _buttons;
    }

    /// <summary>
    /// An image counts as animated only when it has an animated source and a transport is bound.
    /// </summary>
    private bool IsAnimatedImage(SceneElement element) => element.Properties is ImageProperties { IsAnimatedSource: true }
        && _transport is not null;

    /// <summary>
    /// Resolves the icon path data and the localized label at build time.
    /// </summary>
    private static ElementControlButton Button(MaterialIconKind icon, string key, bool enabled = true) => new(
        MaterialIconDataProvider.GetData(icon), LocalizationManager.Instance.Get(key), enabled);

    /// <summary>
    /// Draws in a 416-unit-wide panel space scaled by the panel width; all the constants below are
    /// in that space.
    /// </summary>
    public void Render(DrawingContext context, Size canvasSize)
    {
        var snapshot = _snapshot;
        if (snapshot is null)
        {
            return;
        }
        const double panelWidth = 416;
        // Keeps drawing inside the canvas even when the panel extends past it.
        using var clip = context.PushClip(new Rect(canvasSize));
        double scale = _bounds.Width / panelWidth;
        using var transform = context.PushTransform(
            Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(_bounds.X, _bounds.Y));
        context.DrawRectangle(Background, null,
            new Rect(snapshot.BackgroundLeft, 40, snapshot.BackgroundWidth, snapshot.BackgroundHeight), 16, 16);
        for (int index = 0; index < snapshot.Buttons.Length; index++)
        {
            var button = snapshot.Buttons[index];
            // Button centers are 64 apart at y 72, starting ButtonsInset from the left; index 0
            // sits at ButtonsInset + 32.
            var center = new Point(snapshot.ButtonsInset + 64 * (index + 0.5), 56 + 16);
            // Disabled buttons show no hover circle even when focused.
            bool hovered = snapshot.HoveredIndex == index && button.Enabled;
            if (hovered)
            {
                context.DrawEllipse(Brushes.White, null, center, 28, 28);
            }
            var brush = !button.Enabled ? Brushes.Gray : hovered ? Brushes.Black : Brushes.White;
            if (!_icons.TryGetValue(button.IconPath, out var geometry))
            {
                geometry = Geometry.Parse(button.IconPath);
                _icons.Add(button.IconPath, geometry);
            }
            var bounds = geometry.Bounds;
            // Scales the icon so its larger side is 30 units, then the matrix moves the icon's
            // bounds center onto the button center.
            double iconScale = 30 / Math.Max(bounds.Width, bounds.Height);
            using var icon = context.PushTransform(new Matrix(
                iconScale, 0, 0, iconScale, center.X - bounds.Center.X * iconScale, center.Y - bounds.Center.Y * iconScale));
            context.DrawGeometry(brush, null, geometry);
        }
        if (snapshot.ShowProgress)
        {
            // Progress track runs from x 16 to 400 at y 126; the filled part and the knob sit at
            // 16 + 384 * progress.
            context.DrawRectangle(Brushes.Gray, null, new Rect(16, 126, 384, 4), 2, 2);
            double value = 16 + 384 * snapshot.Progress;
            context.DrawRectangle(Brushes.White, null, new Rect(16, 126, Math.Max(0, value - 16), 4), 2, 2);
            context.DrawEllipse(Brushes.White, null, new Point(value, 128), 6, 6);
        }
        if (snapshot.ShowVolume)
        {
            // Volume track runs from x 16 to 344 at y 170; the percentage text sits to its right
            // at x 354.
            context.DrawRectangle(Brushes.Gray, null, new Rect(16, 170, 328, 4), 2, 2);
            double value = 16 + 328 * snapshot.Volume;
            context.DrawRectangle(Brushes.White, null, new Rect(16, 170, Math.Max(0, value - 16), 4), 2, 2);
            context.DrawEllipse(Brushes.White, null, new Point(value, 172), 6, 6);
            var text = new FormattedText($"{snapshot.Volume:P0}",
                System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                Typeface.Default, 16, Brushes.White);
            context.DrawText(text, new Point(354, 162));
        }
        if (snapshot.Tooltip is { Length: > 0 } tooltipText)
        {
            // Tooltip is a single line kept narrower than the background and trimmed with an
            // ellipsis.
            var tooltip = new FormattedText(tooltipText,
                System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                Typeface.Default, 16, Brushes.White)
            {
                MaxTextWidth = snapshot.BackgroundWidth - 24,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };
            // Centered horizontally in the panel and drawn above the background, which starts at y
            // 40.
            double tooltipLeft = (panelWidth - tooltip.Width) / 2;
            context.DrawRectangle(Brushes.Black, null,
                new Rect(tooltipLeft - 8, 4, tooltip.Width + 16, 30), 6, 6);
            context.DrawText(tooltip, new Point(tooltipLeft, 9));
        }
    }
    /// <summary>
    /// Inverse of the Render transform; with _bounds.X 100 and width 832 (scale 2), canvas x 164
    /// maps to local x 32.
    /// </summary>
    private Point ToLocal(Point point)
    {
        const double panelWidth = 416;
        double bitmapScale = _bounds.Width / panelWidth;
        return new((point.X - _bounds.X) / bitmapScale,
            (point.Y - _bounds.Y) / bitmapScale);
    }

    /// <summary>
    /// Keyboard navigation for media and image panels; browser panels, a captured pointer or any
    /// modifier other than Shift leave the key unhandled.
    /// </summary>
    internal bool HandleKey(KeyEventArgs e)
    {
        if (Element?.Properties is BrowserProperties
            || !IsActive || _snapshot is not { } snapshot || HasPointerCapture
            || (e.KeyModifiers & ~KeyModifiers.Shift) != KeyModifiers.None)
        {
            return false;
        }
        switch (e.Key)
        {
            case Key.Escape:
                SetElement(null);
                break;
            case Key.Up when snapshot.ShowVolume:
            case Key.Down when snapshot.ShowVolume:
                if (Element is { } element)
                {
                    // Up and Down step volume by 5% only when the volume slider is shown.
                    element.AudioVolume += e.Key == Key.Up ? 0.05f : -0.05f;
                }
                break;
            case Key.Tab:
            case Key.Left:
            case Key.Right:
                // Tab, Right and Shift+Tab, Left cycle focus with wraparound; adding the length
                // keeps the modulo non-negative, so Left from -1 with six buttons gives (-1-1+6)%6
                // = 4.
                int delta = e.Key == Key.Left || e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1;
                SetHover((_hoveredIndex + delta + snapshot.Buttons.Length) % snapshot.Buttons.Length);
                break;
            case Key.Enter:
            case Key.Space:
                // With nothing focused the clamp selects the first button.
                int index = Math.Clamp(_hoveredIndex, 0, snapshot.Buttons.Length - 1);
                if (snapshot.Buttons[index].Enabled)
                {
                    Execute(index);
                }
                Refresh();
                break;
            default:
                return false;
        }
        return e.Handled = true;
    }

    /// <summary>
    /// Returns a button index, Buttons.Length for the progress bar, Buttons.Length + 1 for the
    /// volume slider, or -1 for a miss.
    /// </summary>
    private int HitTest(Point position)
    {
        if (_snapshot is not { } snapshot || !_bounds.Contains(position))
        {
            return -1;
        }
        var local = ToLocal(position);
        return ElementControlsSnapshot.HitTest(local.X, local.Y,
            snapshot.Buttons.Length, snapshot.ShowProgress, snapshot.ShowVolume);
    }

    /// <summary>
    /// True when the point is on the dark background, so presses there are absorbed even between
    /// buttons.
    /// </summary>
    private bool ContainsBackground(Point position)
    {
        if (_snapshot is not { } snapshot)
        {
            return false;
        }
        var local = ToLocal(position);
        return new Rect(snapshot.BackgroundLeft, 40, snapshot.BackgroundWidth, snapshot.BackgroundHeight)
            .Contains(local);
    }

    /// <summary>
    /// Starts a press; presses outside the buttons and background fall through to the canvas.
    /// </summary>
    public bool OnPointerPressed(PointerPressedEventArgs e, Point position)
    {
        if (!IsActive || _snapshot is null)
        {
            return false;
        }
        // A second pointer during a drag is captured and ignored so it cannot start another
        // action.
        if (HasPointerCapture)
        {
            _ignoredPointers.Add(e.Pointer.Id);
            e.Pointer.Capture(_canvas);
            return e.Handled = true;
        }
        int hit = HitTest(position);
        if (hit < 0 && !ContainsBackground(position))
        {
            return false;
        }
        // On a browser panel a right press is captured and consumed; elsewhere only a right press
        // on the volume slider is taken, and it resets volume to 100%.
        if (e.GetCurrentPoint(_canvas).Properties.IsRightButtonPressed)
        {
            if (Element?.Properties is BrowserProperties)
            {
                _pointer = e.Pointer;
                _pressedIndex = -1;
                e.Pointer.Capture(_canvas);
                return e.Handled = true;
            }
            if (hit != _snapshot.Buttons.Length + 1 || Element is not { } audioElement)
            {
                return false;
            }
            _pointer = e.Pointer;
            _pressedIndex = -1;
            e.Pointer.Capture(_canvas);
            audioElement.AudioVolume = 1;
            return e.Handled = true;
        }
        _pointer = e.Pointer;
        _pressedIndex = HitTest(position);
        // Scrubbing cannot start while a seek is still running.
        _scrubbing = _pressedIndex == _snapshot.Buttons.Length && !_seeking;
        _adjustingVolume = _pressedIndex == _snapshot.Buttons.Length + 1;
        SetHover(_pressedIndex);
        if (_scrubbing) UpdateProgress(position);
        if (_adjustingVolume) UpdateVolume(position);
        e.Pointer.Capture(_canvas);
        Refresh();
        return e.Handled = true;
    }

    /// <summary>
    /// Without a captured pointer, hover follows only a mouse with no buttons down; touch, pen and
    /// held buttons pass through.
    /// </summary>
    public bool OnPointerMoved(PointerEventArgs e, Point position)
    {
        if (_ignoredPointers.Contains(e.Pointer.Id))
        {
            return e.Handled = true;
        }
        if ((_pointer is not null && _pointer != e.Pointer)
            || (_pointer is null && (e.Pointer.Type != PointerType.Mouse
                || e.GetCurrentPoint(_canvas).Properties.IsLeftButtonPressed
                || e.GetCurrentPoint(_canvas).Properties.IsRightButtonPressed
                || e.GetCurrentPoint(_canvas).Properties.IsMiddleButtonPressed)))
        {
            return false;
        }
        int hit = HitTest(position);
        if (_pointer is not null && _scrubbing) UpdateProgress(position);
        if (_pointer is not null && _adjustingVolume) UpdateVolume(position);
        if (_pointer is not null || e.Pointer.Type == PointerType.Mouse)
        {
            SetHover(hit);
        }
        // Consumes the move while dragging or over the panel; the assignment runs only when the
        // first part is true.
        return (_pointer is not null || hit >= 0 || ContainsBackground(position))
            && (e.Handled = true);
    }

    /// <summary>
    /// Ends a press: a scrub becomes a seek, otherwise the button runs if the release hits the
    /// pressed button and it is enabled.
    /// </summary>
    public bool OnPointerReleased(PointerReleasedEventArgs e, Point position)
    {
        if (_ignoredPointers.Remove(e.Pointer.Id))
        {
            e.Pointer.Capture(null);
            return e.Handled = true;
        }
        if (_pointer != e.Pointer)
        {
            return false;
        }
        // Scrub state and the final progress are read before CancelPointer clears them; Refresh
        // would otherwise reset _progress from the transport.
        bool scrubbing = _scrubbing;
        int hit = HitTest(position);
        int pressed = _pressedIndex;
        if (scrubbing) UpdateProgress(position);
        if (_adjustingVolume) UpdateVolume(position);
        double released = _progress;
        CancelPointer();
        if (scrubbing && _transport is { } transport)
        {
            _ = SeekAsync(transport, TimeSpan.FromSeconds(released * transport.Duration.TotalSeconds));
        }
        else if (pressed == hit && hit >= 0 && _snapshot is { } snapshot && hit < snapshot.Buttons.Length
            && snapshot.Buttons[hit].Enabled)
        {
            Execute(hit);
        }
        Refresh();
        return e.Handled = true;
    }

    /// <summary>
    /// Clears drag and hover state, then releases the capture of the owned pointer, if any.
    /// </summary>
    internal void CancelPointer()
    {
        var previous = _pointer;
        _pointer = null;
        _pressedIndex = -1;
        _scrubbing = false;
        _adjustingVolume = false;
        _hoveredIndex = -1;
        if (previous is not null)
        {
            previous.Capture(null);
        }
    }

    /// <summary>
    /// Called when capture is lost: forgets an ignored pointer and aborts the drag if it was the
    /// owned one.
    /// </summary>
    internal void PointerLost(IPointer pointer)
    {
        _ignoredPointers.Remove(pointer.Id);
        if (pointer == _pointer)
        {
            CancelPointer();
        }
        Refresh();
    }

    /// <summary>
    /// Changing the hovered index restarts the tooltip delay; repeating the same index keeps the
    /// timer.
    /// </summary>
    private void SetHover(int index)
    {
        if (_hoveredIndex == index)
        {
            return;
        }
        _hoveredIndex = index;
        _hoverStarted = Stopwatch.GetTimestamp();
        Refresh();
    }

    private void UpdateProgress(Point position)
    {
        // Maps local x 16..400 to 0..1; local x 208 gives (208-16)/384 = 0.5.
        _progress = Math.Clamp((ToLocal(position).X - 16) / 384, 0, 1);
        Refresh();
    }

    private void UpdateVolume(Point position)
    {
        if (Element is not { } element)
        {
            return;
        }
        // Maps local x 16..344 to volume 0..1; local x 180 gives (180-16)/328 = 0.5.
        element.AudioVolume = (float)Math.Clamp((ToLocal(position).X - 16) / 328, 0, 1);
    }

    /// <summary>
    /// Formats position and duration as minutes:seconds from the current progress; 125 s at
    /// progress 0.5 gives "1:02 / 2:05".
    /// </summary>
    private string FormatTime()
    {
        var duration = _transport?.Duration ?? TimeSpan.Zero;
        var position = TimeSpan.FromSeconds(duration.TotalSeconds * _progress);
        return $"{(int)position.TotalMinutes}:{position.Seconds:D2} / {(int)duration.TotalMinutes}:{duration.Seconds:D2}";
    }

    /// <summary>
    /// Runs the action for a button index; indices mean different actions per element type,
    /// matching the list order in CreateButtons. Any exception is reported instead of propagated.
    /// </summary>
    private void Execute(int index)
    {
        if (Element is not { } element)
        {
            return;
        }
        _error = null;
        try
        {
            // The last button is always hide, whatever the element type.
            if (_snapshot is { } snapshot && index == snapshot.Buttons.Length - 1)
            {
                SetElement(null);
            }
            else if (element.Properties is BrowserProperties browser)
            {
                switch (index)
                {
                    case 0:
                        browser.RequestBack();
                        break;
                    case 1:
                        browser.RequestForward();
                        break;
                    case 2:
                        browser.RequestReload();
                        break;
                }
            }
            else if (element.Properties is ImageProperties && IsAnimatedImage(element) && index <= 1)
            {
                // Index 1 is Stop; index 0 toggles between Pause and Play.
                if (_transport is not { } transport) return;
                if (index == 1) transport.Stop();
                else if (transport.IsPlaying) transport.Pause();
                else transport.Play();
            }
            else if (element.Properties is ImageProperties image)
            {
                if (element.IsLocked || _canvas.Scene is not { } scene)
                {
                    return;
                }
                // Image edits run inside a property operation on the scene, labeled with the
                // button text and disposed after the change.
                using var operation = _canvas.OperationScopes?.BeginPropertyOperation(scene,
                    [element], _snapshot!.Buttons[index].Label);
                // Animated images have Play/Pause and Stop first, so their image actions start at
                // index 2.
                int actionIndex = IsAnimatedImage(element) ? index - 2 : index;
                switch (actionIndex)
                {
                    case 0:
                    case 1:
                        // Zoom factors 0.8 and 1.25 are reciprocals, so zooming out then in
                        // returns to the same zoom, always about the element's center.
                        image.EnableImageMap = true;
                        var bounds = _canvas.ResolveInteractionBounds(element);
                        InteractToolState.ApplyImageZoom(image, bounds, actionIndex == 0 ? 0.8 : 1.25,
                            new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2));
                        break;
                    case 2:
                        image.ResetFrameView();
                        break;
                    case 3:
                        // Adding 270 modulo 360 turns left by 90 degrees: 0 becomes 270, 90
                        // becomes 0.
                        element.Rotation = (element.Rotation + 270) % 360;
                        break;
                    case 4:
                        element.Rotation = (element.Rotation + 90) % 360;
                        break;
                }
            }
            else if (index == 4)
            {
                element.AudioMuted = !element.AudioMuted;
            }
            else if (_transport is { } transport)
            {
                switch (index)
                {
                    case 0:
                        if (transport.IsPlaying)
                        {
                            transport.Pause();
                        }
                        else
                        {
                            transport.Play();
                        }
                        break;
                    case 1:
                        transport.Stop();
                        break;
                    case 2:
                        // Skip targets can go below zero or past the end; SeekAsync clamps them
                        // into the duration.
                        _ = SeekAsync(transport, transport.Position - TimeSpan.FromSeconds(10));
                        break;
                    case 3:
                        _ = SeekAsync(transport, transport.Position + TimeSpan.FromSeconds(10));
                        break;
                }
            }
        }
        catch (Exception e)
        {
            ReportError(e);
        }
    }

    /// <summary>
    /// Runs one seek at a time; a call made during a seek, or for a transport that is no longer
    /// bound, is dropped.
    /// </summary>
    private async Task SeekAsync(IMediaTransport transport, TimeSpan position)
    {
        if (_seeking || transport != _transport)
        {
            return;
        }
        _seeking = true;
        var element = Element;
        // Captures the binding so later checks can tell whether the element or transport changed
        // during the await.
        long version = _bindingVersion;
        // Republishes so the transport buttons show as disabled while _seeking is set.
        Refresh();
        try
        {
            // Clamps the target to 0..duration, so seeking 10 s back from 5 s goes to 0.
            await transport.SeekAsync(TimeSpan.FromSeconds(Math.Clamp(position.TotalSeconds, 0,
                Math.Max(0, transport.Duration.TotalSeconds))));
        }
        catch (Exception e) when (version == _bindingVersion && element == Element)
        {
            ReportError(e);
        }
        catch (Exception e)
        {
            DiagnosticsLogger.Error("ElementControls", e);
        }
        finally
        {
            // Only the binding that started the seek clears the flag; after a rebind SetTransport
            // has already reset it.
            if (version == _bindingVersion && element == Element && transport == _transport)
            {
                _seeking = false;
                Refresh();
            }
        }
    }

    /// <summary>
    /// Logs the error, shows a localized tooltip on the panel and sends a notification with the
    /// exception message when a notification service is registered.
    /// </summary>
    private void ReportError(Exception exception)
    {
        DiagnosticsLogger.Error("ElementControls", exception);
        _error = LocalizationManager.Instance.Get("ElementControls_Error");
        App.Services?.GetService<INotificationService>()?.ShowError(_error, exception.Message);
        Refresh();
    }
}
