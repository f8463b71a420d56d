/*
 * Filters pointer input at the window level: tunnel handlers on each attached TopLevel see every
 * press, classify it through the source tracker and the scene surface policy, and mark rejected
 * gestures as handled. Presses that are blocked, and accepted presses on application UI, are
 * remembered by pointer id. Each stays tracked until release, capture loss, or detach of its
 * TopLevel, and then the tracker is told to complete it. Attach must run before any filtering
 * happens; Detach and Dispose undo it and settle any outstanding pointers.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Services.Input;

internal sealed class PointerInputBoundaryController : IDisposable
{
    private readonly IPointerSourceTracker _pointerSourceTracker;
    private readonly Func<bool> _isStudioMode;
    private readonly Func<bool> _isBoardInputActive;
    private readonly Func<bool> _isExclusiveBoardBrokerActive;
    /// <summary>
    /// True only when a broker callback was supplied; without one, the broker check is a constant
    /// false and the early mouse block on press can never apply.
    /// </summary>
    private readonly bool _requiresExclusiveBoardBroker;
    private readonly Func<object, SceneInputSurface> _surfaceResolver;
    /// <summary>
    /// Reference comparison keeps TopLevels that might compare equal as separate entries.
    /// </summary>
    private readonly HashSet<TopLevel> _attachedTopLevels = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by pointer id; the stored TopLevel lets Detach complete only that window's pointers.
    /// </summary>
    private readonly Dictionary<int, PointerOwnership> _blockedPointers = new();
    private readonly Dictionary<int, PointerOwnership> _applicationUiPointers = new();

    public PointerInputBoundaryController(
        IPointerSourceTracker pointerSourceTracker,
        Func<bool> isStudioMode,
        Func<bool> isBoardInputActive,
        Func<object, SceneInputSurface> surfaceResolver,
        Func<bool>? isExclusiveBoardBrokerActive = null)
    {
        _pointerSourceTracker = pointerSourceTracker ?? throw new ArgumentNullException(nameof(pointerSourceTracker));
        _isStudioMode = isStudioMode ?? throw new ArgumentNullException(nameof(isStudioMode));
        _isBoardInputActive = isBoardInputActive ?? throw new ArgumentNullException(nameof(isBoardInputActive));
        _requiresExclusiveBoardBroker = isExclusiveBoardBrokerActive is not null;
        _isExclusiveBoardBrokerActive = isExclusiveBoardBrokerActive ?? (() => false);
        _surfaceResolver = surfaceResolver ?? throw new ArgumentNullException(nameof(surfaceResolver));
    }

    internal int AttachedTopLevelCount => _attachedTopLevels.Count;

    public void Attach(TopLevel topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        // A repeated Attach of the same TopLevel returns here, so handlers are never registered
        // twice.
        if (!_attachedTopLevels.Add(topLevel))
            return;

        try
        {
            _pointerSourceTracker.Attach(topLevel);
            AddHandlers(topLevel);
        }
        catch
        {
            // Rolls back a partial attach so the set, tracker and handlers agree, then rethrows.
            RemoveHandlers(topLevel);
            _pointerSourceTracker.Detach(topLevel);
            _attachedTopLevels.Remove(topLevel);
            throw;
        }
    }

    public void Detach(TopLevel topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        if (!_attachedTopLevels.Remove(topLevel))
            return;

        // Handlers go first so no event arrives during cleanup; pointers are completed while the
        // tracker still has this TopLevel attached.
        RemoveHandlers(topLevel);
        CompleteOwnedPointers(topLevel);
        _pointerSourceTracker.Detach(topLevel);
    }

    public void Dispose()
    {
        // Iterates a copy because Detach removes entries from the set.
        foreach (var topLevel in new List<TopLevel>(_attachedTopLevels))
            Detach(topLevel);
    }

    private void AddHandlers(TopLevel topLevel)
    {
        // Tunnel with handledEventsToo means the press is seen on its way down, even if something
        // already handled it.
        topLevel.AddHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        topLevel.AddHandler(
            InputElement.PointerMovedEvent,
            OnPointerMoved,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        topLevel.AddHandler(
            InputElement.PointerReleasedEvent,
            OnPointerReleased,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        topLevel.AddHandler(
            InputElement.PointerCaptureLostEvent,
            OnPointerCaptureLost,
            RoutingStrategies.Direct,
            handledEventsToo: true);
    }

    private void RemoveHandlers(TopLevel topLevel)
    {
        topLevel.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        topLevel.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        topLevel.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        topLevel.RemoveHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var topLevel = ResolveTopLevel(sender, e.Source);
        if (topLevel is null)
        {
            // With no resolvable TopLevel the press is swallowed but not tracked, so its later
            // moves are not blocked.
            e.Handled = true;
            return;
        }

        var source = _pointerSourceTracker.BindPressed(e.Pointer);
        var boardInputActive = _isBoardInputActive();
        var exclusiveBrokerActive = _isExclusiveBoardBrokerActive();
        // Example: a broker callback exists, board input is on, the broker reports false, and a
        // mouse has the Display role; the press is blocked and tracked, so its moves and release
        // are swallowed too.
        if (_requiresExclusiveBoardBroker
            && boardInputActive
            && !exclusiveBrokerActive
            && source.Kind == ScenePointerKind.Mouse
            && source.Role is SceneInputDeviceRole.Display or SceneInputDeviceRole.Unassigned)
        {
            TrackPointer(_blockedPointers, topLevel, e.Pointer);
            e.Handled = true;
            return;
        }

        if (exclusiveBrokerActive && source.Kind == ScenePointerKind.Mouse && source.Role == SceneInputDeviceRole.Display)
        {
            // While the broker is active, a display mouse is evaluated as an unassigned system
            // device; only this local copy changes.
            source = source with
            {
                Role = SceneInputDeviceRole.System,
                AssignmentStatus = SceneInputAssignmentStatus.Unassigned
            };
        }

        var surface = _surfaceResolver(e.Source!);
        var decision = SceneInputSurfacePolicy.Evaluate(
            source,
            _isStudioMode(),
            boardInputActive,
            surface);

        if (!decision.IsAccepted)
        {
            TrackPointer(_blockedPointers, topLevel, e.Pointer);
            e.Handled = true;
            return;
        }

        // Accepted application UI presses stay unhandled but are tracked so their completion
        // reaches the tracker; accepted presses on other surfaces are not tracked here.
        if (surface == SceneInputSurface.ApplicationUi)
            TrackPointer(_applicationUiPointers, topLevel, e.Pointer);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Only blocked pointers are swallowed on move; application UI pointers pass through.
        if (_blockedPointers.ContainsKey(e.Pointer.Id))
            e.Handled = true;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Release always clears tracking, but only a blocked release is marked handled.
        CompletePointer(e.Pointer, out var wasBlocked);
        if (wasBlocked)
            e.Handled = true;
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Capture loss ends tracking without touching the event's handled state.
        CompletePointer(e.Pointer, out _);
    }

    private void TrackPointer(
        IDictionary<int, PointerOwnership> destination,
        TopLevel topLevel,
        IPointer pointer)
    {
        // When a different pointer object already holds this id, it is completed before being
        // overwritten so the tracker does not keep it open.
        if (destination.TryGetValue(pointer.Id, out var previous)
            && !ReferenceEquals(previous.Pointer, pointer))
        {
            _pointerSourceTracker.Complete(previous.Pointer);
        }

        destination[pointer.Id] = new PointerOwnership(topLevel, pointer);
    }

    private void CompletePointer(IPointer pointer, out bool wasBlocked)
    {
        // Clears the id from both maps; the tracker is completed once even when the id was in
        // both.
        wasBlocked = _blockedPointers.Remove(pointer.Id);
        var isolated = _applicationUiPointers.Remove(pointer.Id);
        if (wasBlocked || isolated)
            _pointerSourceTracker.Complete(pointer);
    }

    private void CompleteOwnedPointers(TopLevel topLevel)
    {
        CompleteOwnedPointers(_blockedPointers, topLevel);
        CompleteOwnedPointers(_applicationUiPointers, topLevel);
    }

    private void CompleteOwnedPointers(
        IDictionary<int, PointerOwnership> pointers,
        TopLevel topLevel)
    {
        // Keys are collected first because removing entries while enumerating the dictionary would
        // invalidate the enumeration.
        var orphaned = new List<int>();
        foreach (var pair in pointers)
        {
            if (ReferenceEquals(pair.Value.TopLevel, topLevel))
                orphaned.Add(pair.Key);
        }

        foreach (var pointerId in orphaned)
        {
            var ownership = pointers[pointerId];
            pointers.Remove(pointerId);
            _pointerSourceTracker.Complete(ownership.Pointer);
        }
    }

    private static TopLevel? ResolveTopLevel(object? sender, object? eventSource)
    {
        // The sender is preferred; otherwise the TopLevel of a visual source is used, and a
        // non-visual source yields null.
        return sender as TopLevel
            ?? (eventSource as Avalonia.Visual is { } visual ? TopLevel.GetTopLevel(visual) : null);
    }

    /// <summary>
    /// Pairs a tracked pointer with the TopLevel whose press registered it.
    /// </summary>
    private readonly record struct PointerOwnership(TopLevel TopLevel, IPointer Pointer);
}
