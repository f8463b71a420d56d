namespace CallaVia.Studio.Services;

internal enum StudioModeLifecycleCommand
{
    /// <summary>
    /// Toggle can enter or exit; Escape can only exit.
    /// </summary>
    Toggle,
    Escape
}
