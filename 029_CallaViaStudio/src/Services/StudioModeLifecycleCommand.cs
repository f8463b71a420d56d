namespace CallaVia.Studio.Services;

internal enum StudioModeLifecycleCommand
{
    /// <summary>
    /// Toggle can enter or exit; Escape can only exit.
    /// </summary>
    Toggle,
    Escape,
    /// <summary>The name the main window checks for a Toggle from editor mode, which enters.</summary>
    Enter = Toggle
}
