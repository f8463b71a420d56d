/*
 * Configures macOS streaming video encoders, preferring VideoToolbox H.264 over OpenH264, with a
 * CBR-only bitrate path for encoders that have no helper of their own.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.FFmpeg.Components;

namespace CallaVia.Studio.Engine.FFmpeg.Streaming;

/// <summary>
/// macOS streaming output using VideoToolbox hardware encoding
/// </summary>
public class MacStreamingOutput : StreamingOutputBase
{
    // Encoder candidates in priority order
    protected override string[] GetEncoderCandidates() => ["h264_videotoolbox", "libopenh264"];

    protected override unsafe void ConfigureEncoder(string encoderName)
    {
        if (_settings is null) throw new InvalidOperationException("Streaming settings must be initialized.");
        // Encoder-specific overrides are validated for every encoder before any helper branch
        // runs.
        StreamingRateOverrides.ValidateEncoder(_settings, encoderName, _videoBitrate);
        var rateControl = _settings.RateControl;
        if (!Enum.IsDefined(rateControl)) throw new InvalidOperationException($"Unknown streaming rate control '{rateControl}'.");
        if (encoderName == "libsvtav1") { FfmpegSvtAv1StreamingOptions.Configure(_videoCodecCtx, _settings, _videoBitrate); return; }
        if (encoderName == "libkvazaar") { FfmpegKvazaarStreamingOptions.Configure(_videoCodecCtx, _settings, _videoBitrate); return; }
        if (encoderName == "libopenh264" && rateControl != StreamingRateControl.Cbr)
        { FfmpegOpenH264StreamingOptions.Configure(_videoCodecCtx, _settings, _videoBitrate); return; }
        if (rateControl != StreamingRateControl.Cbr)
            throw new NotSupportedException($"macOS encoder '{encoderName}' does not implement streaming rate control '{rateControl}'; this mode requires H.264 OpenH264.");
        // Reached only with CBR; the settings must carry no custom options before the bitrate is
        // set.
        StreamingEncoderOptions.ValidateUncustomized(_settings);
        // Scaled by 1000 into bits per second.
        _videoCodecCtx->bit_rate = _videoBitrate * 1000L;
        if (encoderName.EndsWith("_videotoolbox", StringComparison.Ordinal))
        {
            // VideoToolbox runs with realtime off and may fall back to software encoding; H.264
            // also gets the high profile.
            SetOption("realtime", "0"); SetOption("allow_sw", "1");
            if (_videoCodecCtx->codec_id == AVCodecID.AV_CODEC_ID_H264) SetOption("profile", "high");
        }
    }
}
