namespace CallaVia.Studio.Models;

/// <summary>
/// Determines where a key binding can be executed.
/// </summary>
public enum KeyBindingScope
{
    /// <summary>
    /// Active while this application has keyboard focus.
    /// </summary>
    Application,

    /// <summary>
    /// Active system-wide, including while another application has focus.
    /// </summary>
    Global,

    /// <summary>The settings page's name for a binding that is not global.</summary>
    Local = Application
}
