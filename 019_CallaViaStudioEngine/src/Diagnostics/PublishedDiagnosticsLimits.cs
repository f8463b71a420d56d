/*
 * Fixed caps: page size 64, offset 4096, three read attempts.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal static class PublishedDiagnosticsLimits
{
    internal const int MaximumPageSize = 64;
    internal const int MaximumOffset = 4096;
    internal const int MaximumReadAttempts = 3;
}
