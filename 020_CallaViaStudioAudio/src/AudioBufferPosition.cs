namespace CallaVia.Studio.Audio;

/// <summary>Snapshot of playback-buffer occupancy in PCM interface frames.</summary>
public readonly record struct AudioBufferPosition(
    AudioBufferPositionStatus Status,
    long ProducedFrames,
    long ConsumedFrames,
    long QueuedFrames);
