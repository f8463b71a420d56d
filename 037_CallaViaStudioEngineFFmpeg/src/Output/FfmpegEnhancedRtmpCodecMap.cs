/*
 * Maps a streaming video codec to its enhanced RTMP FourCC string, returns null for H.264 and
 * throws for any other value.
 */
using System;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal static class FfmpegEnhancedRtmpCodecMap
{
    internal static string? GetFourCc(VideoCodec codec)
    {
        return codec switch
        {
            VideoCodec.H265 => "hvc1",
            VideoCodec.Av1 => "av01",
            VideoCodec.H264 => null,
            _ => throw new ArgumentOutOfRangeException(nameof(codec), codec,
                "Unknown streaming video codec."),
        };
    }
}
