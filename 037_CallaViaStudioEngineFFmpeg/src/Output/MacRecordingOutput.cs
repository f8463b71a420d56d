using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.FFmpeg.Components;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>
/// macOS recording output using VideoToolbox hardware encoding, with OpenH264 as the software
/// candidate; frames reach either encoder as CPU NV12.
/// </summary>
public class MacRecordingOutput : AvcodecRecordingOutputBase
{
    protected override string[] GetEncoderCandidates() => ["h264_videotoolbox", "libopenh264"];

    protected override unsafe void ConfigureEncoder(string encoderName)
    {
        var settings = _settings ?? throw new InvalidOperationException("Recording settings must be initialized.");
        if (ColorPlan.IsHdr)
            throw new NotSupportedException("macOS HDR10 recording is not qualified.");
        int quality = settings.VideoQuality;
        int bitrate = settings.VideoBitrate ?? 0;
        if (!encoderName.EndsWith("_videotoolbox", StringComparison.Ordinal))
        {
            FfmpegSoftwareRecordingOptions.Configure(_videoCodecCtx, encoderName, quality, bitrate);
            return;
        }
        // A positive bitrate in kbit/s is an average target; otherwise VideoToolbox's constant
        // quality takes the 0–51 scale, inverted to its 1–100 quality.
        if (bitrate > 0) _videoCodecCtx->bit_rate = bitrate * 1000L;
        else
        {
            ArgumentOutOfRangeException.ThrowIfNegative(quality);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(quality, 51);
            _videoCodecCtx->flags |= ffmpeg.AV_CODEC_FLAG_QSCALE;
            _videoCodecCtx->global_quality = ffmpeg.FF_QP2LAMBDA * Math.Max(1, 100 - quality * 100 / 51);
        }
        SetOption("realtime", "0");
        SetOption("allow_sw", "1");
        if (_videoCodecCtx->codec_id == AVCodecID.AV_CODEC_ID_H264) SetOption("profile", "high");
    }
}
