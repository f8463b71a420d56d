/*
 * Outcome of a Studio mode lifecycle command: no change, enter, or exit.
 */
namespace CallaVia.Studio.Services;

internal enum StudioModeLifecycleEffect
{
    None,
    Enter,
    Exit
}
