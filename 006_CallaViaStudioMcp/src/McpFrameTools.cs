using CallaVia.Studio.Core;

namespace CallaVia.Studio.Mcp;

/// <summary>Request for a throwaway full-deck composite preview frame.</summary>
public sealed record McpFrameSnapshotRequest(
    string DocumentToken,
    long ExpectedRevision,
    Guid SlideId,
    int Width = 960,
    int Height = 540,
    long? ExpectedPlaybackGeneration = null,
    string? Phase = null,
    double? TimeMs = null,
    bool AllowTransition = false,
    long? AfterFrameId = null,
    int TimeoutMs = 2000);

/// <summary>Optional identity of the incoming side while the UI is holding a transition.</summary>
public sealed record McpFrameTransitionIdentity(Guid FromSlideId, Guid ToSlideId, double Progress, string Type);
