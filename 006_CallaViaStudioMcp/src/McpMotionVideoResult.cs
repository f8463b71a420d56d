namespace CallaVia.Studio.Mcp;

/// <summary>
/// Result of an MCP motion-video export: the absolute path the Mp4 was written to, the
/// file size + content fingerprint (<see cref="Sha256"/>, so a caller can confirm the
/// file is real and bit-stable), the dimensions/cadence used, how many frames were
/// rasterised, the total simulated duration in ticks, and the codec id.
/// </summary>
public sealed record McpMotionVideoResult(
    string OutputPath,
    long Bytes,
    string Sha256,
    int Width,
    int Height,
    int Fps,
    int FrameCount,
    long DurationTicks,
    string Codec);
