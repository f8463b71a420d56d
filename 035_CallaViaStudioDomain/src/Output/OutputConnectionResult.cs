namespace CallaVia.Studio.Domain.Output;

/// <summary>Result of connecting one output-graph port to another.</summary>
public enum OutputConnectionResult
{
    Allowed,
    /// <summary>
    /// Allowed here means an existing connection on that input port is replaced.
    /// </summary>
    AllowedWithReplacement,
    RejectedSameDirection,
    RejectedSameNode,
    RejectedKindIncompatible,
    RejectedDuplicate,
    /// <summary>
    /// Cycles are rejected because the graph must stay acyclic.
    /// </summary>
    RejectedCycle,
    RejectedUnknownEndpoint,
}
