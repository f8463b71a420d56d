/*
 * Selects what an encoder's presentation timestamps are derived from.
 */
namespace CallaVia.Studio.Engine.Output;

public enum EncoderPtsDomain
{
    CaptureTimestampQuantized,
    MonotonicFrameIndex,
    RasterSlot
}
