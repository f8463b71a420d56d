namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Schedule-anchored pacing decision for the next rendered output frame.
/// </summary>
internal readonly record struct RenderFramePacingDecision(
    long ScheduledFrameTimestamp,
    long NextFrameTimestamp,
    long FrameCount,
    long LaggedFrameCount);
