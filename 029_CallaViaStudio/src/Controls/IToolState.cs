using Avalonia;
using Avalonia.Input;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Interface for tool state machine.
/// Each tool has its own state that handles pointer events and activation.
/// </summary>
public interface IToolState
{
    /// <summary>
    /// Positions arrive already computed by the caller, next to the raw event.
    /// </summary>
    void OnPointerPressed(PointerPressedEventArgs e, Point pos);
    void OnPointerMoved(PointerEventArgs e, Point pos);
    void OnPointerReleased(PointerReleasedEventArgs e, Point pos);
    /// <summary>
    /// Activation and deactivation come as a pair around the tool's pointer handling.
    /// </summary>
    void OnActivated();
    void OnDeactivated();
}
