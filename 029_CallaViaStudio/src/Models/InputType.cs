namespace CallaVia.Studio.Models;

/// <summary>
/// Represents the type of input device.
/// </summary>
public enum InputType
{
    /// <summary>
    /// Keyboard input.
    /// </summary>
    Keyboard,

    /// <summary>
    /// Mouse input.
    /// </summary>
    Mouse
}
