/*
 * Translates FFmpeg codec ids to the VideoCodec enum, covering only H.264, HEVC and AV1.
 */
using System;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal static class FfmpegVideoCodecMap
{
    internal static bool TryMap(AVCodecID codecId, out VideoCodec codec)
    {
        switch (codecId)
        {
            case AVCodecID.AV_CODEC_ID_H264:
                codec = VideoCodec.H264;
                return true;
            case AVCodecID.AV_CODEC_ID_HEVC:
                codec = VideoCodec.H265;
                return true;
            case AVCodecID.AV_CODEC_ID_AV1:
                codec = VideoCodec.Av1;
                return true;
            default:
                codec = default;
                return false;
        }
    }

    /// <summary>
    /// This is the throwing form of TryMap: operation must not be blank, and it leads the
    /// NotSupportedException message, followed by the unmapped codec id.
    /// </summary>
    internal static VideoCodec MapRequired(AVCodecID codecId, string operation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        return TryMap(codecId, out var codec)
            ? codec
            : throw new NotSupportedException(
                $"{operation} does not declare FFmpeg video codec id {codecId}.");
    }
}
