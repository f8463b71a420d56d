/*
 * Holds local audio endpoint ids with helpers to resolve and compare them.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public sealed record LocalAudioEndpoints(
    string? DefaultRenderEndpointId,
    string? MonitoringEndpointId)
{
    public const string DefaultRenderSentinel = "<default-render>";
    public static LocalAudioEndpoints Unknown { get; } = new(null, null);

    public string? ResolveLoopbackEndpoint(string? loopbackEndpointId)
    {
        // Only an exact, case-sensitive sentinel match maps to the default render id, which may be
        // null.
        return string.Equals(
            loopbackEndpointId,
            DefaultRenderSentinel,
            StringComparison.Ordinal)
            ? DefaultRenderEndpointId
            : loopbackEndpointId;
    }

    public static bool SameEndpoint(string? left, string? right)
    {
        // Null or empty ids never match; otherwise the comparison ignores case.
        return !string.IsNullOrEmpty(left) &&
               !string.IsNullOrEmpty(right) &&
               string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
