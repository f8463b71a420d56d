/*
 * Outcome of writing one remuxed packet; invalid packets can be skipped.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Output
{
    internal enum RemuxWriteResult
    {
        Written = 0,
        SkipInvalidPacket = 1,
        Fatal = 2,
    }
}
