using FFmpeg.AutoGen;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

public partial class UnifiedAudioDecoder
{
    private unsafe void InitSwr(AVCodecContext* codecCtx) => _swrCtx = Stereo16Resampler.Create(codecCtx);

    private unsafe byte[]? ResampleFrame(AVFrame* frame) => Stereo16Resampler.Convert(_swrCtx, frame);
}
