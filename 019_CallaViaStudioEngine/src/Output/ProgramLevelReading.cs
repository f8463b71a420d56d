namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// The peak of one measured window of the limited wire, in linear full scale.
/// </summary>
public readonly record struct ProgramLevelReading(float PeakLeft, float PeakRight);
