using System.Collections.Immutable;

namespace CallaVia.Studio.Mcp;

/// <summary>
/// One observation of whether the process has crossed the boundary from
/// configuration claim to a real editing runtime. An unavailable output
/// state source is reported as such, not as a source with no outputs.
/// </summary>
public sealed record McpStudioRuntimeObservation(
    DateTimeOffset ObservedAtUtc,
    McpStudioConfigurationObservation Configuration,
    bool OutputStateSourceAvailable,
    ImmutableArray<McpStudioOutputObservation> PublishedOutputStates,
    bool OutputInventoryComplete);
