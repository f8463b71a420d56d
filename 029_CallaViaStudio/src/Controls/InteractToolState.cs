/*
 * Routes preview input to the scene element under the pointer. It handles multi-touch into a
 * browser, orbit and zoom of native 3D models, drag-scrolling of text, panning and zooming of
 * image maps, and mouse, wheel and keys into media implementing IBrowserInteractive or
 * ICapturedWindowInputSink. Presses try these paths in a fixed priority, and each path keeps its
 * own captured pointer and target fields. Blur is the main teardown: it releases held buttons,
 * keys, touches and captures, then clears the ownership fields before a new target is taken.
 * Captured-window paths snapshot the native target on press and compare it again after each
 * dispatch. When the target changes or rejects input, they fall back to a recovery state that is
 * surfaced through notifications. Pinch frames become image pan-and-zoom, a native model camera
 * preview, or accumulated wheel notches for map or Lottie browsers.
 */
using Avalonia;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Localization;
using Avalonia.Threading;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

/// <summary>
/// The preview interact tool: routes mouse/keyboard into interactive browser or native window media.
/// Forwarding is gated on <see cref="IBrowserInteractive"/> or
/// <see cref="ICapturedWindowInputSink"/>; transport-only media ignores input. Also provides the
/// scroll-to-zoom gesture for image maps and 3D models.
/// </summary>
internal sealed class InteractToolState : ToolStateBase, IInteractiveInputTool, IInteractivePinchTool, IExternalInputLeaseOwner
{
    /// <summary>
    /// Target of the current browser multi-touch gesture. It is fixed when the first contact lands
    /// and cleared when the last contact ends or the gesture is cancelled. _touchBrowser and
    /// _touchAudience belong to the same gesture and are mapped together in TryMapBrowserTouch.
    /// </summary>
    private SceneElement? _touchElement;
    private IBrowserInteractive? _touchBrowser;
    private SceneRenderAudience _touchAudience;
    /// <summary>
    /// _focused together with _bi or _windowInput is the keyboard and mouse owner chosen by a
    /// press. After OnPointerPressed assigns them, at most one of _bi and _windowInput is non-null,
    /// because Blur clears both before a new owner is taken.
    /// </summary>
    private SceneElement? _focused;
    private IBrowserInteractive? _bi;
    private ICapturedWindowInputSink? _windowInput;
    /// <summary>
    /// Snapshot taken when the window became the target. Later dispatches pass it back to the sink
    /// and compare it with the live snapshot, so a native target that changed underneath is
    /// detected rather than silently fed input.
    /// </summary>
    private CapturedWindowInputTargetSnapshot _windowTarget;
    /// <summary>
    /// Wheel routing remembers its own sink and snapshot, separate from the press owner. The
    /// fractional remainders below are reset whenever the wheel lands on a different window or
    /// target, so leftovers never carry across targets.
    /// </summary>
    private ICapturedWindowInputSink? _wheelWindowInput;
    private CapturedWindowInputTargetSnapshot _wheelWindowTarget;
    private double _windowWheelRemainderX;
    private double _windowWheelRemainderY;
    /// <summary>
    /// Text already sent as Char events during a KeyDown. The next OnText carrying the identical
    /// string is swallowed once so it is not typed twice, and any other key or text event clears
    /// it.
    /// </summary>
    private string? _browserTextAwaitingAvalonia;
    /// <summary>
    /// One-entry cache of the last address checked by IsMapAddress, paired with its result in
    /// _pinchAddressIsMap.
    /// </summary>
    private string? _pinchAddress;
    private bool _pinchAddressIsMap;
    /// <summary>
    /// Fractional wheel notches carried between pinch frames for browser pinch targets. It is
    /// cleared with the pinch target so a new pinch starts from zero.
    /// </summary>
    private double _pinchWheelRemainder;
    /// <summary>
    /// _pressed stays true while any bit in _heldButtons is set. This lets a second held button
    /// keep the press owner after the first button is released.
    /// </summary>
    private bool _pressed;
    private BrowserInputModifiers _heldButtons;
    /// <summary>
    /// Pointer captured for the current browser or window press. It is released by Blur and cleared
    /// on release or when a window gesture is cancelled at the element boundary.
    /// </summary>
    private IPointer? _capturedPointer;
    /// <summary>
    /// Set only when the canvas actually took keyboard focus on a window press. Window keys and
    /// text are forwarded only while this lease and canvas keyboard focus both hold, and the lease
    /// is dropped as soon as either check fails.
    /// </summary>
    private bool _hasWindowKeyboardFocusLease;
    /// <summary>
    /// Guards Blur against reentry from the callbacks it triggers while releasing buttons, touches
    /// and window input.
    /// </summary>
    private bool _isBlurring;
    /// <summary>
    /// Last coordinates and modifiers sent for a press. Blur uses them to send matching button-up
    /// events at the same point, so a browser is not left with buttons down.
    /// </summary>
    private int _lastViewportX;
    private int _lastViewportY;
    private BrowserInputModifiers _lastModifiers;
    /// <summary>
    /// State of an image-map drag: the element, its properties, the pointer that drives it and the
    /// last canvas point used to compute the pan delta.
    /// </summary>
    private SceneElement? _imageFocused;
    private ImageProperties? _imageProperties;
    private IPointer? _imageCapturedPointer;
    private Point _imageLastPointer;
    /// <summary>
    /// Pinch target and its pose, captured once at pinch start. Every later frame maps its center
    /// through this fixed pose rather than re-resolving the element.
    /// </summary>
    private SceneElement? _pinchElement;
    private ImageProperties? _pinchImageProperties;
    private IBrowserInteractive? _pinchBrowser;
    private DisplayedElementPose _pinchPose;
    private Point? _lastImagePinchCenter;
    /// <summary>
    /// State of a text scroll drag. _scrollTextMeasurement is a renderer kept for
    /// _scrollTextElement and disposed when the element changes or on Blur.
    /// </summary>
    private TextProperties? _scrollTextProperties;
    private IPointer? _scrollTextPointer;
    private Point _scrollTextLastPointer;
    private SceneElement? _scrollTextElement;
    private TextCanvasRenderer? _scrollTextMeasurement;
    /// <summary>
    /// True when the press landed on the scrollbar side. Motion then positions the thumb; otherwise
    /// the text is dragged like content. _scrollTextThumbGrab is the pointer's distance from the
    /// thumb top.
    /// </summary>
    private bool _scrollTextThumbDragging;
    private double _scrollTextThumbGrab;
    /// <summary>
    /// Camera previews for a native model. The pinch preview belongs to the pinch target, and the
    /// orbit preview belongs to _nativeModelElement and _nativeModelPointer. Each is committed or
    /// disposed when its gesture ends.
    /// </summary>
    private NativeModel3DCameraPreview? _nativeModelPinchPreview;
    private SceneElement? _nativeModelElement;
    private IPointer? _nativeModelPointer;
    private NativeModel3DCameraPreview? _nativeModelOrbitPreview;
    private Point _nativeModelLastPointer;

    /// <summary>
    /// Active browser touch contacts keyed by pointer. A contact whose Id is -1 is kept only so its
    /// later move and release are recognised and consumed without being sent to the browser.
    /// </summary>
    private readonly Dictionary<IPointer, BrowserTouchContact> _browserTouches = new();
    /// <summary>
    /// Navigation keys currently held down in the captured window, indexed by the integer value of
    /// CapturedWindowNavigationKey. It sets the repeat flag on a second key-down and suppresses
    /// key-ups for keys this tool never pressed.
    /// </summary>
    private readonly bool[] _windowHeldNavigationKeys = new bool[14];
    /// <summary>
    /// Pointers whose window gesture was cancelled. Their remaining press, move and release events
    /// are swallowed until the release removes them or Blur clears the set.
    /// </summary>
    private readonly HashSet<IPointer> _suppressedWindowPointers = new();
    /// <summary>
    /// Render audience used for hit-testing and pose resolution. It is reset from the pressing
    /// pointer on each press, or set by SetGestureInputAudience.
    /// </summary>
    private SceneRenderAudience _inputAudience = SceneRenderAudience.Preview;

    internal bool HasBrowserTouchContacts => _browserTouches.Count > 0;

    internal bool OwnsBrowserTouch(IPointer pointer)
    {
        return _browserTouches.ContainsKey(pointer);
    }

    /// <summary>
    /// Returns true when a touch press is claimed as a browser contact, including contacts that
    /// only receive Id -1. Returns false for non-touch pointers, and for a first contact when
    /// another gesture holds input or nothing browser-backed is under it, so the caller tries its
    /// other paths.
    /// </summary>
    internal bool TryBeginBrowserTouch(PointerPressedEventArgs e, Point position)
    {
        if (e.Pointer.Type != PointerType.Touch) return false;
        if (_browserTouches.ContainsKey(e.Pointer)) return true;

        // Only the first contact picks and focuses the browser. Later contacts join the same
        // gesture whatever element they land on.
        if (!HasBrowserTouchContacts)
        {
            // A mouse press, image drag or text scroll already in progress keeps ownership, and
            // touch does not take it over.
            if (_pressed || _imageCapturedPointer is not null || _scrollTextPointer is not null)
                return false;
            _inputAudience = Canvas.DisplayedInputAudience(e.Pointer);
            if (!TryResolvePose(position, out var touchElement, out
                var touchBrowser, out _, out _) || touchBrowser is null)
            {
                return false;
            }
            // Blur drops the previous owner before the touch browser also becomes the focused
            // browser, so keyboard input follows the touched page.
            Blur();
            _touchElement = touchElement;
            _touchBrowser = touchBrowser;
            _touchAudience = _inputAudience;
            _focused = touchElement;
            _bi = touchBrowser;
            touchBrowser.SetFocus(true);
            Canvas.SetActiveBrowser(touchElement);
        }

        // Picks the lowest touch id from 0 to 15 not used by a current contact; with ids 0 and 2
        // in use, the new contact gets 1. If all 16 are taken, id stays -1 and the contact is
        // tracked but never sent.
        int id = -1;
        for (int candidate = 0; candidate < 16; candidate++)
        {
            bool occupied = false;
            foreach (var existing in _browserTouches.Values)
            {
                if (existing.Id != candidate) continue;
                occupied = true;
                break;
            }
            if (!occupied)
            {
                id = candidate;
                break;
            }
        }
        var modifiers = Mods(e.KeyModifiers);
        if (!TryMapBrowserTouch(position, out float x, out float y))
        {
            // An unmappable contact cancels the browser gesture instead of
            // continuing it at a different point.
            CancelBrowserTouches(releasePointers: false);
            id = -1;
        }
        // The contact is stored even with id -1 so its later events are recognised as belonging to
        // this gesture and consumed.
        var contact = new BrowserTouchContact(id, x, y, modifiers);
        _browserTouches.Add(e.Pointer, contact);
        e.Pointer.Capture(Canvas);
        if (id >= 0)
            DispatchBrowserTouch(id, BrowserTouchKind.Began, x, y, TouchPressure(e), modifiers);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Maps a canvas point into the touch browser's viewport pixels as unclamped floats. The point
    /// goes to authored space, is offset by the bounds origin, then scaled by viewport over bounds.
    /// With bounds at X 100, width 200 and a viewport 1000 wide, authored X 150 maps to
    /// (150-100)*1000/200 = 250. It fails if the element left the scene, its media source is no
    /// longer this browser, it is hidden, or any size is non-positive.
    /// </summary>
    private bool TryMapBrowserTouch(Point position, out float x, out float y)
    {
        x = y = 0f;
        if (_touchElement is null || _touchBrowser is null || IsDetached(_touchElement)
            || !ReferenceEquals(_touchElement.MediaSource, _touchBrowser))
        {
            return false;
        }
        var pose = Canvas.ResolveDisplayedPose(_touchElement, _touchAudience);
        if (!pose.Visible || pose.AuthoredBounds.Width <= 0 || pose.AuthoredBounds.Height <= 0
            || _touchBrowser.ViewportWidth <= 0 || _touchBrowser.ViewportHeight <= 0)
        {
            return false;
        }
        var authored = pose.ToAuthoredPoint(position);
        x = (float)((authored.X - pose.AuthoredBounds.X)
            * _touchBrowser.ViewportWidth / pose.AuthoredBounds.Width);
        y = (float)((authored.Y - pose.AuthoredBounds.Y)
            * _touchBrowser.ViewportHeight / pose.AuthoredBounds.Height);
        // This only rejects malformed runtime state.
        return float.IsFinite(x) && float.IsFinite(y);
    }

    private static float TouchPressure(PointerEventArgs e)
    {
        // Pressure is clamped to 0..1, and NaN or infinity is reported as 0.
        float pressure = e.GetCurrentPoint(null).Properties.Pressure;
        return !float.IsFinite(pressure) ? 0f : Math.Clamp(pressure, 0f, 1f);
    }

    private bool MoveBrowserTouch(PointerEventArgs e, Point position)
    {
        // Returns false for pointers outside the browser touch gesture. Contacts with id -1 are
        // consumed without dispatch, and a point that cannot be mapped cancels the whole gesture.
        if (!_browserTouches.TryGetValue(e.Pointer, out var contact)) return false;
        if (contact.Id >= 0)
        {
            if (!TryMapBrowserTouch(position, out float x, out float y))
            {
                CancelBrowserTouches(releasePointers: false);
            }
            else
            {
                contact = contact with { X = x, Y = y, Modifiers = Mods(e.KeyModifiers) };
                _browserTouches[e.Pointer] = contact;
                DispatchBrowserTouch(
                    contact.Id, BrowserTouchKind.Moved, x, y,
                    TouchPressure(e), contact.Modifiers);
            }
        }
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// The finally block always drops this contact, clears the touch target once no contacts remain
    /// and releases the pointer capture. This happens even when the point cannot be mapped or
    /// dispatch throws.
    /// </summary>
    private bool ReleaseBrowserTouch(PointerReleasedEventArgs e, Point position)
    {
        if (!_browserTouches.TryGetValue(e.Pointer, out var contact)) return false;
        try
        {
            if (contact.Id >= 0)
            {
                if (!TryMapBrowserTouch(position, out float x, out float y))
                {
                    CancelBrowserTouches(releasePointers: false);
                    return true;
                }
                // Remove first: a reentrant browser mutation must not see this
                // contact again and receive a second release.
                _browserTouches.Remove(e.Pointer);
                DispatchBrowserTouch(
                    contact.Id, BrowserTouchKind.Ended, x, y, 0, Mods(e.KeyModifiers));
            }
        }
        finally
        {
            _browserTouches.Remove(e.Pointer);
            if (!HasBrowserTouchContacts)
            {
                _touchBrowser = null;
                _touchElement = null;
            }
            e.Pointer.Capture(null);
            e.Handled = true;
        }
        return true;
    }

    /// <summary>
    /// If the browser throws, all contacts are cancelled and their pointers released before the
    /// original exception is rethrown. If that cleanup also throws, both exceptions are wrapped
    /// together in an AggregateException.
    /// </summary>
    private void DispatchBrowserTouch(
        int id, BrowserTouchKind kind, float x, float y, float pressure,
        BrowserInputModifiers modifiers)
    {
        try
        {
            _touchBrowser!.SendTouch(id, kind, x, y, pressure, modifiers);
        }
        catch (Exception first)
        {
            try { CancelBrowserTouches(releasePointers: true); }
            catch (Exception cleanup) { throw new AggregateException(first, cleanup); }
            throw;
        }
    }

    /// <summary>
    /// Snapshots the contacts and browser, then detaches the touch target before sending, so
    /// reentrant calls see no active browser. With releasePointers false, contacts stay with Id -1
    /// to swallow their remaining events; with true, they are removed and their captures released.
    /// Every Cancelled send and capture release is attempted even after a failure, and all failures
    /// are thrown together at the end.
    /// </summary>
    private void CancelBrowserTouches(bool releasePointers)
    {
        if (!HasBrowserTouchContacts) return;
        var contacts = _browserTouches.ToArray();
        var browser = _touchBrowser;
        _touchBrowser = null;
        _touchElement = null;
        if (releasePointers)
            _browserTouches.Clear();
        else
            foreach (var (p, c) in contacts)
                _browserTouches[p] = c with { Id = -1 };

        List<Exception>? failures = null;
        foreach (var (pointer, contact) in contacts)
        {
            try
            {
                // Contacts already at -1 were never sent or were already cancelled, so they get no
                // Cancelled event.
                if (contact.Id >= 0 && browser is not null)
                    browser.SendTouch(contact.Id, BrowserTouchKind.Cancelled,
                        contact.X, contact.Y, 0f, contact.Modifiers);
            }
            catch (Exception e)
            {
                (failures ??= new()).Add(e);
            }
            try
            {
                if (releasePointers) pointer.Capture(null);
            }
            catch (Exception e)
            {
                (failures ??= new()).Add(e);
            }
        }
        if (failures is not null)
            throw new AggregateException("Browser touch cancellation failed", failures);
    }

    /// <summary>
    /// Recovery state of captured-window input. It is changed only through
    /// SetWindowInteractionState, which also decides whether the user is notified.
    /// </summary>
    internal CapturedWindowInteractionState WindowInteractionState { get; private set; }

    internal bool HasKeyboardInputLease =>
        _focused is not null && (_bi is not null || _windowInput is not null);

    /// <summary>
    /// True while any path holds input: a focused element, a pressed or held button, touch
    /// contacts, a pinch target, or a native model orbit or pinch.
    /// </summary>
    public bool HasActiveInputLease =>
        _focused is not null || _bi is not null || _windowInput is not null || _pressed
        || _heldButtons != BrowserInputModifiers.None || HasBrowserTouchContacts
        || _pinchElement is not null || _nativeModelPointer is not null
        || _nativeModelPinchPreview is not null;

    /// <summary>
    /// True when a held target is in neither the canvas elements nor the pinned elements. The text
    /// element only counts while a scroll drag holds its pointer, because a measured element may
    /// stay cached after the drag ends.
    /// </summary>
    internal bool HasDetachedInputTarget =>
        IsDetached(_focused) || IsDetached(_imageFocused) || IsDetached(_pinchElement)
        || IsDetached(_nativeModelElement)
        || _scrollTextPointer is not null && IsDetached(_scrollTextElement);

    private bool IsDetached(SceneElement? element)
    {
        // A null element is never reported as detached.
        return element is not null && !Canvas.Elements.Contains(element)
            && !Canvas.PinnedElements.Contains(element);
    }

    internal void SetGestureInputAudience(SceneRenderAudience audience)
    {
        _inputAudience = audience;
    }

    /// <summary>
    /// Maps a mouse button to its held-button flag. Any value other than Middle or Right counts as
    /// the left button.
    /// </summary>
    private static BrowserInputModifiers ButtonFlag(BrowserMouseButton b)
    {
        return b switch
        {
            BrowserMouseButton.Middle => BrowserInputModifiers.MiddleButton,
            BrowserMouseButton.Right => BrowserInputModifiers.RightButton,
            _ => BrowserInputModifiers.LeftButton,
        };
    }

    /// <summary>Creates the tool for the given preview canvas.</summary>
    public InteractToolState(SceneCanvas canvas) : base(canvas)
    {

    }

    /// <summary>Hit-test the deepest visible media element under <paramref name="pos"/> and resolve
    /// whichever internal input sink it carries, plus the element's bounds.</summary>
    internal bool TryResolve(Point pos, out SceneElement? el, out IBrowserInteractive? browser,
        out ICapturedWindowInputSink? windowInput, out Rect2D bounds)
    {
        bool resolved = TryResolvePose(pos, out el, out browser, out windowInput,
            out var pose);
        // Exposes pose.Bounds to callers, whereas the input paths in this class convert through
        // pose.AuthoredBounds.
        bounds = pose.Bounds;
        return resolved;
    }

    /// <summary>
    /// Hit-tests with the given audience, or the current input audience when none is given. It
    /// succeeds only when the element's media source implements browser or captured-window input;
    /// the element and pose are still returned on failure.
    /// </summary>
    private bool TryResolvePose(Point pos, out SceneElement? el,
        out IBrowserInteractive? browser, out ICapturedWindowInputSink? windowInput,
        out DisplayedElementPose pose, SceneRenderAudience? audience = null)
    {
        var element = Canvas.HitDisplayedElement(
            pos, audience ?? _inputAudience, out pose);
        browser = element?.MediaSource as IBrowserInteractive;
        windowInput = element?.MediaSource as ICapturedWindowInputSink;
        el = element;
        return browser is not null || windowInput is not null;
    }

    /// <summary>
    /// Succeeds only for image elements with EnableImageMap set; the element and pose are returned
    /// either way.
    /// </summary>
    private bool TryResolveImage(Point pos, out SceneElement? element,
        out ImageProperties? properties, out DisplayedElementPose pose,
        SceneRenderAudience? audience = null)
    {
        element = Canvas.HitDisplayedElement(
            pos, audience ?? _inputAudience, out pose);
        properties = element?.Properties as ImageProperties;
        return properties?.EnableImageMap == true;
    }

    /// <summary>
    /// Matches image or media elements regardless of image-map state. The press path uses it so
    /// these elements become active before any browser or window target is considered.
    /// </summary>
    private bool TryResolveControlElement(Point position, out SceneElement? element)
    {
        element = Canvas.HitDisplayedElement(position, _inputAudience, out _);
        return element?.Properties is ImageProperties or MediaProperties;
    }

    /// <summary>
    /// Used after a press finds no interactive target, so media with an IMediaTransport source can
    /// still become the active media.
    /// </summary>
    private bool TryResolveMedia(Point pos, out SceneElement? el)
    {
        el = Canvas.HitDisplayedElement(pos, _inputAudience, out _);
        return el?.MediaSource is IMediaTransport;
    }

    /// <summary>
    /// Normalises pos within the bounds and scales it to viewport pixels, clamping to the last
    /// pixel. Zero-size bounds map to 0, and each viewport side counts as at least 1. With bounds X
    /// 0, width 400 and viewport 800, pos X 200 gives round(0.5*800) = 400, while pos X 500 clamps
    /// to 799.
    /// </summary>
    internal static (int X, int Y) ToViewport(IBrowserInteractive bi, Rect2D b, Point pos)
    {
        int vpW = Math.Max(1, bi.ViewportWidth), vpH = Math.Max(1, bi.ViewportHeight);
        double nx = b.Width > 0 ? (pos.X - b.X) / b.Width : 0, ny = b.Height > 0 ? (pos.Y - b.Y) / b.Height : 0;
        return (Math.Clamp((int)Math.Round(nx * vpW), 0, vpW - 1), Math.Clamp((int)Math.Round(ny * vpH), 0, vpH - 1));
    }

    /// <summary>
    /// Same normalise, scale and clamp as ToViewport, but against the snapshot's client size, each
    /// side at least 1.
    /// </summary>
    internal static (int X, int Y) ToCapturedWindowClient(
        CapturedWindowInputTargetSnapshot target, Rect2D bounds, Point pos)
    {
        int width = Math.Max(1, target.ClientWidth);
        int height = Math.Max(1, target.ClientHeight);
        double nx = bounds.Width > 0 ? (pos.X - bounds.X) / bounds.Width : 0;
        double ny = bounds.Height > 0 ? (pos.Y - bounds.Y) / bounds.Height : 0;
        return (Math.Clamp((int)Math.Round(nx * width), 0, width - 1),
            Math.Clamp((int)Math.Round(ny * height), 0, height - 1));
    }

    /// <summary>
    /// Unlike ToCapturedWindowClient, this neither clamps nor rounds. It passes normalised
    /// fractions, with NaN for a zero-size side, and the sink decides whether the point is accepted
    /// and which client pixel it maps to.
    /// </summary>
    private static bool TryToCapturedWindowClient(
        ICapturedWindowInputSink input, CapturedWindowInputTargetSnapshot target,
        Rect2D bounds, Point pos, out int clientX, out int clientY)
    {
        // Bounds are authored geometry; native client acceptance enforces all
        // window, DPI, origin, and scrollbar state.
        double nx = bounds.Width > 0 ? (pos.X - bounds.X) / bounds.Width : double.NaN;
        double ny = bounds.Height > 0 ? (pos.Y - bounds.Y) / bounds.Height : double.NaN;
        return input.TryMapCapturedPointToClient(target, nx, ny, out clientX, out clientY);
    }

    /// <summary>
    /// Carries only Control, Shift and Alt. Button flags are combined separately from _heldButtons
    /// where a move needs them.
    /// </summary>
    private static BrowserInputModifiers Mods(KeyModifiers km)
    {
        var m = BrowserInputModifiers.None;
        if (km.HasFlag(KeyModifiers.Control)) m |= BrowserInputModifiers.Control;
        if (km.HasFlag(KeyModifiers.Shift))   m |= BrowserInputModifiers.Shift;
        if (km.HasFlag(KeyModifiers.Alt))     m |= BrowserInputModifiers.Alt;
        return m;
    }

    /// <summary>
    /// Window pointer modifiers carry only Control and Shift; Alt and Meta are not passed to the
    /// native window.
    /// </summary>
    private static CapturedWindowPointerModifiers WindowMods(KeyModifiers keyModifiers)
    {
        var modifiers = CapturedWindowPointerModifiers.None;
        if (keyModifiers.HasFlag(KeyModifiers.Control))
            modifiers |= CapturedWindowPointerModifiers.Control;
        if (keyModifiers.HasFlag(KeyModifiers.Shift))
            modifiers |= CapturedWindowPointerModifiers.Shift;
        return modifiers;
    }

    /// <summary>
    /// Throws for any value other than Left, Right or Middle.
    /// </summary>
    private static CapturedWindowPointerButton ToCapturedWindowButton(BrowserMouseButton button)
    {
        return button switch
        {
            BrowserMouseButton.Left => CapturedWindowPointerButton.Left,
            BrowserMouseButton.Right => CapturedWindowPointerButton.Right,
            BrowserMouseButton.Middle => CapturedWindowPointerButton.Middle,
            _ => throw new ArgumentOutOfRangeException(nameof(button)),
        };
    }

    /// <summary>Canvas pressed: focus the topmost interactive element, then forward.</summary>
    public override void OnPointerPressed(PointerPressedEventArgs e, Point pos)
    {
        // Touch on a browser is claimed first and bypasses every other path below.
        if (TryBeginBrowserTouch(e, pos)) return;
        // While a text scroll drag holds a pointer, other presses are ignored.
        if (_scrollTextPointer is not null) return;
        // This press, and the gesture it starts, are hit-tested with the audience of the pressing
        // pointer.
        _inputAudience = Canvas.DisplayedInputAudience(e.Pointer);
        // A native model under the pointer always consumes the press, even when it is locked or
        // the press is not a left press.
        if (TryBeginNativeModelOrbit(e, pos)) return;
        if (TryResolveScrollableText(pos, out var textElement))
        {
            Blur();
            _scrollTextProperties = textElement!.GetProperties<TextProperties>();
            var geometry = MeasureTextScroll(textElement);
            // Text that does not overflow returns after Blur without capturing a pointer, so no
            // scroll drag starts.
            if (geometry.Maximum <= 0) return;
            _scrollTextPointer = e.Pointer;
            var local = TextLocalPoint(textElement, pos);
            _scrollTextLastPointer = local;
            // A press at or right of the track's left edge drags the thumb, with 12 extra units of
            // slack for touch. A press elsewhere drags the text content.
            _scrollTextThumbDragging = !geometry.Track.IsEmpty &&
                local.X >= geometry.Track.Left - (e.Pointer.Type == PointerType.Touch ? 12 : 0);
            // The grab offset keeps the thumb from jumping. A press inside the thumb keeps its
            // distance from the thumb top; otherwise the thumb is centred under the pointer.
            _scrollTextThumbGrab = geometry.Thumb.Contains((float)local.X, (float)local.Y)
                ? local.Y - geometry.Thumb.Top
                : geometry.Thumb.Height / 2;
            if (_scrollTextThumbDragging)
                _scrollTextProperties.ScrollOffsetY = geometry.OffsetFromThumb(local.Y - _scrollTextThumbGrab);
            e.Pointer.Capture(Canvas);
            Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.SizeNorthSouth);
            return;
        }
        // An image map under the pointer starts a pan drag; later moves from this pointer pan by
        // their authored delta.
        if (TryResolveImage(pos, out var imageElement, out var imageProperties, out _))
        {
            Blur();
            _imageFocused = imageElement;
            Canvas.SetActiveImage(imageElement!);
            _imageProperties = imageProperties;
            _imageLastPointer = pos;
            _imageCapturedPointer = e.Pointer;
            e.Pointer.Capture(Canvas);
            Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.SizeAll);
            return;
        }
        // A pointer whose window gesture was cancelled stays ignored until its release.
        if (_suppressedWindowPointers.Contains(e.Pointer))
            return;
        // A second pointer pressing during a window drag cancels the window gesture and suppresses
        // both pointers until each is released. No button is pressed on behalf of the second
        // pointer.
        if (_pressed && _windowInput is not null && _capturedPointer is not null && !ReferenceEquals(_capturedPointer, e.Pointer))
        {
            _suppressedWindowPointers.Add(_capturedPointer);
            _suppressedWindowPointers.Add(e.Pointer);
            CancelCapturedWindowInputAtBoundary();
            return;
        }
        // Image and media elements take the press before browsers and captured windows.
        if (TryResolveControlElement(pos, out var control))
        {
            // Blur(false) lets the window interaction state return to None, since focus is moving
            // away from any captured window.
            Blur(false);
            if (control!.Properties is ImageProperties) Canvas.SetActiveImage(control);
            else Canvas.SetActiveMedia(control);
            return;
        }
        // With no browser or window target, focus is dropped and plain transport media may still
        // become active.
        if (!TryResolvePose(pos, out var el, out var bi, out var windowInput, out var pose))
        {
            Blur(false);
            if (TryResolveMedia(pos, out var media)) Canvas.SetActiveMedia(media);
            return;
        }
        Canvas.SetActiveMedia(null);
        var b = pose.AuthoredBounds;
        // All backend coordinate conversions are in authored geometry.
        pos = pose.ToAuthoredPoint(pos);
        // focus owner
        bool targetChanged = !ReferenceEquals(el, _focused)
            || !ReferenceEquals(bi, _bi)
            || !ReferenceEquals(windowInput, _windowInput);
        if (targetChanged)
        {
            // Only a browser owner is assigned here. A window owner is taken further down, after
            // its target snapshot has been read.
            Blur();
            if (bi is not null)
            {
                _focused = el;
                _bi = bi;
                Canvas.NotifyInputContextChanged();
                bi.SetFocus(true);
            }
        }
        Canvas.SetActiveBrowser(el); // mirrored for other tools / Esc

        var pt = e.GetCurrentPoint(Canvas); // raw mouse button, not PointerPressedEventArgs
        var bb = pt.Properties.PointerUpdateKind switch
        {
            PointerUpdateKind.MiddleButtonPressed => BrowserMouseButton.Middle,
            PointerUpdateKind.RightButtonPressed => BrowserMouseButton.Right,
            _ => BrowserMouseButton.Left,
        };
        if (bi is not null)
        {
            _pressed = true;
            _heldButtons |= ButtonFlag(bb);
            var (sx, sy) = ToViewport(bi, b, pos);
            _lastViewportX = sx;
            _lastViewportY = sy;
            _lastModifiers = Mods(e.KeyModifiers);
            // Click count is at least 1, so a press reported with ClickCount 0 is still sent as a
            // single click.
            bi.SendMouseButton(sx, sy, bb, false, Math.Max(1, e.ClickCount), Mods(e.KeyModifiers));
        }
        else if (windowInput is not null)
        {
            // Even with the same sink, a different snapshot means a different native target, so
            // the old ownership is dropped and taken again.
            var windowTarget = windowInput.GetCapturedWindowInputTargetSnapshot();
            if (!targetChanged && windowTarget != _windowTarget)
            {
                Blur(preserveWindowState: true);
                targetChanged = true;
            }
            if (targetChanged)
            {
                // The change handler is subscribed only when the window becomes the target; Blur
                // unsubscribes it.
                _focused = el;
                _bi = null;
                _windowInput = windowInput;
                Canvas.NotifyInputContextChanged();
                _windowTarget = windowTarget;
                _windowInput.CapturedWindowInputTargetChanged += OnCapturedWindowInputTargetChanged;
            }
            // Checks again after Blur and subscription, because the target can change while
            // ownership is being switched.
            if (windowInput.GetCapturedWindowInputTargetSnapshot() != windowTarget
                || !ReferenceEquals(_windowInput, windowInput) || _windowTarget != windowTarget)
            {
                SetWindowInteractionState(CapturedWindowInteractionState.TargetLost);
                Blur(preserveWindowState: true);
                return;
            }
            // Mouse coordinates remain useful pointer fallback while keyboard
            // delivery is unavailable. The complete press is dispatched first;
            // a failed press creates no navigation-key obligation.
            if (!TryToCapturedWindowClient(windowInput, windowTarget, b, pos,
                out int clientX, out int clientY))
            {
                Blur(preserveWindowState: true);
                return;
            }
            // The native press is sent before any local state records it, so a rejected press
            // leaves no held button behind.
            var button = ToCapturedWindowButton(bb);
            var delivery = windowInput.TryPress(windowTarget, clientX, clientY, button,
                e.ClickCount, WindowMods(e.KeyModifiers));
            if (!delivery.Succeeded)
            {
                HandleWindowPointerFailure(delivery, "Pointer press rejected");
                Blur(preserveWindowState: true);
                return;
            }
            if (windowInput.GetCapturedWindowInputTargetSnapshot() != windowTarget
                || !ReferenceEquals(_windowInput, windowInput) || _windowTarget != windowTarget)
            {
                // The target changed during the pointer dispatch. Its button handle
                // is gone; do not suppress the live window's later gesture.
                SetWindowInteractionState(CapturedWindowInteractionState.TargetLost);
                Blur(preserveWindowState: true);
                return;
            }
            // A successful press clears any earlier suppression for this pointer.
            _suppressedWindowPointers.Remove(e.Pointer);
            _pressed = true;
            _heldButtons |= ButtonFlag(bb);
            _lastViewportX = clientX;
            _lastViewportY = clientY;
            _lastModifiers = Mods(e.KeyModifiers);
        }
        else
        {
            return;
        }
        // Canvas focus is requested for both browser and window presses.
        bool focusedCanvas = Canvas.Focus(NavigationMethod.Pointer);
        if (windowInput is not null)
        {
            // Claim keyboard modality only after the canvas focus succeeds;
            // otherwise let ordinary UI focus retain those keys.
            _hasWindowKeyboardFocusLease = focusedCanvas && Canvas.IsKeyboardFocusWithin;
            SetWindowInteractionState(CapturedWindowInteractionState.ActiveMouseFallback);
        }
		// Capture keeps moves and the release routed to the canvas even after the pointer leaves
		// the element.
		e.Pointer.Capture(Canvas);
        _capturedPointer = e.Pointer; // track which pointer drove the browser (for move/up)
    }

    /// <summary>Canvas move (include pressed copies): hover move, and drag while a button is held.</summary>
    public override void OnPointerMoved(PointerEventArgs e, Point pos)
    {
        // Gesture paths are checked in the same priority as presses, so the pointer that owns a
        // gesture always reaches it first.
        if (MoveBrowserTouch(e, pos)) return;
        if (MoveNativeModelOrbit(e, pos)) return;
        // Thumb drags map the pointer to an offset. Content drags move by the vertical change,
        // inverted so dragging up scrolls down, then clamp to 0..Maximum. At offset 100 with last
        // Y 50 and current Y 30, the new offset is 120.
        if (_scrollTextProperties is not null && e.Pointer == _scrollTextPointer)
        {
            var local = TextLocalPoint(_scrollTextElement!, pos);
            var geometry = MeasureTextScroll(_scrollTextElement!);
            _scrollTextProperties.ScrollOffsetY = _scrollTextThumbDragging
                ? geometry.OffsetFromThumb(local.Y - _scrollTextThumbGrab)
                : Math.Clamp(geometry.Offset + _scrollTextLastPointer.Y - local.Y, 0, geometry.Maximum);
            _scrollTextLastPointer = local;
            Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.SizeNorthSouth);
            return;
        }

        // The screen delta is converted to authored units before panning, so panning stays
        // consistent when the element is displayed scaled.
        if (_imageFocused is not null && _imageProperties is not null && e.Pointer == _imageCapturedPointer)
        {
            var pose = Canvas.ResolveDisplayedPose(_imageFocused, _inputAudience);
            var delta = pose.ToAuthoredDelta(pos - _imageLastPointer);
            ApplyImagePan(_imageProperties, pose.AuthoredBounds, delta.X, delta.Y);
            _imageLastPointer = pos;
            Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.SizeAll);
            return;
        }
        if (_suppressedWindowPointers.Contains(e.Pointer)) return;

        // During a press, moves go to the owner even when the pointer is outside its element,
        // since capture keeps the events coming.
        if (_pressed && _focused is not null)
        {
            // capture tracks this element until release
            var pose = Canvas.ResolveDisplayedPose(_focused, _inputAudience);
            var b = pose.AuthoredBounds;
            var authored = pose.ToAuthoredPoint(pos);
            if (_bi is not null)
            {
                var (sx, sy) = ToViewport(_bi, b, authored);
                _lastViewportX = sx;
                _lastViewportY = sy;
                _lastModifiers = Mods(e.KeyModifiers);
                // Held buttons ride in the modifiers, and gone tells the browser whether the
                // pointer left the element's displayed pose.
                _bi.SendMouseMove(sx, sy, Mods(e.KeyModifiers) | _heldButtons, gone: !pose.Contains(pos));
            }
            else if (_windowInput is not null)
            {
                // A pointer gesture leaving the element is cancelled at its boundary.
                if (!pose.Contains(pos))
                {
                    // The driving pointer is suppressed so its later release is swallowed rather
                    // than sent to the window.
                    if (_capturedPointer is not null) _suppressedWindowPointers.Add(_capturedPointer);
                    CancelCapturedWindowInputAtBoundary();
                    return;
                }
                if (!TryToCapturedWindowClient(_windowInput, _windowTarget, b, authored,
                    out int clientX, out int clientY))
                {
                    // A point the native target refuses ends the gesture the same way as leaving
                    // the element.
                    CancelCapturedWindowInputAtBoundary();
                    return;
                }
                var delivery = _windowInput.TryMove(_windowTarget,
                    clientX, clientY, WindowMods(e.KeyModifiers));
                if (!delivery.Succeeded)
                {
                    CancelCapturedWindowPointer(delivery);
                    return;
                }
                _lastViewportX = clientX;
                _lastViewportY = clientY;
                _lastModifiers = Mods(e.KeyModifiers);
            }
        }
        else if (TryResolvePose(pos, out var el, out var bi, out var windowInput, out var pose,
            Canvas.DisplayedInputAudience(e.Pointer)))
        {
            var b = pose.AuthoredBounds;
            pos = pose.ToAuthoredPoint(pos);
            if (bi is not null)
            {
                var (sx, sy) = ToViewport(bi, b, pos);
                bi.SendMouseMove(sx, sy, Mods(e.KeyModifiers), gone: false);
            }
            else if (windowInput is not null)
            {
                var target = windowInput.GetCapturedWindowInputTargetSnapshot();
                // A target not eligible for input reports Unavailable and receives no hover.
                if (!target.IsInputEligible)
                {
                    SetWindowInteractionState(CapturedWindowInteractionState.Unavailable);
                    return;
                }

                if (!TryToCapturedWindowClient(windowInput, target, b, pos, out int clientX,
                    out int clientY)) return;
                var delivery = windowInput.TryMove(target, clientX, clientY,
                    WindowMods(e.KeyModifiers));
                if (!delivery.Succeeded)
                    HandleWindowPointerFailure(delivery, "Pointer hover rejected");
            }
        }
    }

    /// <summary>Canvas released: forward the same button up to whichever engine received the press, then drop.</summary>
    public override void OnPointerReleased(PointerReleasedEventArgs e, Point pos)
    {
        // Touch contacts, model orbit, text scroll and image drag are released before any button
        // path.
        if (ReleaseBrowserTouch(e, pos)) return;

        if (ReferenceEquals(e.Pointer, _nativeModelPointer))
        {
            CompleteNativeModelOrbit(cancel: false);
            return;
        }

        if (ReferenceEquals(e.Pointer, _scrollTextPointer))
        {
            e.Pointer.Capture(null);
            _scrollTextPointer = null;
            _scrollTextProperties = null;
            Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.Hand);
            return;
        }

        if (ReferenceEquals(e.Pointer, _imageCapturedPointer))
        {
            e.Pointer.Capture(null);
            _imageCapturedPointer = null;
            _imageFocused = null;
            _imageProperties = null;
            Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.Hand);
            return;
        }
        // A suppressed pointer's release only drops its capture, and nothing is sent to the
        // window.
        if (_suppressedWindowPointers.Remove(e.Pointer))
        {
            e.Pointer.Capture(null);
            if (ReferenceEquals(_capturedPointer, e.Pointer))
                _capturedPointer = null;
            return;
        }

        if (_pressed && _focused is not null)
        {
            // release must be forwarded even if the drag ended off-element
            var pose = Canvas.ResolveDisplayedPose(_focused, _inputAudience);
            var b = pose.AuthoredBounds;
            var authored = pose.ToAuthoredPoint(pos);
            // The button comes from the initial press, so the release pairs with the button that
            // started the gesture.
            var bb = e.InitialPressMouseButton switch
            {
                MouseButton.Right   => BrowserMouseButton.Right,
                MouseButton.Middle  => BrowserMouseButton.Middle,
                _                   => BrowserMouseButton.Left,
            };
            if (_bi is not null)
            {
                var (sx, sy) = ToViewport(_bi, b, authored);
                _lastViewportX = sx;
                _lastViewportY = sy;
                _lastModifiers = Mods(e.KeyModifiers);
                _bi.SendMouseButton(sx, sy, bb, true, 1, Mods(e.KeyModifiers));
            }
            else if (_windowInput is not null)
            {
                // A release outside the element cancels the window gesture instead of releasing
                // inside the window.
                if (!pose.Contains(pos))
                {
                    CancelCapturedWindowInputAtBoundary();
                    e.Pointer.Capture(null);
                    _capturedPointer = null;
                    return;
                }
                if (!TryToCapturedWindowClient(_windowInput, _windowTarget, b, authored,
                    out int clientX, out int clientY))
                {
                    CancelCapturedWindowInputAtBoundary();
                    e.Pointer.Capture(null);
                    _capturedPointer = null;
                    return;
                }
                var delivery = _windowInput.TryRelease(_windowTarget,
                    clientX, clientY, ToCapturedWindowButton(bb),
                    WindowMods(e.KeyModifiers));
                // A rejected release drops the window target, and Blur then attempts to release
                // any pressed native input.
                if (!delivery.Succeeded)
                {
                    HandleWindowPointerFailure(delivery, "Pointer release rejected");
                    Blur(preserveWindowState: true);
                    return;
                }
                _lastViewportX = clientX;
                _lastViewportY = clientY;
                _lastModifiers = Mods(e.KeyModifiers);
            }
            // Clears only this button's flag; other held buttons keep _pressed set below.
            _heldButtons &= ~ButtonFlag(bb);
        }
        // Preserve ownership while another button is still held.
        _pressed = _heldButtons != BrowserInputModifiers.None;
        e.Pointer.Capture(null);
        _capturedPointer = null;
    }

    /// <summary>Scroll over an element: a 3D model or image map zooms, text scrolls, a browser
    /// scrolls its page, and a captured window receives native wheel events.
    /// Other media defers.</summary>
    public bool OnWheel(PointerWheelEventArgs e, Point pos)
    {
        // The wheel is hit-tested with the audience of its own pointer, not the stored press
        // audience.
        var audience = Canvas.DisplayedInputAudience(e.Pointer);
        if (ZoomNativeModel(e, pos, audience)) return true;
        if (TryResolveScrollableText(pos, out var textElement, audience))
        {
            var geometry = MeasureTextScroll(textElement!);
            var properties = textElement!.GetProperties<TextProperties>();
            // Each wheel unit moves the text by 48 units; a delta of -1 from offset 0 gives 48.
            // Returns false when the text cannot scroll, so the caller may handle the wheel
            // elsewhere.
            properties.ScrollOffsetY = Math.Clamp(geometry.Offset - e.Delta.Y * 48, 0, geometry.Maximum);
            return geometry.Maximum > 0;
        }
        if (TryResolveImage(pos, out var imageElement, out var imageProperties, out var imagePose, audience))
        {
            // Each wheel unit multiplies zoom by 1.15, so a delta of 2 gives about 1.32 and -1
            // gives about 0.87, anchored at the pointer.
            const double wheelStepFactor = 1.15;
            var factor = Math.Pow(wheelStepFactor, e.Delta.Y);
            ApplyImageZoom(imageProperties!, imagePose.AuthoredBounds, factor,
                imagePose.ToAuthoredPoint(pos));
            return true;
        }
        if (!TryResolvePose(pos, out var el, out var bi, out var windowInput, out var pose, audience))
            return false;
        var b = pose.AuthoredBounds;
        pos = pose.ToAuthoredPoint(pos);
        if (bi is not null)
        {
            var (sx, sy) = ToViewport(bi, b, pos);
            // Wheel units become 120 per notch and are truncated toward zero; a delta of 0.5 sends
            // 60.
            bi.SendMouseWheel(sx, sy, (int)(e.Delta.X * 120.0),
                (int)(e.Delta.Y * 120.0), Mods(e.KeyModifiers));
            return true;
        }
        if (windowInput is null) return false;
        // Wheel is a discrete gesture. Never rely on the last idle hover point;
        // the exact scroll-position point must be accepted by the native target.
        var windowTarget = windowInput.GetCapturedWindowInputTargetSnapshot();
        // An ineligible target reports Unavailable but still consumes the wheel.
        if (!windowTarget.IsInputEligible)
        {
            SetWindowInteractionState(CapturedWindowInteractionState.Unavailable);
            return true;
        }
        // A new sink or snapshot resets both remainders, so fractions never carry across targets.
        if (!ReferenceEquals(windowInput, _wheelWindowInput) || windowTarget != _wheelWindowTarget)
        {
            _wheelWindowInput = windowInput;
            _wheelWindowTarget = windowTarget;
            _windowWheelRemainderX = 0;
            _windowWheelRemainderY = 0;
        }
        // If the native target rejects the point, the wheel is still consumed and nothing is sent.
        if (!TryToCapturedWindowClient(windowInput, windowTarget, b, pos,
            out int clientX, out int clientY)) return true;
        // Fractional wheel deltas accumulate per axis.
        int horizontal = TakeWheelDelta(ref _windowWheelRemainderX, e.Delta.X, true);
        int vertical = TakeWheelDelta(ref _windowWheelRemainderY, e.Delta.Y, false);
        var windowModifiers = WindowMods(e.KeyModifiers);
        // If the horizontal dispatch fails, the vertical one is skipped and the state set by the
        // failure is kept.
        if (horizontal != 0
            && !TryDispatchWindowWheel(windowInput, windowTarget, clientX, clientY,
                CapturedWindowWheelAxis.Horizontal, horizontal, windowModifiers))
        {
            return true;
        }
        if (vertical != 0
            && !TryDispatchWindowWheel(windowInput, windowTarget, clientX, clientY,
                CapturedWindowWheelAxis.Vertical, vertical, windowModifiers))
        {
            return true;
        }
        SetWindowInteractionState(CapturedWindowInteractionState.ActiveMouseFallback);
        return true;
    }

    /// <summary>
    /// Splits a delta into chunks that fit a short: 70000 goes out as 32767, 32767 and 4466. It
    /// stops at the first rejected chunk, records that failure and returns false.
    /// </summary>
    private bool TryDispatchWindowWheel(
        ICapturedWindowInputSink windowInput, CapturedWindowInputTargetSnapshot target,
        int clientX, int clientY, CapturedWindowWheelAxis axis, int delta,
        CapturedWindowPointerModifiers modifiers)
    {
        long remaining = delta;
        while (remaining != 0)
        {
            int increment = checked((int)Math.Clamp(
                remaining, short.MinValue, short.MaxValue));
            var result = windowInput.TryWheel(target, clientX, clientY, axis,
                increment, modifiers);
            if (!result.Succeeded)
            {
                HandleWindowInputFailure(result, "Wheel input rejected");
                return false;
            }
            remaining -= increment;
        }
        return true;
    }

    /// <summary>
    /// Begins two-contact navigation. Both contacts must hit the same unlocked element.
    /// </summary>
    public bool TryBeginPinch(Point firstDown, Point secondDown, Point startCenter)
    {
        // Any earlier pinch is cancelled first, including an uncommitted native model preview, so
        // a failed start leaves no pinch state.
        OnPinchCancelled();
        if (!double.IsFinite(startCenter.X) || !double.IsFinite(startCenter.Y)) return false;
        var first = Canvas.HitDisplayedElement(firstDown, _inputAudience, out var pose);
        var second = Canvas.HitDisplayedElement(secondDown, _inputAudience, out _);
        // Both contacts must hit the same unlocked element. The pose of the first hit is kept for
        // mapping every later frame.
        if (first is null || first.IsLocked || !ReferenceEquals(first, second)) return false;
        // Target kinds are tried in order: image map, native model, map browser, Lottie browser.
        // Anything else is refused.
        if (first.Properties is ImageProperties imageProperties && imageProperties.EnableImageMap)
        {
            _pinchElement = first;
            _pinchImageProperties = imageProperties;
            _pinchPose = pose;
            _lastImagePinchCenter = startCenter;
            return true;
        }
        if (first.Properties is NativeModel3DProperties nativeModelProperties)
        {
            BeginNativeModelPinch(nativeModelProperties);
            _pinchElement = first;
            _pinchPose = pose;
            return true;
        }
        // A browser takes the pinch only when its address is recognised as a map URL; other pages
        // are refused.
        if (first.Properties is BrowserProperties browserProperties
            && first.MediaSource is IBrowserInteractive browser
            && IsMapAddress(browserProperties.Address))
        {
            _pinchElement = first;
            _pinchBrowser = browser;
            _pinchPose = pose;
            return true;
        }
        if (first.Type == ElementType.Lottie
            && first.MediaSource is IBrowserInteractive lottieBrowser)
        {
            _pinchElement = first;
            _pinchBrowser = lottieBrowser;
            _pinchPose = pose;
            return true;
        }
        return false;
    }

    /// <summary>Applies one pinch frame; <paramref name="scaleFactor"/> &gt; 1 zooms in.</summary>
    public bool OnPinch(double scaleFactor, Point center)
    {
        // A native model pinch drives its camera zoom directly, and the image and browser branches
        // below do not run.
        if (_pinchElement is null) return false;
        if (_nativeModelPinchPreview is not null) return UpdateNativeModelPinch(scaleFactor);
        if (_pinchImageProperties is { } image)
        {
            // The start center is the first previous point, so pan follows the center's change
            // between frames. Zoom is then applied around the new center.
            if (_lastImagePinchCenter is { } previous)
            {
                var panDelta = _pinchPose.ToAuthoredDelta(center - previous);
                ApplyImagePan(image, _pinchPose.AuthoredBounds, panDelta.X, panDelta.Y);
            }
            _lastImagePinchCenter = center; // translation and scale are independent
            ApplyImageZoom(image, _pinchPose.AuthoredBounds, scaleFactor,
                _pinchPose.ToAuthoredPoint(center));
            return true;
        }
        _lastImagePinchCenter = null;
        var browser = _pinchBrowser;
        // Without a browser target the frame is not handled, and any carried remainder is
        // discarded.
        if (browser is null) { _pinchWheelRemainder = 0; return false; }
        double exact = PinchScaleToWheelDeltaExact(scaleFactor);
        if (exact == 0) return true;
        // Conserve fractional wheel notches; rounding every frame dies in slow motion.
        double accumulated = exact + _pinchWheelRemainder;
        int delta = (int)Math.Truncate(accumulated);
        _pinchWheelRemainder = accumulated - delta;
        if (delta == 0) return true;
        var (sx, sy) = ToViewport(browser, _pinchPose.AuthoredBounds,
            _pinchPose.ToAuthoredPoint(center));
        browser.SendMouseWheel(sx, sy, 0, delta, BrowserInputModifiers.None);
        return true;
    }

    /// <summary>Settles pinch navigation normally.</summary>
    public void OnPinchEnded()
    {
        // Commits an active native model camera. The target fields are cleared even if the commit
        // throws.
        try { CompleteNativeModelPinch(cancel: false); }
        finally { ClearPinchTarget(); }
    }

    /// <summary>Discards transient pinch state without changing the model.</summary>
    public void OnPinchCancelled()
    {
        // Disposes any native model preview without committing, then clears the target fields.
        try { CompleteNativeModelPinch(cancel: true); }
        finally { ClearPinchTarget(); }
    }

    private void ClearPinchTarget()
    {
        _pinchElement = null;
        _pinchImageProperties = null;
        _pinchBrowser = null;
        _pinchPose = default;
        _lastImagePinchCenter = null;
        _pinchWheelRemainder = 0;
    }

    /// <summary>
    /// Computes the current frame from source size, zoom, offsets and insets, and lets
    /// ImageFrameMath.Pan derive the new offsets. A frame with no area leaves the offsets
    /// untouched. Both offsets are written within one batch.
    /// </summary>
    private static void ApplyImagePan(ImageProperties properties, Rect2D bounds,
        double deltaX, double deltaY)
    {
        var insets = ImageFrameMath.ResolveInsets(properties, bounds);
        var frame = ImageFrameMath.Calculate(bounds.Width, bounds.Height,
            properties.SourcePixelWidth, properties.SourcePixelHeight,
            properties.CurrentZoom, properties.OffsetX, properties.OffsetY,
            properties.ImageMapUseSourceScale, insets.Left, insets.Right);
        if (frame.Width <= 0 || frame.Height <= 0) return;
        var pan = ImageFrameMath.Pan(frame, bounds.Width, bounds.Height, deltaX, deltaY);
        using var batch = properties.BeginBatch();
        properties.OffsetX = pan.OffsetX;
        properties.OffsetY = pan.OffsetY;
    }

    /// <summary>
    /// Clamps the new zoom to MinZoom..MaxZoom and computes the frame before and after. ZoomAt then
    /// supplies offsets that keep the anchor, taken relative to the bounds origin, fixed on screen.
    /// Zoom 2 with factor 1.15 gives 2.3 unless MaxZoom is lower.
    /// </summary>
    internal static void ApplyImageZoom(ImageProperties properties, Rect2D bounds,
        double factor, Point anchor)
    {
        // A zero or infinite multiplier must not clear a valid zoom/pan state.
        if (!double.IsFinite(factor) || factor <= 0) return;
        var insets = ImageFrameMath.ResolveInsets(properties, bounds);
        var before = ImageFrameMath.Calculate(bounds.Width, bounds.Height,
            properties.SourcePixelWidth, properties.SourcePixelHeight,
            properties.CurrentZoom, properties.OffsetX, properties.OffsetY,
            properties.ImageMapUseSourceScale, insets.Left, insets.Right);
        if (before.Width <= 0 || before.Height <= 0) return;
        double newZoom = Math.Clamp(properties.CurrentZoom * factor,
            properties.MinZoom, properties.MaxZoom);
        var after = ImageFrameMath.Calculate(bounds.Width, bounds.Height,
            properties.SourcePixelWidth, properties.SourcePixelHeight,
            newZoom, properties.OffsetX, properties.OffsetY,
            properties.ImageMapUseSourceScale, insets.Left, insets.Right);
        var zoomed = ImageFrameMath.ZoomAt(before, after, bounds.Width, bounds.Height,
            anchor.X - bounds.X, anchor.Y - bounds.Y);
        using var batch = properties.BeginBatch();
        properties.CurrentZoom = newZoom;
        properties.OffsetX = zoomed.OffsetX;
        properties.OffsetY = zoomed.OffsetY;
    }

    private bool IsMapAddress(string address)
    {
        // Pinch frames repeatedly resolve the same address.
        if (string.Equals(address, _pinchAddress, StringComparison.Ordinal)) return _pinchAddressIsMap;
        // A different address replaces the cached one, and MapUrlBuilder decides whether it is a
        // map.
        _pinchAddress = address;
        _pinchAddressIsMap = MapUrlBuilder.IsMapUrl(address);
        return _pinchAddressIsMap;
    }

    /// <summary>
    /// Converts an Avalonia pinch scale factor into integral wheel-delta
    /// notches, where one doubling of scale is +120.
    /// </summary>
    internal static int PinchScaleToWheelDelta(double scaleFactor)
        => (int)Math.Round(PinchScaleToWheelDeltaExact(scaleFactor));

    /// <summary>
    /// Log2 makes the mapping symmetric: scale 2 gives +120, scale 0.5 gives -120 and scale 1 gives
    /// 0. Non-finite or non-positive scales give 0.
    /// </summary>
    private static double PinchScaleToWheelDeltaExact(double scaleFactor)
    {
        if (!double.IsFinite(scaleFactor) || scaleFactor <= 0) return 0;
        return Math.Log2(scaleFactor) * 120.0;
    }

    /// <summary>Forward a key either to a browser or to the single tracked captured-window sink.</summary>
    public bool OnKey(KeyEventArgs e, bool down)
    {
        // Escape during a model orbit or pinch cancels both previews, before any browser or window
        // forwarding is considered.
        if (down && e.Key == Key.Escape
            && (_nativeModelPointer is not null || _nativeModelPinchPreview is not null))
        {
            CompleteNativeModelOrbit(cancel: true);
            OnPinchCancelled();
            return true; // consume so Esc is not handled again
        }
        // Keys are forwarded only when a focused element has a browser or window sink.
        if (_focused is null || _bi is null && _windowInput is null) return false;
        // Clear one-shot text suppression unconditionally.
        _browserTextAwaitingAvalonia = null;

        if (_bi is not null)
        {
            // MapVk returns 0 for keys it does not list, and the key event is still sent with that
            // code.
            int vk = MapVk(e.Key);
            var mods = Mods(e.KeyModifiers);
            if (!down)
            {
                _bi.SendKey(BrowserKeyEventKind.KeyUp, vk, 0, '\0', mods);
                // key-up never produces text; emitting it would double every character because
                // Avalonia already delivers the composed text on key-down
                return true;
            }
            // Avalonia raises KeyDown before TextInput, even for printable keys. Forward
            // the direct text here and swallow the matching TextInput echo.
            _bi.SendKey(BrowserKeyEventKind.KeyDown, vk, 0, '\0', mods);
            if (IsPrintableText(e.KeySymbol, e.KeyModifiers))
            {
                // Each UTF-16 char of the key symbol is sent as its own Char event.
                foreach (char c in e.KeySymbol!) _bi.SendKey(BrowserKeyEventKind.Char, 0, 0, c, mods);
                _browserTextAwaitingAvalonia = e.KeySymbol;
            }
            return true;
        }

        if (_windowInput is { } windowInput)
        {
            // Keys are only forwarded while the canvas holds keyboard focus.
            if (!_hasWindowKeyboardFocusLease || !Canvas.IsKeyboardFocusWithin)
            {
                _hasWindowKeyboardFocusLease = false;
                return false;
            }
            if (!TryMapCapturedWindowNavigationKey(e.Key, out var navigationKey))
            {
                // Keys outside the navigation set are consumed, not forwarded.
                return true;
            }
            // The navigation key's integer value indexes the held-key table.
            int heldIndex = (int)navigationKey;
            if (!down)
            {
                // Key-ups are ignored for keys this tool did not press down.
                if (!_windowHeldNavigationKeys[heldIndex]) return true;
                var release = windowInput.TryNavigationKeyUp(_windowTarget, navigationKey);
                // The held flag is cleared whether or not the native release succeeds.
                _windowHeldNavigationKeys[heldIndex] = false;
                if (!release.Succeeded)
                {
                    // Focus-type failures keep pointer input and report handled; other failures
                    // drop the target.
                    if (HandleWindowKeyboardFocusFailure(release, "Navigation key release rejected")) return true;
                    HandleWindowInputFailure(release, "Navigation key release rejected");
                    Blur(preserveWindowState: true);
                }
                return true;
            }

            // Modified navigation chords are not forwarded.
            if (e.KeyModifiers != KeyModifiers.None) return true;
            // A second key-down for a key already held is sent as a repeat.
            bool repeat = _windowHeldNavigationKeys[heldIndex];
            var captured = _windowTarget;
            var result = windowInput.TryNavigationKeyDown(captured, navigationKey, repeat);
            if (!result.Succeeded)
            {
                if (HandleWindowKeyboardFocusFailure(result, "Navigation key press rejected")) return true;
                HandleWindowInputFailure(result, "Navigation key press rejected");
                Blur(preserveWindowState: true);
                return true;
            }
            // A held key is invalid when the target changed during the down.
            if (windowInput.GetCapturedWindowInputTargetSnapshot() != captured
                || !ReferenceEquals(_windowInput, windowInput) || _windowTarget != captured
                || !_hasWindowKeyboardFocusLease || !Canvas.IsKeyboardFocusWithin)
            {
                SetWindowInteractionState(CapturedWindowInteractionState.TargetLost);
                Blur(preserveWindowState: true);
                return true;
            }
            // The key is recorded as held only after the down succeeded and the target is
            // unchanged.
            _windowHeldNavigationKeys[heldIndex] = true;
            return true;
        }
        return false;
    }

    /// <summary>Forward composed text as discrete typed characters.</summary>
    public bool OnText(string? text)
    {
        // Text needs a focused element with a browser or window sink and a non-empty string.
        if (_focused is null || (_bi is null && _windowInput is null) || string.IsNullOrEmpty(text)) return false;
        // Avalonia's KeyDown has already produced the direct character(s).
        // Consume this echo instead of inserting it a second time.
        if (string.Equals(text, _browserTextAwaitingAvalonia, StringComparison.Ordinal))
        {
            _browserTextAwaitingAvalonia = null;
            return true;
        }

        // Any other text ends the pending echo, even when it is not itself forwarded.
        _browserTextAwaitingAvalonia = null;
        if (_bi is not null)
        {
            // Browser text is sent one char at a time with no modifiers.
            foreach (char c in text)
                _bi.SendKey(BrowserKeyEventKind.Char, 0, 0, c, BrowserInputModifiers.None);
            return true;
        }

        // Window text needs the same keyboard lease as navigation keys, and losing it drops the
        // lease.
        if (!_hasWindowKeyboardFocusLease || !Canvas.IsKeyboardFocusWithin)
        {
            _hasWindowKeyboardFocusLease = false;
            return false;
        }
        if (!IsPrintableComposedText(text))
        {
            // Keep canvas shortcuts from reaching app tools.
            return true;
        }
        // The whole composed string goes to the window in one call.
        var delivery = _windowInput!.TryPrintableText(_windowTarget, text);
        if (!delivery.Succeeded)
        {
            if (HandleWindowKeyboardFocusFailure(delivery, "Printable text rejected")) return true;
            if (delivery.Failure == CapturedWindowInputDispatchFailure.InvalidPayload)
            {
                // One bad Avalonia event must not drop later valid text.
                // The native target is still alive; do not start recovery.
                Engine.Diagnostics.DiagnosticsLogger.Warn(
                    "ScreenCaptureInput", "Printable text rejected by policy");
                return true;
            }
            HandleWindowInputFailure(delivery, "Printable text rejected");
            Blur(preserveWindowState: true);
        }
        return true;
    }

    /// <summary>
    /// Cancels any pinch first, then Blur releases all input and resets the window state to None.
    /// </summary>
    public override void OnDeactivated()
    {
        OnPinchCancelled();
        Blur();
    }

    /// <summary>
    /// Matches any text element, scrollable or not; callers check the measured maximum before
    /// scrolling.
    /// </summary>
    private bool TryResolveScrollableText(
        Point position, out SceneElement? element,
        SceneRenderAudience? audience = null)
    {
        element = Canvas.HitDisplayedElement(
            position, audience ?? _inputAudience, out _);
        return element?.Properties is TextProperties;
    }

    /// <summary>
    /// Converts to authored space, then subtracts the bounds origin so the point is relative to the
    /// element's top-left corner.
    /// </summary>
    private Point TextLocalPoint(SceneElement element, Point position)
    {
        var pose = Canvas.ResolveDisplayedPose(element, _inputAudience);
        var authored = pose.ToAuthoredPoint(position);
        return new Point(authored.X - pose.AuthoredBounds.X, authored.Y - pose.AuthoredBounds.Y);
    }

    /// <summary>
    /// Reuses one renderer per element, disposing the old one and creating a new one when the
    /// element changes. Layout is refreshed on every call, so the geometry reflects the current
    /// size and content.
    /// </summary>
    private TextScrollGeometry MeasureTextScroll(SceneElement element)
    {
        if (!ReferenceEquals(_scrollTextElement, element) || _scrollTextMeasurement is null)
        {
            _scrollTextMeasurement?.Dispose();
            _scrollTextElement = element;
            _scrollTextMeasurement = new TextCanvasRenderer(element);
        }

        // Measure at the scene's resolved interaction size.
        var bounds = Canvas.ResolveInteractionBounds(element);
        _scrollTextMeasurement.UpdateLayout(bounds.Width, bounds.Height, default);
        return _scrollTextMeasurement.ScrollGeometry;
    }

    /// <summary>
    /// Scales a normalised delta to 120 per notch, adds the carried remainder and returns the whole
    /// part, keeping the fraction. A delta of 0.005 gives 0.6 and returns 0; a second 0.005 reaches
    /// 1.2, returns 1 and carries 0.2. Non-finite or out-of-range totals reset the remainder and
    /// return 0.
    /// </summary>
    internal static int TakeWheelDelta(
        ref double remainder, double normalizedDelta, bool invert)
    {
        if (!double.IsFinite(normalizedDelta))
        {
            remainder = 0;
            return 0;
        }
        double accumulated = normalizedDelta * (invert ? -120.0 : 120.0) + remainder;
        if (!double.IsFinite(accumulated) || accumulated is < int.MinValue or > int.MaxValue)
        {
            // Never overflow the float-to-int conversion.
            remainder = 0;
            return 0;
        }
        int integral = (int)Math.Truncate(accumulated);
        remainder = accumulated - integral;
        return integral;
    }

    /// <summary>
    /// Text typed with Control, Alt or Meta, or containing any control character, is not printable.
    /// Shift alone is allowed.
    /// </summary>
    private static bool IsPrintableText(string? text, KeyModifiers modifiers)
    {
        if (string.IsNullOrEmpty(text)
            || (modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0) return false;
        foreach (char c in text) if (char.IsControl(c)) return false;
        return true;
    }

    /// <summary>
    /// Also requires every surrogate to be part of a high-low pair, so a lone high surrogate at the
    /// end, or any stray low surrogate, fails.
    /// </summary>
    private static bool IsPrintableComposedText(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsControl(c) || char.IsLowSurrogate(c)) return false;
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1])) return false;
                i++;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns true only for the fourteen keys listed in the switch. For any other key,
    /// navigationKey holds the enum default and must not be used.
    /// </summary>
    private static bool TryMapCapturedWindowNavigationKey(Key key,
        out CapturedWindowNavigationKey navigationKey)
    {
        navigationKey = key switch
        {
            Key.Back => CapturedWindowNavigationKey.Backspace,
            Key.Tab => CapturedWindowNavigationKey.Tab,
            Key.Enter => CapturedWindowNavigationKey.Enter,
            Key.Escape => CapturedWindowNavigationKey.Escape,
            Key.PageUp => CapturedWindowNavigationKey.PageUp,
            Key.PageDown => CapturedWindowNavigationKey.PageDown,
            Key.End => CapturedWindowNavigationKey.End,
            Key.Home => CapturedWindowNavigationKey.Home,
            Key.Left => CapturedWindowNavigationKey.ArrowLeft,
            Key.Up => CapturedWindowNavigationKey.ArrowUp,
            Key.Right => CapturedWindowNavigationKey.ArrowRight,
            Key.Down => CapturedWindowNavigationKey.ArrowDown,
            Key.Insert => CapturedWindowNavigationKey.Insert,
            Key.Delete => CapturedWindowNavigationKey.Delete,
            _ => default,
        };
        return key is Key.Back or Key.Tab or Key.Enter or Key.Escape
            or Key.PageUp or Key.PageDown or Key.End or Key.Home
            or Key.Left or Key.Up or Key.Right or Key.Down
            or Key.Insert or Key.Delete;
    }

    /// <summary>
    /// May be raised off the UI thread, so the check runs on the UI thread, either directly or
    /// posted. The sink and snapshot are read now and compared again when the check runs, so a late
    /// update after focus moved to another target does nothing.
    /// </summary>
    private void OnCapturedWindowInputTargetChanged(CapturedWindowInputTargetSnapshot snapshot)
    {
        var expectedInput = _windowInput;
        var expectedTarget = _windowTarget;
        if (expectedInput is null || snapshot == expectedTarget) return;

        void UpdateIfStillCurrent()
        {
            if (!ReferenceEquals(_windowInput, expectedInput) || _windowTarget != expectedTarget) return;
            SetWindowInteractionState(CapturedWindowInteractionState.TargetLost);
            // Preserve the recovery state over the target's own boundary cleanup.
            Blur(preserveWindowState: true);
        }

        if (Dispatcher.UIThread.CheckAccess()) UpdateIfStillCurrent();
        else Dispatcher.UIThread.Post(UpdateIfStillCurrent);
    }

    /// <summary>
    /// Releases pressed native input and clears held keys, button flags, the keyboard lease and the
    /// pending echo. It keeps the window as the focused target, so later hover and presses still
    /// reach it.
    /// </summary>
    private void CancelCapturedWindowInputAtBoundary()
    {
        var windowInput = _windowInput;
        if (windowInput is not null)
        {
            var release = windowInput.ReleasePressedInput();
            if (!release.Succeeded)
            {
                HandleWindowInputFailure(release, "Boundary release rejected");
                SetWindowInteractionState(CapturedWindowInteractionState.ReleaseFailed);
            }
        }
        Array.Clear(_windowHeldNavigationKeys);
        _hasWindowKeyboardFocusLease = false;
        _heldButtons = BrowserInputModifiers.None;
        _pressed = false;
        _browserTextAwaitingAvalonia = null;
    }

    /// <summary>
    /// Reports a failed pointer dispatch, then drops the window target while keeping the state that
    /// report set.
    /// </summary>
    private void CancelCapturedWindowPointer(
        CapturedWindowPointerDispatchResult failure)
    {
        HandleWindowPointerFailure(failure, "Pointer gesture cancelled");
        Blur(preserveWindowState: true);
    }

    /// <summary>
    /// Window, geometry and activation failures mean the target is lost, and input isolation maps
    /// to BlockedByUipi. Anything else is Unavailable. The failure is logged with its native error.
    /// </summary>
    private void HandleWindowPointerFailure(
        CapturedWindowPointerDispatchResult result, string operation)
    {
        var state = result.Failure switch
        {
            CapturedWindowPointerDispatchFailure.ActivationLost
                or CapturedWindowPointerDispatchFailure.InvalidWindow
                or CapturedWindowPointerDispatchFailure.InvalidVisualState
                or CapturedWindowPointerDispatchFailure.InvalidGeometry
                or CapturedWindowPointerDispatchFailure.RejectedGeometry =>
                CapturedWindowInteractionState.TargetLost,
            CapturedWindowPointerDispatchFailure.BlockedByInputIsolation =>
                CapturedWindowInteractionState.BlockedByUipi,
            _ => CapturedWindowInteractionState.Unavailable,
        };
        SetWindowInteractionState(state);
        Engine.Diagnostics.DiagnosticsLogger.Warn("ScreenCaptureInput",
            $"{operation}: {result.Failure}, native={result.NativeError}");
    }

    /// <summary>
    /// Handles only activation and keyboard-state failures, returning false for others so the
    /// caller falls through to HandleWindowInputFailure. It drops the lease, releases any held
    /// keys, clears the held-key table and keeps the window for pointer input.
    /// </summary>
    private bool HandleWindowKeyboardFocusFailure(
        CapturedWindowInputDispatchResult result, string operation)
    {
        if (result.Failure is not (
            CapturedWindowInputDispatchFailure.ActivationLost
            or CapturedWindowInputDispatchFailure.InvalidKeyboardState))
        {
            return false;
        }

        _hasWindowKeyboardFocusLease = false;
        bool heldKeys = false;
        foreach (var held in _windowHeldNavigationKeys)
        {
            if (!held) continue;
            heldKeys = true;
            break;
        }
        if (heldKeys && _windowInput is not null)
        {
            var release = _windowInput.ReleasePressedKeys();
            if (!release.Succeeded)
            {
                SetWindowInteractionState(CapturedWindowInteractionState.ReleaseFailed);
                Engine.Diagnostics.DiagnosticsLogger.Warn("ScreenCaptureInput",
                    $"Keyboard focus cancellation failed: {release.Failure}, native={release.NativeError}");
            }
        }
        Array.Clear(_windowHeldNavigationKeys);
        Engine.Diagnostics.DiagnosticsLogger.Warn("ScreenCaptureInput",
            $"{operation}: {result.Failure}, native={result.NativeError}; pointer-only mode retained");
        return true;
    }

    /// <summary>
    /// Unlike the pointer mapping, activation and keyboard-state failures map here to
    /// ActiveMouseFallback, which shows no notification. An incomplete release maps to
    /// ReleaseFailed.
    /// </summary>
    private void HandleWindowInputFailure(
        CapturedWindowInputDispatchResult result, string operation)
    {
        var state = result.Failure switch
        {
            CapturedWindowInputDispatchFailure.InvalidWindow
                or CapturedWindowInputDispatchFailure.InvalidVisualState
                or CapturedWindowInputDispatchFailure.InvalidGeometry
                or CapturedWindowInputDispatchFailure.RejectedGeometry
                or CapturedWindowInputDispatchFailure.TargetLost =>
                CapturedWindowInteractionState.TargetLost,
            CapturedWindowInputDispatchFailure.ActivationLost
                or CapturedWindowInputDispatchFailure.InvalidKeyboardState =>
                CapturedWindowInteractionState.ActiveMouseFallback,
            CapturedWindowInputDispatchFailure.ReleaseIncomplete =>
                CapturedWindowInteractionState.ReleaseFailed,
            CapturedWindowInputDispatchFailure.BlockedByInputIsolation =>
                CapturedWindowInteractionState.BlockedByUipi,
            _ => CapturedWindowInteractionState.Unavailable,
        };
        SetWindowInteractionState(state);
        Engine.Diagnostics.DiagnosticsLogger.Warn("ScreenCaptureInput",
            $"{operation}: {result.Failure}, native={result.NativeError}");
    }

    /// <summary>
    /// Notifies only on an actual change, and only for states other than None and
    /// ActiveMouseFallback. With no notification service registered, the state still changes
    /// silently.
    /// </summary>
    private void SetWindowInteractionState(CapturedWindowInteractionState state)
    {
        if (WindowInteractionState == state) return;
        WindowInteractionState = state;
        if (state is CapturedWindowInteractionState.None or CapturedWindowInteractionState.ActiveMouseFallback) return;
        var notifications = App.Services?.GetService<INotificationService>();
        if (notifications is null) return;
        NotifyWindowInteractionState(state, notifications);
    }

    /// <summary>
    /// ReleaseFailed is shown as an error and the other recovery states as warnings; None and
    /// ActiveMouseFallback show nothing.
    /// </summary>
    internal static void NotifyWindowInteractionState(
        CapturedWindowInteractionState state, INotificationService notifications)
    {
        var localization = LocalizationManager.Instance;
        var title = localization.Get("ScreenCaptureInput_Title");
        switch (state)
        {
            case CapturedWindowInteractionState.Unavailable:
                notifications.ShowWarning(title, localization.Get("ScreenCaptureInput_Unavailable"));
                break;
            case CapturedWindowInteractionState.TargetLost:
                notifications.ShowWarning(title, localization.Get("ScreenCaptureInput_TargetLost"));
                break;
            case CapturedWindowInteractionState.BlockedByUipi:
                notifications.ShowWarning(title, localization.Get("ScreenCaptureInput_BlockedByUipi"));
                break;
            case CapturedWindowInteractionState.ReleaseFailed:
                notifications.ShowError(title, localization.Get("ScreenCaptureInput_ReleaseFailed"));
                break;
        }
    }
    /// <summary>Emits a release for every held button.</summary>
    internal static void ReleaseHeldBrowserButtons(
        IBrowserInteractive browser, BrowserInputModifiers heldButtons,
        int viewportX, int viewportY, BrowserInputModifiers modifiers)
    {
        // Sends button-up events in the order left, middle, right, all at the same viewport point
        // with click count 1.
        ArgumentNullException.ThrowIfNull(browser);
        if ((heldButtons & BrowserInputModifiers.LeftButton) != 0)
            browser.SendMouseButton(viewportX, viewportY, BrowserMouseButton.Left,
                true, clickCount: 1, modifiers);
        if ((heldButtons & BrowserInputModifiers.MiddleButton) != 0)
            browser.SendMouseButton(viewportX, viewportY, BrowserMouseButton.Middle,
                true, clickCount: 1, modifiers);
        if ((heldButtons & BrowserInputModifiers.RightButton) != 0)
            browser.SendMouseButton(viewportX, viewportY, BrowserMouseButton.Right,
                true, clickCount: 1, modifiers);
    }

    /// <summary>Releases every captured key and clears ownership before focus is abandoned.</summary>
    private void Blur(bool preserveWindowState = false)
    {
        // Reentrant cancellation reaches detach/deactivate paths while this
        // method is still unwinding its failure/release cleanup.
        if (_isBlurring) return;
        // Teardown order matters: touches and any orbit are cancelled first, then held browser
        // buttons and native window input are released. Only after that are all owner fields
        // cleared, followed by releasing the browser's focus.
        _isBlurring = true;
        // Browser and pointer are read before cleanup so they can be released after their fields
        // are cleared.
        var browser = _bi;
        var pointer = _capturedPointer;
        try
        {
            // A touch cleanup failure is kept and rethrown at the end, so the rest of the teardown
            // still runs.
            Exception? cleanupFailures = null;
            try { CancelBrowserTouches(releasePointers: true); }
            catch (Exception e) { cleanupFailures = e; }
            CompleteNativeModelOrbit(cancel: true);
            // Buttons are released only during a press, using the last point and modifiers that
            // were sent.
            if (browser is not null && _pressed)
                ReleaseHeldBrowserButtons(browser, _heldButtons, _lastViewportX, _lastViewportY,
                    _lastModifiers);
            var windowInput = _windowInput;
            if (windowInput is not null)
            {
                // Unsubscribing first means a target change raised during this release is not
                // handled for this window.
                windowInput.CapturedWindowInputTargetChanged -= OnCapturedWindowInputTargetChanged;
                var release = windowInput.ReleasePressedInput();
                if (!release.Succeeded)
                {
                    // Preserve the release-failure signal after clearing the
                    // internal owner. A stale input owner cannot outlive Blur.
                    preserveWindowState = true;
                    SetWindowInteractionState(CapturedWindowInteractionState.ReleaseFailed);
                    Engine.Diagnostics.DiagnosticsLogger.Warn("ScreenCaptureInput",
                        $"Input cancel release failed: {release.Failure}, native={release.NativeError}");
                }
            }
            _capturedPointer = null;
            // Image-map drags are a gesture, not a mode. Defocus cannot leave a
            // captured/manipulated image behind for ordinary canvas motion.
            _imageCapturedPointer?.Capture(null);
            _imageCapturedPointer = null;
            _imageFocused = null;
            _imageProperties = null;
            // Deactivation must leave captured text motion/cursor ownership releasable.
            _scrollTextPointer?.Capture(null);
            _scrollTextPointer = null;
            _scrollTextProperties = null;
            _scrollTextMeasurement?.Dispose();
            _scrollTextMeasurement = null;
            _scrollTextElement = null;
            _lastImagePinchCenter = null;
            _focused = null;
            _bi = null;
            _windowInput = null;
            if (pointer is not null)
                pointer.Capture(null);
            // The browser loses focus only after every owner field has been cleared.
            if (browser is not null)
                browser.SetFocus(false);
            _windowTarget = default;
            _wheelWindowInput = null;
            _wheelWindowTarget = default;
            _windowWheelRemainderX = 0;
            _windowWheelRemainderY = 0;
            _browserTextAwaitingAvalonia = null;
            _suppressedWindowPointers.Clear();
            Array.Clear(_windowHeldNavigationKeys);
            _hasWindowKeyboardFocusLease = false;
            _pressed = false;
            _heldButtons = BrowserInputModifiers.None;
            _lastModifiers = BrowserInputModifiers.None;
            Canvas.SetActiveBrowser(null);
            Canvas.SetActiveMedia(null);
            // Callers pass true to keep a recovery state, such as TargetLost, that they have just
            // set.
            if (!preserveWindowState)
                SetWindowInteractionState(CapturedWindowInteractionState.None);
            if (cleanupFailures is not null)
                throw new AggregateException("Browser touch cleanup failed", cleanupFailures);
        }
        finally
        {
            // Input-context listeners are notified even when Blur throws.
            _isBlurring = false;
            Canvas.NotifyInputContextChanged();
        }
    }

    /// <summary>
    /// Best-effort Avalonia Key → Win32 virtual-key code. Covers the keys needed for page input
    /// (alphanumerics, digits, editing/navigation, F1–F12); returns 0 for unmapped keys (typed text is
    /// forwarded separately).
    /// </summary>
    internal static int MapVk(Key k)
    {
        // Letters, digits, numpad digits and F-keys map by their offset from the start of each
        // range, e.g. Key.C is two past Key.A and becomes 0x43.
        if (k >= Key.A && k <= Key.Z) return 0x41 + ((int)k - (int)Key.A);            // 'A'..'Z'
        if (k >= Key.D0 && k <= Key.D9) return 0x30 + ((int)k - (int)Key.D0);           // '0'..'9'
        if (k >= Key.NumPad0 && k <= Key.NumPad9) return 0x60 + ((int)k - (int)Key.NumPad0);
        if (k >= Key.F1 && k <= Key.F12) return 0x70 + ((int)k - (int)Key.F1);
        return k switch
        {
            Key.Back => 0x08,       // VK_BACK
            Key.Tab => 0x09,        // VK_TAB
            Key.Enter => 0x0D,      // VK_RETURN
            Key.LeftShift => 0xA0,  // VK_LSHIFT
            Key.RightShift => 0xA1, // VK_RSHIFT
            Key.LeftCtrl => 0xA2,   // VK_LCONTROL
            Key.RightCtrl => 0xA3,  // VK_RCONTROL
            Key.LeftAlt => 0xA4,    // VK_LMENU
            Key.RightAlt => 0xA5,   // VK_RMENU
            Key.Escape => 0x1B,     // VK_ESCAPE
            Key.Space => 0x20,      // VK_SPACE
            Key.PageUp => 0x21,     // VK_PRIOR
            Key.PageDown => 0x22,   // VK_NEXT
            Key.End => 0x23,        // VK_END
            Key.Home => 0x24,       // VK_HOME
            Key.Left => 0x25,       // VK_LEFT
            Key.Up => 0x26,         // VK_UP
            Key.Right => 0x27,      // VK_RIGHT
            Key.Down => 0x28,       // VK_DOWN
            Key.Insert => 0x2D,     // VK_INSERT
            Key.Delete => 0x2E,     // VK_DELETE
            _ => 0,
        };
    }

    /// <summary>
    /// The preview is committed or disposed later by CompleteNativeModelPinch.
    /// </summary>
    private void BeginNativeModelPinch(NativeModel3DProperties properties)
    {
        _nativeModelPinchPreview = properties.BeginCameraPreview();
    }

    /// <summary>
    /// Returns true for any native model under the pointer, so the press reaches no other path. An
    /// orbit starts only for an unlocked model on a left press with no orbit already running. A
    /// preview that is inactive, or an element that cannot be interacted with, is disposed without
    /// starting.
    /// </summary>
    private bool TryBeginNativeModelOrbit(PointerPressedEventArgs e, Point position)
    {
        var element = Canvas.HitDisplayedElement(
            position, _inputAudience, out _);
        if (element?.Properties is not NativeModel3DProperties properties) return false;
        if (_nativeModelPointer is not null) return true;
        if (element.IsLocked || e.GetCurrentPoint(Canvas).Properties.PointerUpdateKind
            != PointerUpdateKind.LeftButtonPressed) return true;
        Blur();
        var preview = properties.BeginCameraPreview();
        if (!preview.IsActive || !CanInteractWithNativeModel(element, _inputAudience))
        {
            preview.Dispose();
            return true;
        }
        _nativeModelElement = element;
        _nativeModelOrbitPreview = preview;
        _nativeModelPointer = e.Pointer;
        _nativeModelLastPointer = position;
        Canvas.Focus(NavigationMethod.Pointer);
        e.Pointer.Capture(Canvas);
        Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.SizeAll);
        return true;
    }

    /// <summary>
    /// Aborts the orbit if the element or preview is no longer usable. Dragging across the full
    /// element height turns the camera once: for height 300, moving 75 units right adds π/2 to yaw.
    /// Yaw wraps into ±π via IEEERemainder, and pitch is clamped to ±1.5 radians.
    /// </summary>
    private bool MoveNativeModelOrbit(PointerEventArgs e, Point position)
    {
        if (!ReferenceEquals(e.Pointer, _nativeModelPointer)) return false;
        var element = _nativeModelElement;
        var preview = _nativeModelOrbitPreview;
        if (element is null || preview is null || !preview.IsActive
            || !CanInteractWithNativeModel(element, _inputAudience))
        {
            CompleteNativeModelOrbit(cancel: true);
            return true;
        }
        var pose = Canvas.ResolveDisplayedPose(element, _inputAudience);
        var delta = pose.ToAuthoredDelta(position - _nativeModelLastPointer);
        _nativeModelLastPointer = position;
        if (pose.AuthoredBounds.Height > 0
            && double.IsFinite(pose.AuthoredBounds.Height)
            && double.IsFinite(delta.X) && double.IsFinite(delta.Y))
        {
            const double radiansPerHeight = Math.PI * 2;
            double scale = radiansPerHeight / pose.AuthoredBounds.Height;
            preview.Update(
                (float)Math.IEEERemainder(preview.YawRadians + delta.X * scale, radiansPerHeight),
                (float)Math.Clamp(preview.PitchRadians + delta.Y * scale,
                    -1.5, 1.5),
                preview.Zoom);
        }
        Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.SizeAll);
        return true;
    }

    /// <summary>
    /// Clears the orbit fields before committing so reentry sees no orbit. The pointer capture and
    /// cursor are released even if the commit throws.
    /// </summary>
    private void CompleteNativeModelOrbit(bool cancel)
    {
        var element = _nativeModelElement;
        var preview = _nativeModelOrbitPreview;
        var pointer = _nativeModelPointer;
        _nativeModelElement = null;
        _nativeModelOrbitPreview = null;
        _nativeModelPointer = null;
        try { if (preview is not null) CompleteNativeModelCamera(element, preview, cancel, _inputAudience); }
        finally
        {
            pointer?.Capture(null);
            if (pointer is not null)
                Canvas.SetInteractionCursor(pointer, StandardCursorType.Hand);
        }
    }

    /// <summary>
    /// Returns true for any native model under the wheel. Zoom uses 1.15 per wheel unit, clamped to
    /// 0.1..100. An active orbit or pinch on the same element is updated in place; otherwise a
    /// one-off preview is opened, updated and committed at once.
    /// </summary>
    private bool ZoomNativeModel(PointerWheelEventArgs e, Point position,
        SceneRenderAudience audience)
    {
        var element = Canvas.HitDisplayedElement(position, audience, out _);
        if (element?.Properties is not NativeModel3DProperties properties) return false;
        if (element.IsLocked || !double.IsFinite(e.Delta.Y) || e.Delta.Y == 0) return true;
        double factor = Math.Pow(1.15, e.Delta.Y);
        if (ReferenceEquals(element, _nativeModelElement)
            && _nativeModelOrbitPreview is { IsActive: true } orbitPreview)
        {
            return orbitPreview.Update(orbitPreview.YawRadians, orbitPreview.PitchRadians,
                (float)Math.Clamp(orbitPreview.Zoom * factor, 0.1, 100));
        }
        if (ReferenceEquals(element, _pinchElement)
            && _nativeModelPinchPreview is { IsActive: true })
        {
            return UpdateNativeModelPinch(factor);
        }
        using var preview = properties.BeginCameraPreview();
        preview.Update(preview.YawRadians, preview.PitchRadians,
            (float)Math.Clamp(preview.Zoom * factor, 0.1, 100));
        CompleteNativeModelCamera(element, preview, cancel: false, audience);
        return true;
    }

    /// <summary>
    /// If the pinch target is no longer usable, the pinch is cancelled and false returned. An
    /// invalid factor is ignored but still counts as handled.
    /// </summary>
    private bool UpdateNativeModelPinch(double factor)
    {
        var preview = _nativeModelPinchPreview;
        if (preview is null || !preview.IsActive || _pinchElement is null
            || !CanInteractWithNativeModel(_pinchElement, _inputAudience))
        {
            OnPinchCancelled();
            return false;
        }
        if (!double.IsFinite(factor) || factor <= 0) return true;
        return preview.Update(preview.YawRadians, preview.PitchRadians,
            (float)Math.Clamp(preview.Zoom * factor, 0.1, 100));
    }

    /// <summary>
    /// The preview field is cleared before committing, so a reentrant pinch call finds no preview.
    /// </summary>
    private void CompleteNativeModelPinch(bool cancel)
    {
        var preview = _nativeModelPinchPreview;
        _nativeModelPinchPreview = null;
        if (preview is null) return;
        CompleteNativeModelCamera(_pinchElement, preview, cancel, _inputAudience);
    }

    /// <summary>
    /// An element can be interacted with while it is still in the scene, unlocked and visible for
    /// the given audience.
    /// </summary>
    private bool CanInteractWithNativeModel(SceneElement? element,
        SceneRenderAudience audience)
    {
        return element is not null && !IsDetached(element) && !element.IsLocked
            && Canvas.ResolveDisplayedPose(element, audience).Visible;
    }

    /// <summary>
    /// Always disposes the preview, and commits only when not cancelled, still active and the
    /// element is still usable. When a scene and operation scopes exist, the commit runs inside a
    /// property operation on that element named from the NativeModel3DSettings string.
    /// </summary>
    private void CompleteNativeModelCamera(SceneElement? element,
        NativeModel3DCameraPreview preview, bool cancel, SceneRenderAudience audience)
    {
        using (preview)
        {
            if (cancel || !preview.IsActive || element is null
                || !CanInteractWithNativeModel(element, audience)) return;
            var scene = Canvas.Scene;
            // Begin the property transaction at the camera-commit point.
            using var operation = scene is null ? null : Canvas.OperationScopes?.BeginPropertyOperation(
                scene, [element], LocalizationManager.Instance.Get("NativeModel3DSettings"));
            preview.Commit();
        }
    }

    /// <summary>One immutable browser-touch contact.</summary>
    private readonly record struct BrowserTouchContact(
        int Id, float X, float Y, BrowserInputModifiers Modifiers);
}
