namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>Measured FFmpeg CPU work.</summary>
public readonly record struct CameraCpuWorkCounter(long Frames, long Bytes);
