namespace CallaVia.Studio.Engine.Output;

/// <summary>Frames one placement window copied out, and queued frames dropped as already late.</summary>
internal readonly record struct AudioTimelinePlacementEmission(int EmittedFrames, int DroppedStaleFrames);

/// <summary>What accepting one provider read cost the placement queue.</summary>
internal readonly record struct AudioTimelinePlacementAcceptance(
    long DiscardedBufferedFrames,
    long SequentialFallbackReads,
    long DiscontinuityResets);
