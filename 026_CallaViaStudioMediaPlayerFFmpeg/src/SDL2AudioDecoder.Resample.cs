using FFmpeg.AutoGen;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

public unsafe partial class SDL2AudioDecoder
{
    /// <summary>The SDL2 player opens its device as AUDIO_S16LSB stereo at 44100 Hz.</summary>
    private void InitSwr(AVCodecContext* codecCtx) => _swrCtx = Stereo16Resampler.Create(codecCtx);

    private byte[] ConvertForSDL2(AVFrame* frame) => Stereo16Resampler.Convert(_swrCtx, frame) ?? [];
}
