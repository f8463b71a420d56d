namespace CallaVia.Studio.Models;

/// <summary>
/// Represents a mouse input that can be bound to an action.
/// </summary>
public enum MouseInput
{
    /// <summary>
    /// No mouse input specified.
    /// </summary>
    None,

    /// <summary>
    /// First extended button (typically back button).
    /// </summary>
    XButton1,

    /// <summary>
    /// Second extended button (typically forward button).
    /// </summary>
    XButton2,

    /// <summary>
    /// Middle button.
    /// </summary>
    MiddleButton
}
