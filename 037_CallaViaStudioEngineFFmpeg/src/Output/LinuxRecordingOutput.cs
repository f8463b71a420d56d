/*
 * Linux recording output that picks among VAAPI, NVENC and libopenh264 H.264 encoders and sets
 * their options. ConfigureEncoder stores the input pixel format the chosen encoder needs in
 * _hardwarePixelFormat. NV12 means software input; any other value turns on UseHwFrames, so
 * SetupHwFrames creates the device and frame contexts. CleanupHwFrames resets the field to NV12.
 */
using System;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.FFmpeg.Components;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

public class LinuxRecordingOutput : AvcodecRecordingOutputBase
{
    private AVPixelFormat _hardwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
    /// <summary>
    /// Software encoding is recognised only by the NV12 value, so both VAAPI and CUDA count as
    /// hardware frames.
    /// </summary>
    protected override bool UseHwFrames => _hardwarePixelFormat != AVPixelFormat.AV_PIX_FMT_NV12;

    protected override string[] GetEncoderCandidates() => ["h264_vaapi", "h264_nvenc", "libopenh264"];

    protected override AVPixelFormat GetHwPixelFormat() => _hardwarePixelFormat;

    protected override unsafe void ConfigureEncoder(string encoderName)
    {
        var settings = _settings ?? throw new InvalidOperationException(
            "Recording settings must be initialized.");
        int quality = settings.VideoQuality;
        int bitrate = settings.VideoBitrate ?? 0;
        bool isVaapi = encoderName.EndsWith("_vaapi", StringComparison.Ordinal);
        bool isNvenc = encoderName.EndsWith("_nvenc", StringComparison.Ordinal);

        // HDR is accepted only with hevc_nvenc or hevc_vaapi; any other encoder name throws before
        // any option is set.
        if (ColorPlan.IsHdr
            && encoderName is not "hevc_nvenc" and not "hevc_vaapi")
        {
            throw new NotSupportedException(
                "Linux HDR10 output requires prepared CUDA or VAAPI HEVC Main10.");
        }

        if (isVaapi)
        {
            FfmpegVaapiEncoderOptions.ConfigureRecording(
                _videoCodecCtx, encoderName, quality, bitrate, ColorPlan);
            // The keyframe interval is two seconds of frames, for example 60 at 30 fps, and
            // checked throws instead of wrapping.
            _videoCodecCtx->gop_size = checked(_frameRate * 2);
            _hardwarePixelFormat = AVPixelFormat.AV_PIX_FMT_VAAPI;
        }
        else if (!isNvenc)
        {
            _hardwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
            FfmpegSoftwareRecordingOptions.Configure(_videoCodecCtx, encoderName, quality, bitrate);
        }
        else
        {
            _hardwarePixelFormat = AVPixelFormat.AV_PIX_FMT_CUDA;

            bool isH264 = _videoCodecCtx->codec_id == AVCodecID.AV_CODEC_ID_H264;

            SetOption("preset", "p5");
            SetOption("tune", "hq");
            SetOption("multipass", "qres");
            if (isH264) SetOption("profile", "high");

            if (ColorPlan.IsHdr)
            {
                SetOption("profile", "main10");
                _videoCodecCtx->profile = ffmpeg.FF_PROFILE_HEVC_MAIN_10;
            }

            SetOption("level", "auto");

            // A positive bitrate selects constant bitrate with target, maximum and minimum all
            // equal, so a setting of 6000 becomes 6,000,000 for each; otherwise the quality value
            // drives a constant QP.
            if (bitrate > 0)
            {
                SetOption("rc", "cbr");
                _videoCodecCtx->bit_rate = bitrate * 1000L;
                _videoCodecCtx->rc_max_rate = bitrate * 1000L;
                _videoCodecCtx->rc_min_rate = bitrate * 1000L;
            }
            else
            {
                FfmpegNvencConstantQp.Configure(_videoCodecCtx, quality);
            }

            SetOption("spatial-aq", "1");
            SetOption("temporal-aq", "1");
        }
    }

    protected override unsafe void SetupHwFrames()
    {
        if (!UseHwFrames)
        {
            return;
        }

        // When prepared frames exist, they build the encoder's device and frame contexts using
        // ColorPlan; otherwise HardwareFrameUpload creates both.
        var prepared = _preparedFrames;
        if (prepared != null)
        {
            prepared.InitializeEncoder(
                _videoCodecCtx, _width, _height,
                out _hwDeviceCtx, out _hwFramesCtx, ColorPlan);
            return;
        }

        HardwareFrameUpload.Initialize(
            _videoCodecCtx, _width, _height, out _hwDeviceCtx, out _hwFramesCtx);
    }

    protected override void CleanupHwFrames()
    {
        _hardwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
    }
}
