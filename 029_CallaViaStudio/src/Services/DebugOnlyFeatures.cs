/*
 * Exposes a get-only flag that nothing here assigns, so it reads false.
 */
namespace CallaVia.Studio.Services;

internal static class DebugOnlyFeatures
{
    public static bool IsAvailable { get; }
}
