/*
 * Encoder rate control: constant quantizer, variable or constant bitrate, or lossless.
 */
namespace CallaVia.Studio.Engine.Output;

public enum RateControlMode
{
    CQP,
    VBR,
    CBR,
    Lossless
}
