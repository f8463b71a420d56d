/*
 * Tracks the mouse per top-level window and pins a forbidden cursor on enabled elements around a
 * disabled control. Initialize registers global class handlers once. Tunnelled pointer moves
 * create or update a per-window State and refresh it. Pointer exit and window close dispose that
 * State, and any change in effective enablement refreshes the State of the affected window.
 * State.Refresh recomputes both targets from the last stored mouse position, and layout updates
 * re-run it so the cursor follows controls that move or change under a still pointer. Overrides
 * are set at animation priority and removed by disposing the handles SetValue returns.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace CallaVia.Studio.Services.Input;

/// <summary>
/// Makes disabled controls use Avalonia's native forbidden mouse cursor.
///
/// When the mouse hovers a disabled control, its nearest enabled ancestor and the
/// enabled element under the pointer get the forbidden cursor. While a pointer is
/// captured no override is applied.
/// </summary>
internal static partial class DisabledControlCursor
{
    /// <summary>
    /// Weak keys let a window be collected even if its State is never removed; entries are created
    /// lazily on the first mouse move.
    /// </summary>
    private static readonly ConditionalWeakTable<TopLevel, State> States = new();
    private static readonly Cursor Forbidden = new(StandardCursorType.No);
    /// <summary>
    /// Class handlers are global, so a second registration would double every callback.
    /// </summary>
    private static bool _initialized;

    internal static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // Tunnel with handledEventsToo lets the window see every move before any child, even one
        // that marks it handled.
        InputElement.PointerMovedEvent.AddClassHandler<TopLevel>(
            OnMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.PointerExitedEvent.AddClassHandler<TopLevel>(
            static (root, _) => Reset(root), RoutingStrategies.Direct, handledEventsToo: true);
        // Enablement can change without the pointer moving, so the window's existing State is
        // refreshed; windows with no State are skipped.
        InputElement.IsEffectivelyEnabledProperty.Changed.AddClassHandler<InputElement>(
            static (element, _) =>
            {
                if (TopLevel.GetTopLevel(element) is { } root &&
                    States.TryGetValue(root, out var state))
                {
                    state.Refresh();
                }
            });
    }

    private static void OnMoved(TopLevel root, PointerEventArgs e)
    {
        // Touch and pen pointers are ignored; only the mouse cursor is overridden.
        if (e.Pointer.Type != PointerType.Mouse)
        {
            return;
        }

        var state = States.GetValue(root, static window => new State(window));
        state.Position = e.GetPosition(root);
        state.Pointer = e.Pointer;
        state.Refresh();
    }

    private static void Reset(TopLevel root)
    {
        if (!States.TryGetValue(root, out var state))
        {
            return;
        }

        States.Remove(root);
        state.Dispose();
    }

    private sealed partial class State : IDisposable
    {
        private readonly TopLevel _root;
        private IDisposable? _override;
        private IDisposable? _idleOverride;
        private InputElement? _target;
        private InputElement? _idleTarget;

        public State(TopLevel root)
        {
            _root = root;
            root.LayoutUpdated += OnLayoutUpdated;
            root.Closed += OnClosed;
        }

        public Point Position;
        public IPointer? Pointer;

        public void Refresh()
        {
            InputElement? hit = null;
            InputElement? idleHit = null;
            // While the pointer is captured both targets stay null, which clears any earlier
            // override below.
            if (Pointer is { Captured: null })
            {
                // The false argument lets the hit test return disabled elements, so the disabled
                // control itself can be found before walking up to its first enabled ancestor.
                if (_root.InputHitTest(Position, false) is InputElement target &&
                    !target.IsEffectivelyEnabled)
                {
                    for (Visual? current = target; current is not null;
                         current = current.GetVisualParent())
                    {
                        if (current is InputElement element &&
                            element.IsEffectivelyEnabled)
                        {
                            hit = element;
                            break;
                        }
                    }

                    // The default hit test returns the enabled element under the pointer, which
                    // may differ from the ancestor found above.
                    idleHit = _root.InputHitTest(Position) as InputElement;
                }
            }

            // Unchanged targets skip re-applying, so the frequent LayoutUpdated refreshes cost
            // only the hit tests.
            if (ReferenceEquals(hit, _target) && ReferenceEquals(idleHit, _idleTarget))
            {
                return;
            }

            ClearOverrides();
            _target = hit;
            _idleTarget = idleHit;
            _override = hit?.SetValue(
                InputElement.CursorProperty, Forbidden,
                BindingPriority.Animation);
            // When both targets are the same element, only one override is set on it.
            if (idleHit is not null && !ReferenceEquals(hit, idleHit))
            {
                _idleOverride = idleHit.SetValue(
                    InputElement.CursorProperty, Forbidden,
                    BindingPriority.Animation);
            }
        }

        private void OnLayoutUpdated(object? sender, EventArgs e) => Refresh();
        private void OnClosed(object? sender, EventArgs e) =>
            DisabledControlCursor.Reset(_root);

        private void ClearOverrides()
        {
            _override?.Dispose();
            _idleOverride?.Dispose();
            _override = null;
            _idleOverride = null;
            _target = null;
            _idleTarget = null;
        }

        public void Dispose()
        {
            _root.LayoutUpdated -= OnLayoutUpdated;
            _root.Closed -= OnClosed;
            ClearOverrides();
        }
    }
}
