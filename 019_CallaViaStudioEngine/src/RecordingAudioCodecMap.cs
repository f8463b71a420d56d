/*
 * Maps recording audio codec values to and from FFmpeg encoder names. It also reports which codecs
 * take a bitrate and which containers can carry each codec.
 */
using System;

namespace CallaVia.Studio.Engine;

public static class RecordingAudioCodecMap
{
    public static string ToEncoderName(RecordingAudioCodec codec) => codec switch
    {
        RecordingAudioCodec.Aac => "aac",
        RecordingAudioCodec.Opus => "libopus",
        RecordingAudioCodec.Flac => "flac",
        RecordingAudioCodec.Alac => "alac",
        RecordingAudioCodec.Pcm16 => "pcm_s16le",
        RecordingAudioCodec.Pcm24 => "pcm_s24le",
        RecordingAudioCodec.PcmFloat32 => "pcm_f32le",
        _ => throw new ArgumentOutOfRangeException(nameof(codec), codec, "Unknown recording audio codec.")
    };

    /// <summary>
    /// Null or empty names read as Aac, but any other unknown name throws ArgumentException instead
    /// of falling back.
    /// </summary>
    public static RecordingAudioCodec FromEncoderName(string? encoderName) => encoderName switch
    {
        "aac" or null or "" => RecordingAudioCodec.Aac,
        "libopus" => RecordingAudioCodec.Opus,
        "flac" => RecordingAudioCodec.Flac,
        "alac" => RecordingAudioCodec.Alac,
        "pcm_s16le" => RecordingAudioCodec.Pcm16,
        "pcm_s24le" => RecordingAudioCodec.Pcm24,
        "pcm_f32le" => RecordingAudioCodec.PcmFloat32,
        _ => throw new ArgumentException($"Unsupported recording audio encoder '{encoderName}'.", nameof(encoderName))
    };

    /// <summary>
    /// Only Aac and Opus return true; FLAC, ALAC and the PCM formats return false.
    /// </summary>
    public static bool UsesBitrate(RecordingAudioCodec codec) => codec is RecordingAudioCodec.Aac or RecordingAudioCodec.Opus;

    /// <summary>
    /// Aac fits every container; Opus fits Mp4, Mkv and Ts; Flac fits only Mp4 and Mkv; ALAC and
    /// PCM fit Mp4, Mkv and Mov. For example, Opus in WebM and Flac in Mov both give false.
    /// </summary>
    public static bool IsSupportedInContainer(RecordingAudioCodec codec, RecordingContainerFormat container) => codec switch
    {
        RecordingAudioCodec.Aac => true,
        RecordingAudioCodec.Opus => container is RecordingContainerFormat.Mp4 or RecordingContainerFormat.Mkv or RecordingContainerFormat.Ts,
        RecordingAudioCodec.Flac => container is RecordingContainerFormat.Mp4 or RecordingContainerFormat.Mkv,
        RecordingAudioCodec.Alac or RecordingAudioCodec.Pcm16 or RecordingAudioCodec.Pcm24 or RecordingAudioCodec.PcmFloat32 => container
            is RecordingContainerFormat.Mp4 or RecordingContainerFormat.Mkv or RecordingContainerFormat.Mov,
        _ => false
    };
}
