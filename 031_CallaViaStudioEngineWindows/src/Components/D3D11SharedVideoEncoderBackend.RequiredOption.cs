using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components;

internal sealed unsafe partial class D3D11SharedVideoEncoderBackend
{
    /// <summary>A canonical option the encoder refuses fails preparation; nothing opens with a silent default.</summary>
    private static void SetRequiredOption(AVCodecContext* context, string key, string value)
    {
        int result = SetNativeOption(context, key, value);
        if (result < 0)
            throw new GpuOutputNativeFailureException(
                "av_opt_set(" + key + ")",
                $"The shared encoder refused required option {key}={value}.",
                ffmpegErrorCode: result);
    }
}
