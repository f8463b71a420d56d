/*
 * Drives the canvas's touch gestures, wheel scaling, keyboard routing, scene-change bookkeeping
 * and context menu. Two-finger gestures are classified in StartSemanticGesture, where a snapshot
 * goes to _gestureArbiter to pick an owner. UpdateSemanticGesture then feeds frames to that owner:
 * a selection pinch session, the current tool's pinch, or swipe feedback.
 * CompleteGestureSideEffects ends whichever of these is active. Keys pass through TunnelKeyDown,
 * which records a route per key in _interactiveKeyOwners and sets _pendingTextRoute;
 * TunnelTextInput consumes that route once, and TunnelKeyUp removes it. Scene change events keep
 * element providers, ElementChanged subscriptions, selection and overlays in step with the scene's
 * elements.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Services;
using SkiaSharp;
using System.Threading;

namespace CallaVia.Studio.Controls;

public sealed partial class SceneCanvas : Control
{
    /// <summary>
    /// Opens a scale operation scope on the first wheel event of a burst and keeps it open while
    /// events keep coming. Every call restarts a one-shot idle timer, so the scope closes
    /// WheelScaleIdleMs after the last wheel event, not after the first.
    /// </summary>
    private void EnsureWheelScaleScope()
    {
        // Without a scene or scope provider, neither the scope nor the timer is started.
        if (OperationScopes == null || _scene == null)
            return;
        if (_wheelScaleScope == null)
        {
            // The scope is built from the selection as it stands when the burst begins.
            _wheelScaleScope = OperationScopes.BeginScaleOperation(_scene, _selection.Selected);
            PublishInteractionState(true);
        }
        if (_wheelScaleIdleTimer == null)
        {
            // AutoReset is false, so each restart yields at most one Elapsed callback.
            _wheelScaleIdleTimer = new System.Timers.Timer(WheelScaleIdleMs)
            {
                AutoReset = false
            };
            // The timer is created once, so this handler is attached once. It runs on a
            // thread-pool thread and only marshals the close onto the UI thread.
            _wheelScaleIdleTimer.Elapsed += (_, _) =>
            {
                // Dispatch to the UI thread so internal state changes are thread-safe.
                // Guard against a race where the control is disposed just as the timer fires.
                try
                {
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(CloseWheelScaleScope);
                }
                catch (ObjectDisposedException)
                {
                }
            };
        }
        // Stopping before starting resets the countdown to its full length.
        _wheelScaleIdleTimer.Stop();
        _wheelScaleIdleTimer.Start();
    }

    /// <summary>
    /// Ends the current wheel scale scope and publishes the new interaction state. Calls made off
    /// the UI thread return without doing anything, which is why the timer dispatches here.
    /// Clearing the field lets the next wheel event open a fresh scope.
    /// </summary>
    private void CloseWheelScaleScope()
    {
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            return;
        _wheelScaleScope?.Dispose();
        _wheelScaleScope = null;
        PublishInteractionState(true);
    }

    /// <summary>
    /// Classifies a new two-finger touch by tool and by what lies under the fingers. The target
    /// stays Blocked unless both contacts are qualified sources and the tool is Selection or
    /// Interact. The resulting snapshot lets the arbiter choose the gesture owner.
    /// </summary>
    private void StartSemanticGesture(CallaVia.Studio.Domain.Input.ScenePointerSource source, in MultiTouchGestureFrame frame)
    {
        var qualified = AreGestureSourcesQualified(frame);
        var toolKind = _currentToolType == InkTool.Selection
            ? GestureToolKind.Selection
            : _currentToolType == InkTool.Interact
                ? GestureToolKind.Interact
                : GestureToolKind.Other;
        var targetKind = GestureTargetKind.Blocked;
        IInteractivePinchTool? interactivePinch = null;
        if (qualified && toolKind == GestureToolKind.Selection)
        {
            if (_scene != null && OperationScopes != null &&
                IsSelectionPinchEligible(frame.FirstDownPosition, frame.SecondDownPosition))
                targetKind = GestureTargetKind.SelectionPinchEligible;
        }
        else if (qualified && toolKind == GestureToolKind.Interact)
        {
            // Physical sources, or sources registered as physical pointers, hit-test against the
            // preview audience; others use the operation audience.
            var audience = source.Role == CallaVia.Studio.Domain.Input.SceneInputDeviceRole.Physical ||
                           _physicalPointerSources.ContainsValue(source)
                ? CallaVia.Studio.Domain.Animations.SceneRenderAudience.Preview
                : CallaVia.Studio.Domain.Animations.SceneRenderAudience.Operation;
            if (_currentTool is InteractToolState interact)
                interact.SetGestureInputAudience(audience);
            // An interactive pinch tool gets the first claim on the gesture. The free-canvas check
            // applies only when it declines, and requires that neither down point hit a displayed
            // element.
            if (_currentTool is IInteractivePinchTool gestureContent &&
                gestureContent.TryBeginPinch(frame.FirstDownPosition, frame.SecondDownPosition, frame.CurrentCenter))
            {
                targetKind = GestureTargetKind.InteractiveImage;
                interactivePinch = gestureContent;
            }
            else if (AreGesturePointsFree(frame.FirstDownPosition, frame.SecondDownPosition, audience))
            {
                targetKind = GestureTargetKind.FreeCanvas;
            }
        }

        // The third argument is true when either selection pinching or two-finger rotation is
        // enabled.
        var snapshot = new GestureStartSnapshot(
            toolKind,
            targetKind,
            EnableSelectionPinchGesture || EnableTwoFingerRotationGesture,
            false,
            GetTouchSwipeSlop(),
            frame);
        // If the arbiter gives the gesture to selection pinch but no session can be created, the
        // arbiter is cancelled so no owner is left without a session. The session threshold is
        // half the swipe slop but never below 1: slop 48 gives 24, and slop 0 gives 1.
        var owner = _gestureArbiter.Start(snapshot);
        if (owner == GestureOwner.SelectionPinch &&
            _scene != null &&
            OperationScopes != null &&
            !CallaVia.Studio.Controls.SceneCanvasHelpers.SelectionPinchSession.TryCreate(
                _scene,
                OperationScopes,
                _selection.Selected,
                frame.CurrentCenter,
                out _selectionPinchSession,
                frame.StartDistance,
                Math.Max(1d, GetTouchSwipeSlop() / 2d)))
        {
            _gestureArbiter.Cancel();
        }
        // A tool that already began a pinch is told to cancel it when the arbiter chose a
        // different owner, so it is not left mid-pinch.
        if (interactivePinch != null && owner != GestureOwner.InteractivePinch)
            interactivePinch.OnPinchCancelled();
    }

    /// <summary>
    /// Replaces any running two-finger gesture with a three-finger swipe. Existing side effects and
    /// the arbiter are cancelled first. Anchors are rebased so the swipe is measured from where the
    /// fingers are now.
    /// </summary>
    private void StartThreeFingerSwipeGesture()
    {
        CompleteGestureSideEffects(cancel: true);
        _gestureArbiter.Cancel();
        _multiTouch.RebaseGestureAnchors();
        if (_multiTouch.TryGetGestureFrame(out var frame))
        {
            _gestureArbiter.StartThreeFingerSwipe(
                frame,
                EnableTwoFingerSwipeNavigation,
                GetTouchSwipeSlop());
        }
        // Cleared so that the swipe's own completion will still run its side effects.
        _gestureSideEffectsCompleted = false;
    }

    /// <summary>
    /// Feeds one multi-touch frame to the current gesture owner. Frames after either anchor finger
    /// lifts are ignored. The arbiter is updated before the switch because the owner may change
    /// inside Update.
    /// </summary>
    private void UpdateSemanticGesture(in MultiTouchGestureFrame frame)
    {
        if (frame.FirstAnchorReleased || frame.SecondAnchorReleased)
            return;
        var update = _gestureArbiter.Update(frame);

        switch (_gestureArbiter.Owner)
        {
            case GestureOwner.SelectionPinch:
                // Non-finite or non-positive scale, or non-finite rotation, is skipped rather than
                // applied to the selection.
                if (double.IsFinite(frame.Scale) &&
                    frame.Scale > 0 &&
                    double.IsFinite(frame.RotationDegrees))
                {
                    var wasRotationActive = _selectionPinchSession?.IsRotationActive ?? false;
                    if (_selectionPinchSession?.ApplyClassifiedGesture(
                            frame.Scale,
                            frame.RotationDegrees,
                            EnableSelectionPinchGesture,
                            EnableTwoFingerRotationGesture)
                        ?? false)
                    {
                        InvalidateVisual();
                    }

                    // Resets the four-finger menu gesture only on the frame where rotation first
                    // becomes active, not on every rotating frame.
                    if (!wasRotationActive &&
                        (_selectionPinchSession?.IsRotationActive ?? false))
                    {
                        ResetFourFingerMenuGesture();
                    }
                }
                break;
            case GestureOwner.InteractivePinch:
                // The tool receives the step ratio between frames, not the cumulative scale. If
                // the last scale was 1.2 and this frame is 1.5, it gets 1.25. _lastPinchScale
                // starts at 1, so the first step equals the cumulative scale.
                var scale = frame.Scale;
                if (_currentTool is IInteractivePinchTool interactivePinch &&
                    double.IsFinite(scale) &&
                    scale > 0 &&
                    double.IsFinite(_lastPinchScale) && _lastPinchScale > 0)
                {
                    var handled = interactivePinch.OnPinch(scale / _lastPinchScale, frame.CurrentCenter);
                    _lastPinchScale = scale;
                    if (handled)
                    {
                        InvalidateVisual();
                        return;
                    }
                }
                break;
            case GestureOwner.SwipeTracking:
                UpdateSwipeFeedback(update);
                break;
        }
    }

    /// <summary>
    /// Shows, moves or hides the swipe hint overlay from an arbiter update. The hint is hidden when
    /// the update is rejected, when the direction maps to no navigation, or when the availability
    /// callback returns false. A missing callback counts as available.
    /// </summary>
    private void UpdateSwipeFeedback(GestureUpdateResult update)
    {
        var navigation = GestureArbiter.ResolveNavigation(update.Direction);
        if (update.IsRejected || navigation == GestureNavigationResult.None ||
            _swipeNavigationAvailability?.Invoke(navigation) == false)
        {
            _hasAcceptedSwipeHint = false;
            if (_swipeFeedbackOverlay.IsActive)
            {
                _swipeFeedbackOverlay.Hide();
                InvalidateVisual();
            }
            return;
        }

        _hasAcceptedSwipeHint = true;
        if (_swipeFeedbackOverlay.IsActive)
            _swipeFeedbackOverlay.Update(navigation, update.Progress);
        else
            _swipeFeedbackOverlay.Show(navigation, update.Progress);
        InvalidateVisual();
    }

    /// <summary>
    /// Ends any pinch-related side effects and resets the per-gesture state. The session field is
    /// cleared before Cancel or Complete runs, so a session is finished at most once.
    /// </summary>
    private void CompleteGestureSideEffects(bool cancel)
    {
        var pinch = _selectionPinchSession;
        _selectionPinchSession = null;
        if (cancel)
            pinch?.Cancel();
        else
            pinch?.Complete();

        // Cancelling always notifies the tool. Completion notifies it only while the arbiter still
        // names InteractivePinch as owner, so this must run before the arbiter's owner is reset.
        if (_currentTool is IInteractivePinchTool interactivePinch)
        {
            if (cancel)
                interactivePinch.OnPinchCancelled();
            else if (_gestureArbiter.Owner == GestureOwner.InteractivePinch)
                interactivePinch.OnPinchEnded();
        }
        _swipeFeedbackOverlay.Hide();
        _hasAcceptedSwipeHint = false;
        // Returns the step-ratio baseline to 1 for the next pinch.
        _lastPinchScale = 1;
        InvalidateVisual();
    }

    /// <summary>
    /// Requires a non-empty selection and finite down points. The points are not tested against the
    /// bounds: eligibility then rests only on whether union bounds exist.
    /// </summary>
    private bool IsSelectionPinchEligible(Point firstDown, Point secondDown)
    {
        if (_selection.Count == 0 ||
            !double.IsFinite(firstDown.X) ||
            !double.IsFinite(firstDown.Y) ||
            !double.IsFinite(secondDown.X) ||
            !double.IsFinite(secondDown.Y))
        {
            return false;
        }

        var entry = GetSelectionPinchEligibilityBounds();
        return entry.HasValue;
    }


    /// <summary>
    /// Unions the interaction bounds of the unlocked selected elements. For example, (0,0,10,10)
    /// and (20,5,10,10) give the corners (0,0) and (30,15). The result is null when every selected
    /// element is locked, or when any unlocked element has non-finite bounds.
    /// </summary>
    internal Avalonia.Rect? GetSelectionPinchEligibilityBounds()
    {
        var hasBounds = false;
        var left = double.PositiveInfinity;
        var top = double.PositiveInfinity;
        var right = double.NegativeInfinity;
        var bottom = double.NegativeInfinity;
        for (var i = 0; i < _selection.Selected.Count; i++)
        {
            var element = _selection.Selected[i];
            if (element.IsLocked)
                continue;
            var bounds = ResolveInteractionBounds(element);
            if (!double.IsFinite(bounds.X) || !double.IsFinite(bounds.Y) ||
                !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height))
            {
                return null;
            }

            hasBounds = true;
            left = Math.Min(left, bounds.X);
            top = Math.Min(top, bounds.Y);
            right = Math.Max(right, bounds.Right);
            bottom = Math.Max(bottom, bounds.Bottom);
        }
        return hasBounds
            ? new Avalonia.Rect(new Point(left, top), new Point(right, bottom))
            : null;
    }

    private bool AreGesturePointsFree(
        Point firstDown,
        Point secondDown,
        CallaVia.Studio.Domain.Animations.SceneRenderAudience audience)
        => HitDisplayedElement(firstDown, audience, out _) == null &&
           HitDisplayedElement(secondDown, audience, out _) == null;

    /// <summary>
    /// A source qualifies only if it is a touch contact, is owned, and has one of the two listed
    /// device roles.
    /// </summary>
    private static bool IsQualifiedGestureSource(CallaVia.Studio.Domain.Input.ScenePointerSource source)
        => source.Kind == CallaVia.Studio.Domain.Input.ScenePointerKind.Touch &&
           source.AssignmentStatus == CallaVia.Studio.Domain.Input.SceneInputAssignmentStatus.Owned &&
           (source.Role == CallaVia.Studio.Domain.Input.SceneInputDeviceRole.Physical ||
            source.Role == CallaVia.Studio.Domain.Input.SceneInputDeviceRole.AliceVirtual);

    /// <summary>
    /// Finds the owned pointers whose contacts match the frame's first and second contacts, and
    /// requires both to qualify. If a contact matches more than one pointer, the last one visited
    /// decides.
    /// </summary>
    private bool AreGestureSourcesQualified(in MultiTouchGestureFrame frame)
    {
        var hasFirst = false;
        var hasSecond = false;
        foreach (var pointer in _ownedPointers.Values)
        {
            if (!TryGetPointerSource(pointer, out var source))
                continue;
            if (source.Contact == frame.FirstContact)
                hasFirst = IsQualifiedGestureSource(source);
            else if (source.Contact == frame.SecondContact)
                hasSecond = IsQualifiedGestureSource(source);
        }
        return hasFirst && hasSecond;
    }

    /// <summary>
    /// Uses the larger side of the platform's touch tap size: a 10 by 12 tap size gives 12. Missing
    /// settings or a non-finite size give 0.
    /// </summary>
    private double GetTouchSwipeSlop()
    {
        var settings = this.GetPlatformSettings();
        if (settings == null)
            return 0;
        var tapSize = settings.GetTapSize(PointerType.Touch);
        if (!double.IsFinite(tapSize.Width) || !double.IsFinite(tapSize.Height))
            return 0;
        return Math.Max(tapSize.Width, tapSize.Height);
    }

    /// <summary>
    /// The hold dead zone never drops below MinimumRadialMenuHoldDeadZone, even when the slop is 0.
    /// </summary>
    private double GetRadialMenuHoldDeadZone()
        => Math.Max(MinimumRadialMenuHoldDeadZone, GetTouchSwipeSlop());

    /// <summary>
    /// Scales each selected element about the anchor. Non-finite or non-positive factors and
    /// non-finite anchors are ignored.
    /// </summary>
    private void ScaleSelection(double factor, CallaVia.Studio.Domain.Point2D anchor)
    {
        if (!double.IsFinite(factor) || factor <= 0)
            return;
        if (!double.IsFinite(anchor.X) || !double.IsFinite(anchor.Y))
            return;
        foreach (var el in _selection.Selected)
            el.Scale(anchor, factor);
        InvalidateVisual();
    }

    /// <summary>
    /// Editor shortcuts fire on key release and are ignored while disabled, while a text-entry
    /// control has focus, or during text editing. Case order matters: the modified V and G cases
    /// must precede plain V and the unshifted G case, or paste and ungroup would never be reached.
    /// H, plain V and Delete/Back leave the event unhandled.
    /// </summary>
    private void OnKeyUp(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        var focusedElement = _topLevel?.FocusManager?.GetFocusedElement();
        if (!IsEffectivelyEnabled ||
            KeyboardShortcutInputGuard.IsTextEntry(e.Source, focusedElement) ||
            IsTextEditing)
            return;

        switch (e.Key)
        {
            case Avalonia.Input.Key.H:
                SetTool(InkTool.Interact);
                break;
            case Avalonia.Input.Key.C when PlatformShortcutPolicy.HasPrimaryModifier(e.KeyModifiers):
                CopyRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                break;
            case Avalonia.Input.Key.X when PlatformShortcutPolicy.HasPrimaryModifier(e.KeyModifiers):
                CutRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                break;
            case Avalonia.Input.Key.V when PlatformShortcutPolicy.HasPrimaryModifier(e.KeyModifiers):
                PasteRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                break;
            case Avalonia.Input.Key.V:
                SetTool(InkTool.Selection);
                break;
            case Avalonia.Input.Key.Delete:
            case Avalonia.Input.Key.Back:
                DeleteSelectedElements();
                break;
            case Avalonia.Input.Key.A when PlatformShortcutPolicy.HasPrimaryModifier(e.KeyModifiers):
                SelectAllElements();
                e.Handled = true;
                break;
            case Avalonia.Input.Key.G
            when PlatformShortcutPolicy.HasPrimaryModifier(e.KeyModifiers) &&
                 e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                UngroupSelection();
                e.Handled = true;
                break;
            case Avalonia.Input.Key.G when PlatformShortcutPolicy.HasPrimaryModifier(e.KeyModifiers):
                GroupSelection();
                e.Handled = true;
                break;
            case Avalonia.Input.Key.D when PlatformShortcutPolicy.HasPrimaryModifier(e.KeyModifiers):
                DuplicateSelection();
                e.Handled = true;
                break;
        }
    }

    internal void SetApplicationShortcutMatcher(Func<Avalonia.Input.Key, Avalonia.Input.KeyModifiers, bool> matcher)
    {
        // A null matcher throws instead of silently disabling application shortcuts.
        _applicationShortcutMatcher = matcher ?? throw new ArgumentNullException(nameof(matcher));
    }

    /// <summary>
    /// True only when enabled, the current tool accepts keyboard input, and focus is not in a
    /// text-entry control.
    /// </summary>
    private bool ToolWantsKeyboard(object? source)
    {
        var focusedElement = _topLevel?.FocusManager?.GetFocusedElement();
        return IsEffectivelyEnabled &&
               _currentTool is IInteractiveInputTool &&
               !KeyboardShortcutInputGuard.IsTextEntry(source, focusedElement);
    }

    /// <summary>
    /// Decides who owns a key press. Text entry blocks everything. An application shortcut match
    /// comes next and wins over the tool. Only then does an interactive tool get the key.
    /// </summary>
    internal InteractiveKeyRoute RouteInteractiveKey(
        Avalonia.Input.Key key,
        Avalonia.Input.KeyModifiers modifiers,
        object? source)
    {
        if (!IsEffectivelyEnabled)
            return InteractiveKeyRoute.None;
        var focusedElement = _topLevel?.FocusManager?.GetFocusedElement();
        if (KeyboardShortcutInputGuard.IsTextEntry(source, focusedElement))
            return InteractiveKeyRoute.None;
        if (_applicationShortcutMatcher?.Invoke(key, modifiers) == true)
            return InteractiveKeyRoute.ApplicationShortcut;
        if (!ToolWantsKeyboard(source))
            return InteractiveKeyRoute.None;
        return InteractiveKeyRoute.InteractiveElement;
    }

    /// <summary>
    /// Routes key presses in the tunnelling phase, before child controls see them.
    /// </summary>
    private void TunnelKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (!IsEffectivelyEnabled)
            return;
        // Escape during trigger-target picking cancels the pick. The key is recorded as owned by
        // element controls so its release is swallowed too.
        if (e.Key == Avalonia.Input.Key.Escape &&
            _animationInspector?.IsPickingTriggerTargetFor(_scene) == true)
        {
            _animationInspector.CancelTriggerTargetPick();
            _interactiveKeyOwners[e.Key] = InteractiveKeyRoute.ElementControls;
            e.Handled = true;
            return;
        }
        // The element controls overlay takes keys only while the canvas has focus and the radial
        // drawing menu is closed.
        if (IsFocused &&
            !_radialDrawingMenuOverlay.IsActive &&
            _elementControlsOverlay.HandleKey(e))
        {
            _interactiveKeyOwners[e.Key] = InteractiveKeyRoute.ElementControls;
            _pendingTextRoute = InteractiveKeyRoute.ElementControls;
            return;
        }
        // Inside the text editor, Escape tries to commit and refocuses the canvas only if the
        // commit succeeded. Enter ends editing only for elements with geometric properties;
        // otherwise Enter falls through to normal routing.
        if (_editingTextBox != null && (e.Key == Avalonia.Input.Key.Enter || e.Key == Avalonia.Input.Key.Escape))
        {
            if (e.Key == Avalonia.Input.Key.Escape || _editingElement?.Properties is GeometricProperties)
            {
                e.Handled = true;
                if (e.Key == Avalonia.Input.Key.Escape)
                {
                    if (TryCommitTextEditor())
                        Focus();
                }
                else
                {
                    StopTextEditing(false);
                    Focus();
                }
                return;
            }
        }
        // The route is decided on the first press and cached per key, so auto-repeats and the
        // release go to the same owner even if focus or tool changes meanwhile.
        if (!_interactiveKeyOwners.TryGetValue(e.Key, out var route))
        {
            route = RouteInteractiveKey(
                e.Key,
                e.KeyModifiers,
                e.Source);
            if (route != InteractiveKeyRoute.None)
                _interactiveKeyOwners[e.Key] = route;
        }
        // Only printable keys leave a route for the text input that may follow; control keys clear
        // it.
        _pendingTextRoute = HasPrintableKeySymbol(e.KeySymbol) ? route : InteractiveKeyRoute.None;
        // Application shortcuts are left unhandled here so the application's own handlers can act
        // on them.
        if (route == InteractiveKeyRoute.ApplicationShortcut)
            return;
        if (route == InteractiveKeyRoute.InteractiveElement &&
            _currentTool is IInteractiveInputTool inputTool &&
            inputTool.OnKey(e, true))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only releases of keys with a recorded route are handled, and removing the entry ends that
    /// key's ownership. Releases owned by shortcuts or element controls are swallowed.
    /// </summary>
    private void TunnelKeyUp(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (!IsEffectivelyEnabled)
            return;
        if (!_interactiveKeyOwners.Remove(e.Key, out var route))
            return;
        if (route == InteractiveKeyRoute.ApplicationShortcut || route == InteractiveKeyRoute.ElementControls)
        {
            e.Handled = true;
            return;
        }
        if (route == InteractiveKeyRoute.InteractiveElement &&
            _currentTool is IInteractiveInputTool inputTool &&
            inputTool.OnKey(e, false))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Losing window activation cancels the current interaction at the focus boundary.
    /// </summary>
    private void OnTopLevelDeactivated(object? sender, EventArgs e)
    {
        CancelInteractionAtFocusBoundary();
    }

    /// <summary>
    /// Delivers typed text using the route left by the preceding key press, consuming it so it
    /// applies only once. Text from keys owned by shortcuts or element controls is swallowed. Text
    /// goes to the tool when the key was routed to it, or when no route was recorded but the tool
    /// wants keyboard input.
    /// </summary>
    private void TunnelTextInput(object? sender, Avalonia.Input.TextInputEventArgs e)
    {
        if (!IsEffectivelyEnabled)
            return;
        var text = e.Text;
        if (string.IsNullOrEmpty(text))
            return;

        var preservedRoute = _pendingTextRoute;
        _pendingTextRoute = InteractiveKeyRoute.None;
        if (preservedRoute == InteractiveKeyRoute.ApplicationShortcut ||
            preservedRoute == InteractiveKeyRoute.ElementControls)
        {
            e.Handled = true;
            return;
        }

        if ((preservedRoute == InteractiveKeyRoute.InteractiveElement ||
             (preservedRoute == InteractiveKeyRoute.None &&
              ToolWantsKeyboard(e.Source))) &&
            _currentTool is IInteractiveInputTool inputTool &&
            inputTool.OnText(text))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// A symbol counts as printable when it is non-empty and contains no control characters, so "a"
    /// passes but a carriage return from Enter does not.
    /// </summary>
    private static bool HasPrintableKeySymbol(string? keySymbol)
    {
        if (string.IsNullOrEmpty(keySymbol))
            return false;
        foreach (var character in keySymbol)
        {
            if (char.IsControl(character))
                return false;
        }
        return true;
    }

    private void ClearInteractiveKeyboardRouting()
    {
        _interactiveKeyOwners.Clear();
        _pendingTextRoute = InteractiveKeyRoute.None;
    }

    /// <summary>
    /// Keeps canvas state consistent after the scene's element collection changes. Version bumping
    /// always happens, while repainting is skipped during batch adding.
    /// </summary>
    private void OnSceneElementsChanged(object? sender, CallaVia.Studio.Domain.Project.SceneElementChangedEventArgs e)
    {
        CancelDetachedInteractiveTarget();

        // Cancel stale animation drag if the element was removed
        var animDrag = _animationPointer;
        if (animDrag != null && !Elements.Contains(animDrag.Element))
            animDrag.Cancelled = true;

        // Removals, resets and reorders can invalidate a gesture's targets, so an active
        // gesture-owned touch sequence is cancelled.
        if (_multiTouch.IsGestureOwnedSequence && e.ChangeType is
            CallaVia.Studio.Domain.Project.SceneElementChangeType.Reset or
            CallaVia.Studio.Domain.Project.SceneElementChangeType.ElementsRemoved or
            CallaVia.Studio.Domain.Project.SceneElementChangeType.ElementOrderChanged)
        {
            CancelInteraction(notify: false, userCancelled: false, suppressClickSelection: true);
        }
        switch (e.ChangeType)
        {
            case SceneElementChangeType.ElementAdded:
                foreach (var element in e.AffectedElements)
                {
                    if (element != null)
                    {
                        _providerFactory.EnsureProvider(element);
                        SubscribeElementChanges(element);
                    }
                }

                break;
            case SceneElementChangeType.ElementsRemoved:
                foreach (var element in e.AffectedElements)
                {
                    if (element != null)
                    {
                        _selection.Remove(element);
                        SetHoveredElement(null);
                        ClearInteractiveOverlaysForRemovedElement(element);
                        // Pinned elements are still shown after leaving the scene, so they keep
                        // their provider and change subscription.
                        if (_project?.PinnedElements.Contains(element) != true)
                        {
                            UnsubscribeElementChanges(element);
                            _providerFactory.RemoveProvider(element);
                        }
                    }
                }

                break;
            // Reset and reorder drop every subscription and provider, then rebuild them from the
            // scene's current elements and pinned elements. Overlays whose elements survive, or
            // are pinned for element controls, are kept; the selection is always cleared.
            case SceneElementChangeType.Reset:
            case SceneElementChangeType.ElementOrderChanged:
                ClearElementSubscriptions();
                var overlayElement = _elementControlsOverlay.Element;
                if (overlayElement != null &&
                    !Elements.Contains(overlayElement) &&
                    !PinnedElements.Contains(overlayElement))
                {
                    _elementControlsOverlay.SetElement(null);
                }
                var browserElement = ActiveBrowserElement;
                if (browserElement != null && !Elements.Contains(browserElement))
                    SetActiveBrowser(null);
                var mediaElement = ActiveMediaElement;
                if (mediaElement != null && !Elements.Contains(mediaElement))
                    SetActiveMedia(null);
                _providerFactory.Clear();
                _selection.Clear();
                SyncProviders();
                SyncPinnedProviders();
                break;
        }
        MarkMutationOccurred();
        if (!_batchAdding)
            InvalidateVisual();
    }

    /// <summary>
    /// Only acts when the interact tool's input target has become detached from the scene.
    /// </summary>
    private void CancelDetachedInteractiveTarget()
    {
        if (_currentTool is not InteractToolState { HasDetachedInputTarget: true })
            return;
        CancelInteraction(notify: false, userCancelled: false, suppressClickSelection: true);
    }

    /// <summary>
    /// Uses reference equality, so only overlays bound to this exact element instance are cleared.
    /// </summary>
    private void ClearInteractiveOverlaysForRemovedElement(SceneElement element)
    {
        if (ReferenceEquals(_elementControlsOverlay.Element, element))
            _elementControlsOverlay.SetElement(null);
        if (ReferenceEquals(ActiveBrowserElement, element))
            SetActiveBrowser(null);
        if (ReferenceEquals(ActiveMediaElement, element))
            SetActiveMedia(null);
    }

    private void SyncProviders()
    {
        foreach (var element in Elements)
        {
            _providerFactory.EnsureProvider(element);
            SubscribeElementChanges(element);
        }
    }

    /// <summary>
    /// The set prevents double subscription. Nothing is subscribed while domain bindings are
    /// detached.
    /// </summary>
    private void SubscribeElementChanges(SceneElement element)
    {
        if (_domainBindingsDetached || !_subscribedElements.Add(element))
            return;
        element.ElementChanged += OnElementPropertyChanged;
    }

    private void UnsubscribeElementChanges(SceneElement element)
    {
        if (_subscribedElements.Remove(element))
            element.ElementChanged -= OnElementPropertyChanged;
    }

    private void ClearElementSubscriptions()
    {
        foreach (var element in _subscribedElements)
            element.ElementChanged -= OnElementPropertyChanged;
        _subscribedElements.Clear();
    }

    /// <summary>
    /// A media source change needs a refreshed provider; every other property change only repaints.
    /// </summary>
    private void OnElementPropertyChanged(SceneElement element, string propertyName)
    {
        if (_domainBindingsDetached)
            return;
        if (propertyName == "MediaSource")
            _providerFactory.RefreshProvider(element);
        InvalidateVisual();
    }

    private void ApplyPreviewCpuPixelDemand(bool gpuPreviewActive)
    {
        // CPU pixel data is requested only while GPU preview is inactive.
        _providerFactory.SetCpuPixelDemand(!gpuPreviewActive);
        _lastGpuPreviewActive = gpuPreviewActive;
    }

    /// <summary>
    /// Bumped on every scene mutation so version checks elsewhere can detect changed data.
    /// </summary>
    internal void MarkMutationOccurred()
    {
        _dataVersion++;
    }

    internal void DebounceMoveScale(CallaVia.Studio.Domain.Project.SceneElementChangeType type, System.Collections.Generic.IEnumerable<CallaVia.Studio.Domain.Elements.SceneElement> elements)
    {
        _changeNotifier.Notify(type, elements);
    }

    internal void SetChangeNotifierScene()
    {
        // A detached canvas gives the notifier no scene.
        _changeNotifier.SetScene(_domainBindingsDetached ? null : _scene);
    }

    /// <summary>
    /// Copies a solid brush's ARGB channels; any other brush type falls back to black.
    /// </summary>
    internal static SKColor ExtractSKColor(Avalonia.Media.IBrush brush)
    {
        if (brush is Avalonia.Media.ISolidColorBrush solid)
        {
            var c = solid.Color;
            return new SKColor(c.R, c.G, c.B, c.A);
        }

        return SKColors.Black;
    }

    /// <summary>
    /// Builds a fresh context menu on each call from the animation, clipboard, group, fit and
    /// pin/lock sections. It returns false without showing anything when no section added an item.
    /// </summary>
    private bool ShowCanvasContextMenu(Avalonia.Point pos)
    {
        var menu = new ContextMenu();

        if (_animationInspector != null)
        {
            BuildAnimationMenuItems(menu);
        }

        BuildClipboardMenuItems(menu);

        BuildGroupMenuItems(menu);
        BuildFitElementToCanvasMenuItem(menu);
        BuildPinLockMenuItems(menu, pos);

        if (menu.Items.Count == 0)
            return false;

        // Close any stale ContextMenu before showing a new one.
        var staleMenu = ContextMenu;
        if (staleMenu is { IsOpen: true })
            staleMenu.Close();

        // Replacing the control's ContextMenu after closing the open one keeps at most one canvas
        // menu open.
        ContextMenu = menu;
        menu.Open(this);
        return true;
    }
}
