/*
 * Outcome of reading the next packet from a remux input.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Output
{
    internal enum RemuxReadResult
    {
        Packet = 0,
        EndOfInput = 1,
        Fatal = 2,
    }
}
