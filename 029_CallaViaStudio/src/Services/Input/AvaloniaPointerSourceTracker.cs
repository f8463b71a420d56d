using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Services.Input;

/// <summary>
/// Pairs each Avalonia pointer with the physical device the platform reports for it, reports
/// observed devices while device capture is active, and raises the physical contact events of
/// bound pointers. All members run on the UI thread.
/// </summary>
internal sealed class AvaloniaPointerSourceTracker : IPointerSourceTracker, IPointerDeviceObservationSource
{
    private readonly IPlatformPointerDeviceIdentityProvider _identityProvider;
    private readonly AppSettings _settings;
    private readonly PointerSourceBindingRegistry _registry = new();
    private readonly HashSet<TopLevel> _topLevels = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<IntPtr> _nativeWindows = new();
    private readonly Dictionary<int, (ScenePointerSource Source, bool IsEraser)> _contacts = new();
    private bool _deviceCaptureActive;
    private string? _deviceCaptureFailure;

    public AvaloniaPointerSourceTracker(IPlatformPointerDeviceIdentityProvider identityProvider, AppSettings settings)
    {
        _identityProvider = identityProvider ?? throw new ArgumentNullException(nameof(identityProvider));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public event EventHandler<PhysicalPointerContactEventArgs>? PhysicalPointerContact;
    public event EventHandler<PhysicalPointerDeviceObservedEventArgs>? PhysicalPointerDeviceObserved;
    public event EventHandler? DeviceCaptureStateChanged;

    public string? DeviceCaptureFailure => _deviceCaptureFailure;

    public void SetDeviceCaptureActive(bool active)
    {
        _deviceCaptureActive = active;
        // Devices are told apart only through the platform's pointer identities, which Windows
        // alone supplies.
        string? failure = active && !OperatingSystem.IsWindows()
            ? "Input devices can be identified on Windows only."
            : null;
        if (failure == _deviceCaptureFailure)
            return;
        _deviceCaptureFailure = failure;
        DeviceCaptureStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public IDisposable CapturePhysicalPointerContacts(EventHandler<PhysicalPointerContactEventArgs> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        PhysicalPointerContact += handler;
        return new Subscription(() => PhysicalPointerContact -= handler);
    }

    public void Attach(TopLevel topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        if (!_topLevels.Add(topLevel))
            return;
        // Tunnelling handlers that also see handled events observe the raw contact before any
        // control binds or claims it; the release completes the binding only after the controls
        // have handled it, so they can still look their source up.
        topLevel.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        topLevel.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        topLevel.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        topLevel.AddHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    public void Detach(TopLevel topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        if (!_topLevels.Remove(topLevel))
            return;
        topLevel.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        topLevel.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        topLevel.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        topLevel.RemoveHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);
    }

    public void AttachNativeWindow(IntPtr windowHandle)
    {
        if (windowHandle != IntPtr.Zero)
            _nativeWindows.Add(windowHandle);
    }

    public void DetachNativeWindow(IntPtr windowHandle) => _nativeWindows.Remove(windowHandle);

    public ScenePointerSource BindPressed(IPointer pointer)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        return _registry.BindPressed(
            pointer.Id,
            ToKind(pointer.Type),
            _settings.BoardInputDeviceId,
            _settings.TouchMonitorInputDeviceId);
    }

    public bool TryGet(IPointer pointer, out ScenePointerSource source)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        return _registry.TryGet(pointer.Id, out source);
    }

    /// <summary>
    /// Ends the pointer's binding; its physical contact still reports its release or cancel.
    /// </summary>
    public void Complete(IPointer pointer)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        _registry.EndRoutedContact(pointer.Id);
    }

    public void CancelAll()
    {
        _contacts.Clear();
        _registry.ResetAll();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var kind = ToKind(e.Pointer.Type);
        if (kind != ScenePointerKind.Unknown && _identityProvider.TryObserve(e.Pointer.Id, out var observation))
        {
            bool reserve = false;
            if (_deviceCaptureActive)
            {
                var observed = new PhysicalPointerDeviceObservedEventArgs(observation.Identity, observation.PointerKind);
                PhysicalPointerDeviceObserved?.Invoke(this, observed);
                reserve = observed.ReserveContact;
            }
            _registry.BeginRawEvent(e.Pointer.Id, observation.Identity, observation.PointerKind, reserve);
            kind = observation.PointerKind;
        }

        var source = BindPressed(e.Pointer);
        bool isEraser = e.GetCurrentPoint(sender as Visual).Properties.IsEraser;
        _contacts[e.Pointer.Id] = (source, isEraser);
        Raise(e, source, PhysicalPointerContactPhase.Down, isEraser);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_contacts.TryGetValue(e.Pointer.Id, out var contact))
            Raise(e, contact.Source, PhysicalPointerContactPhase.Move, contact.IsEraser);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_contacts.TryGetValue(e.Pointer.Id, out var contact))
            return;
        Raise(e, contact.Source, PhysicalPointerContactPhase.Up, contact.IsEraser);
        _contacts.Remove(e.Pointer.Id);
        Complete(e.Pointer);
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // A release already completed the contact; only a contact lost while down is cancelled.
        if (e.Pointer.Captured is not null || !_contacts.TryGetValue(e.Pointer.Id, out var contact))
            return;
        var args = new PhysicalPointerContactEventArgs(contact.Source, e.Pointer, PhysicalPointerContactPhase.Cancel,
            default, (ulong)Environment.TickCount64, contact.IsEraser);
        PhysicalPointerContact?.Invoke(this, args);
        _contacts.Remove(e.Pointer.Id);
        Complete(e.Pointer);
    }

    private void Raise(PointerEventArgs e, ScenePointerSource source, PhysicalPointerContactPhase phase, bool isEraser)
    {
        if (PhysicalPointerContact is not { } handler)
            return;
        var root = e.Source as Visual;
        var topLevel = root is null ? null : TopLevel.GetTopLevel(root);
        var position = e.GetPosition(topLevel);
        var screen = topLevel?.PointToScreen(position) is { } pixel
            ? new Avalonia.Point(pixel.X, pixel.Y)
            : position;
        handler(this, new PhysicalPointerContactEventArgs(source, e.Pointer, phase, screen, e.Timestamp, isEraser));
    }

    private static ScenePointerKind ToKind(PointerType type) => type switch
    {
        PointerType.Mouse => ScenePointerKind.Mouse,
        PointerType.Touch => ScenePointerKind.Touch,
        PointerType.Pen => ScenePointerKind.Pen,
        _ => ScenePointerKind.Unknown,
    };

    private sealed class Subscription(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;

        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
