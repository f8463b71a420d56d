/*
 * Configures Linux streaming video encoders, with separate setups for VA-API, NVENC and software
 * encoders. ConfigureEncoder records the hardware pixel format, which drives UseHwFrames,
 * GetHwPixelFormat and SetupHwFrames; CleanupHwFrames returns it to NV12. ResolveBitrateCapability
 * decides whether NVENC encoders may change bitrate at runtime and leaves every other encoder to
 * the base class.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.FFmpeg.Components;
using CallaVia.Studio.Engine.Output.Streaming;

namespace CallaVia.Studio.Engine.FFmpeg.Streaming;

/// <summary>
/// Linux streaming output using VA-API hardware encoding
/// </summary>
public class LinuxStreamingOutput : StreamingOutputBase
{
    /// <summary>
    /// NV12 means frames are not uploaded to a device; VAAPI or CUDA turn hardware frames on.
    /// </summary>
    private AVPixelFormat _hardwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;

    protected override bool UseHwFrames => _hardwarePixelFormat != AVPixelFormat.AV_PIX_FMT_NV12;

    private protected override StreamingEncoderRateCapability ResolveBitrateCapability(
        string encoderName, StreamingRateControl rateControl, int streamDelaySeconds)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(streamDelaySeconds);
        // Only the three NVENC names get this check, compared without regard to case.
        if (!string.Equals(encoderName, "h264_nvenc", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(encoderName, "hevc_nvenc", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(encoderName, "av1_nvenc", StringComparison.OrdinalIgnoreCase))
            return base.ResolveBitrateCapability(encoderName, rateControl, streamDelaySeconds);
        // CBR is the only rate control that yields no reason here; an unknown value gets its own
        // message.
        string? unsupported = rateControl switch
        {
            StreamingRateControl.VbrAtStartup =>
                $"Linux NVENC '{encoderName}' supports VBR at startup, but runtime bitrate reconfiguration and dynamic bitrate are not qualified.",
            StreamingRateControl.Cqp =>
                $"Linux NVENC '{encoderName}' uses CQP, which has no runtime bitrate contract.",
            StreamingRateControl.Cbr => null,
            _ => $"Unknown streaming rate control '{rateControl}' for Linux NVENC '{encoderName}'.",
        };
        // Checks in order: unsupported rate control, nonzero stream delay, then B-frames. Example:
        // h264_nvenc with CBR, delay 0 and MaxBFrames 0 reaches the last branch and reports
        // runtime bitrate as supported.
        return unsupported != null
            ? new StreamingEncoderRateCapability(false, StreamingEncoderRateBackend.FfmpegBufferReferenceSwap,
                false, unsupported)
            : streamDelaySeconds != 0
                ? new StreamingEncoderRateCapability(false, StreamingEncoderRateBackend.FfmpegBufferReferenceSwap,
                    false, "Dynamic bitrate and stream delay cannot be enabled together.")
                : _settings?.MaxBFrames > 0
                    ? new StreamingEncoderRateCapability(false, StreamingEncoderRateBackend.FfmpegBufferReferenceSwap,
                        false, "Runtime bitrate and dynamic bitrate are not qualified with reordered Linux NVENC frames.")
                    : new StreamingEncoderRateCapability(true, StreamingEncoderRateBackend.FfmpegBufferReferenceSwap, false, null!);
    }

    /// <summary>
    /// VAAPI and NVENC upload hardware frames and take the requested rate control; SVT-AV1,
    /// Kvazaar and non-CBR OpenH264 configure themselves; any other software encoder must be CBR
    /// with uncustomized options.
    /// </summary>
    protected override unsafe void ConfigureEncoder(string encoderName)
    {
        var settings = _settings ?? throw new InvalidOperationException("Streaming settings must be initialized.");
        bool isVaapi = encoderName.EndsWith("_vaapi", StringComparison.Ordinal);
        bool isNvenc = encoderName.EndsWith("_nvenc", StringComparison.Ordinal);
        LinuxStreamingEncoderOptions.Validate(settings, isNvenc);
        var rateControl = settings.RateControl;
        // Checked before the pixel format is chosen, so an unknown value leaves
        // _hardwarePixelFormat unchanged.
        if (!Enum.IsDefined(rateControl)) throw new InvalidOperationException($"Unknown streaming rate control '{rateControl}'.");
        // Chosen from the name suffix; any name ending in neither _vaapi nor _nvenc stays on NV12
        // and uses software frames.
        _hardwarePixelFormat = isVaapi ? AVPixelFormat.AV_PIX_FMT_VAAPI
            : isNvenc ? AVPixelFormat.AV_PIX_FMT_CUDA
            : AVPixelFormat.AV_PIX_FMT_NV12;
        // VA-API setup, including rate control, is handed over entirely.
        if (isVaapi) { FfmpegVaapiEncoderOptions.ConfigureStreaming(_videoCodecCtx, encoderName, settings, _videoBitrate); return; }
        if (isNvenc)
        {
            StreamingRateOverrides.ValidateEncoder(settings, encoderName, _videoBitrate);
            // _videoBitrate is scaled by 1000 into FFmpeg's bits per second: 6000 becomes
            // 6,000,000.
            long bitrate = _videoBitrate * 1000L;
            if (rateControl == StreamingRateControl.Cqp)
                FfmpegNvencConstantQp.Configure(_videoCodecCtx, 20);
            else
            {
                SetOption("rc", rateControl == StreamingRateControl.Cbr ? "cbr" : "vbr");
                _videoCodecCtx->bit_rate = bitrate;
                // CBR pins the minimum and maximum rate to the target; VBR leaves both at 0, so
                // only the average is set.
                _videoCodecCtx->rc_max_rate = rateControl == StreamingRateControl.Cbr ? bitrate : 0;
                _videoCodecCtx->rc_min_rate = rateControl == StreamingRateControl.Cbr ? bitrate : 0;
            }
            // The option and override helpers run after the base rate fields are set.
            LinuxStreamingEncoderOptions.Apply(_videoCodecCtx, settings);
            FfmpegStreamingRateOverrides.ApplyNvenc(_videoCodecCtx, settings, _videoBitrate);
            return;
        }
        // SVT-AV1, Kvazaar and non-CBR OpenH264 get their own helpers and skip the CBR requirement
        // below.
        if (encoderName == "libsvtav1") { FfmpegSvtAv1StreamingOptions.Configure(_videoCodecCtx, settings, _videoBitrate); return; }
        if (encoderName == "libkvazaar") { FfmpegKvazaarStreamingOptions.Configure(_videoCodecCtx, settings, _videoBitrate); return; }
        if (encoderName == "libopenh264" && rateControl != StreamingRateControl.Cbr)
        { FfmpegOpenH264StreamingOptions.Configure(_videoCodecCtx, settings, _videoBitrate); return; }
        if (rateControl != StreamingRateControl.Cbr)
            throw new NotSupportedException($"Linux encoder '{encoderName}' does not implement streaming rate control '{rateControl}'.");
        StreamingRateOverrides.ValidateEncoder(settings, encoderName, _videoBitrate);
        // On the plain CBR path the target bitrate is the only codec field set.
        _videoCodecCtx->bit_rate = _videoBitrate * 1000L;
    }

    // Encoder candidates in priority order
    protected override string[] GetEncoderCandidates() => ["h264_vaapi", "h264_nvenc", "libopenh264"];

    // Hardware acceleration pixel format
    protected override AVPixelFormat GetHwPixelFormat() => _hardwarePixelFormat;

    // Setup VA-API hardware frames
    protected override unsafe void SetupHwFrames()
    {
        // Software-frame encoders need no device or frame pool.
        if (!UseHwFrames) return;
        // Prepared frames, when present, create the device and frame contexts; otherwise
        // HardwareFrameUpload creates them.
        if (_preparedFrames is { } preparedFrames)
            preparedFrames.InitializeEncoder(_videoCodecCtx, _width, _height,
                out _hwDeviceCtx, out _hwFramesCtx);
        else
            HardwareFrameUpload.Initialize(_videoCodecCtx, _width, _height, out _hwDeviceCtx, out _hwFramesCtx);
    }

    // Reset the hardware pixel format
    protected override void CleanupHwFrames()
    {
        // Reset so the next setup uses software frames unless ConfigureEncoder picks hardware
        // again.
        _hardwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
    }
}
