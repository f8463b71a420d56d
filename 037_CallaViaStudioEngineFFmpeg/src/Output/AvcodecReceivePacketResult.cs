/*
 * Outcomes of pulling an encoded packet from an encoder.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Output
{
    internal enum AvcodecReceivePacketResult
    {
        PacketReady = 0,
        NeedInput = 1,
        EndOfStream = 2,
        Fatal = 3,
    }
}
