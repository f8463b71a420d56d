namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// What the program protection did up to one take. Overload frames and clipped samples are
/// running totals; the minimum gain is the lowest limiter gain since the previous take, so a
/// consumer that reads less often than the mixer emits still sees every attack.
/// </summary>
public readonly record struct ProgramProtectionReading(
    long OverloadFrames,
    long ClippedSamples,
    double MinimumGain,
    bool MonitorProgramBlocked);
