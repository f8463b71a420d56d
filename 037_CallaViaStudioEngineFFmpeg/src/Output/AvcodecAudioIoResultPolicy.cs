/*
 * Maps raw integer results of avcodec send-frame and receive-packet calls to outcome enums, with
 * separate mappings for sending and receiving, and also defines a record holding the timestamps,
 * timeline delta and audio format observed when a paired video and audio output starts.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>Pure result policy for the native avcodec audio lifeline.</summary>
internal static class AvcodecAudioIoResultPolicy
{
    /// <summary>
    /// Only zero counts as accepted; any code other than Again or end-of-file, including positive
    /// values, is classed Fatal.
    /// </summary>
    internal static AvcodecSendFrameResult ClassifySendFrame(int result) => result switch
    {
        0 => AvcodecSendFrameResult.Accepted,
        _ when result == FfmpegErrorCodes.Again => AvcodecSendFrameResult.DrainAndRetry,
        _ when result == ffmpeg.AVERROR_EOF => AvcodecSendFrameResult.EndOfStream,
        _ => AvcodecSendFrameResult.Fatal,
    };

    /// <summary>
    /// For receiving, Again becomes NeedInput, meaning the encoder holds no finished packet until
    /// more frames are sent.
    /// </summary>
    internal static AvcodecReceivePacketResult ClassifyReceivePacket(int result) => result switch
    {
        0 => AvcodecReceivePacketResult.PacketReady,
        _ when result == FfmpegErrorCodes.Again => AvcodecReceivePacketResult.NeedInput,
        _ when result == ffmpeg.AVERROR_EOF => AvcodecReceivePacketResult.EndOfStream,
        _ => AvcodecReceivePacketResult.Fatal,
    };
}

/// <summary>Caller-owned evidence that one paired video+audio output started coherently.</summary>
public readonly record struct AvcodecPairedStartObservation(
    long VideoStartTimestampNs,
    long AudioFirstOutputTimestampNs,
    long OutputTimelineDeltaNs,
    int SampleRate,
    int Channels);
