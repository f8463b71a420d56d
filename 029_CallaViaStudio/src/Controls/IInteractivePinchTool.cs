using Avalonia;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Optional interface that tool states can implement to claim
/// multi-touch pinch gestures while the tool is active.
/// </summary>
public interface IInteractivePinchTool
{
    /// <summary>Called when a two-touch pinch is detected. The tool
    /// should apply its "scale" operation and return true to indicate
    /// it handled the gesture; returning false falls through.
    /// </summary>
    bool OnPinch(double scaleFactor, Point center);

    /// <summary>Called when the pinch gesture ends.</summary>
    void OnPinchEnded();

    /// <summary>Called when the pinch gesture is cancelled.
    /// Default implementation just calls
    /// <see cref="OnPinchEnded"/> for tools that handle both the
    /// same way.
    /// </summary>
    public void OnPinchCancelled() => OnPinchEnded();

    /// <summary>Optional pre-flight gate consulted before a pinch
    /// begins. The default implementation always allows it.
    /// </summary>
    public bool TryBeginPinch(Point firstDown, Point secondDown, Point startCenter) => true;
}
