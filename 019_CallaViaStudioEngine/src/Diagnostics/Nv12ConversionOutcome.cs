/*
 * Outcomes of one NV12 conversion. The last four names alias the first four values.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

public enum Nv12ConversionOutcome
{
    Ready,
    DeviceUnavailable,
    Exception,
    NotReady,
    Produced = Ready,
    SkippedNoSurface = DeviceUnavailable,
    SkippedTransientDrain = NotReady,
    ConversionFailed = Exception
}
