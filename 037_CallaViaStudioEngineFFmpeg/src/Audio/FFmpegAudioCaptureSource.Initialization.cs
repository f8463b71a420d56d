/*
 * Opens a platform audio capture device through libavdevice, finds its audio stream and decoder,
 * and builds a resampler that outputs interleaved float at the output layout and rate. Each opened
 * object is stored in a field for later reading, and every failing step throws. Check turns a
 * negative FFmpeg result into an IOException that carries the device name and the raw code.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Audio;

public sealed partial class FFmpegAudioCaptureSource
{
    /// <summary>
    /// Opens the named device through libavdevice (PulseAudio on Linux, AVFoundation on macOS),
    /// its audio decoder, and a resampler to interleaved float stereo at 48 kHz.
    /// </summary>
    private unsafe void InitializeCapture()
    {
        ffmpeg.avdevice_register_all();
        bool mac = OperatingSystem.IsMacOS();
        // Only Linux and macOS are accepted, because only the pulse and avfoundation input formats
        // are looked up.
        if (!mac && !OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("FFmpeg device capture is used on Linux and macOS only.");
        AVInputFormat* input = ffmpeg.av_find_input_format(mac ? "avfoundation" : "pulse");
        if (input is null) throw new NotSupportedException($"This FFmpeg build has no '{(mac ? "avfoundation" : "pulse")}' input device.");
        AVFormatContext* format = null;
        // AVFoundation takes "video:audio" device strings, so the leading colon asks for the named
        // audio device alone, while PulseAudio takes the name as it is.
        Check(ffmpeg.avformat_open_input(&format, mac ? ":" + _deviceName : _deviceName, input, null), "avformat_open_input");
        _formatCtx = format;
        Check(ffmpeg.avformat_find_stream_info(_formatCtx, null), "avformat_find_stream_info");
        AVCodec* decoder = null;
        _audioStreamIndex = ffmpeg.av_find_best_stream(_formatCtx, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &decoder, 0);
        // A negative index means the device offers no audio stream, and Check throws on it.
        Check(_audioStreamIndex, "av_find_best_stream(audio)");
        if (decoder is null) throw new NotSupportedException("The capture device's audio codec has no decoder.");
        _codecCtx = ffmpeg.avcodec_alloc_context3(decoder);
        if (_codecCtx is null) throw new OutOfMemoryException("avcodec_alloc_context3(capture) failed.");
        Check(ffmpeg.avcodec_parameters_to_context(_codecCtx, _formatCtx->streams[_audioStreamIndex]->codecpar), "avcodec_parameters_to_context");
        Check(ffmpeg.avcodec_open2(_codecCtx, decoder, null), "avcodec_open2(capture)");
        AVChannelLayout stereo;
        ffmpeg.av_channel_layout_default(&stereo, OutputChannels);
        SwrContext* swr = null;
        int result = ffmpeg.swr_alloc_set_opts2(&swr, &stereo, AVSampleFormat.AV_SAMPLE_FMT_FLT, OutputSampleRate,
            &_codecCtx->ch_layout, _codecCtx->sample_fmt, _codecCtx->sample_rate, 0, null);
        // The resampler pointer reaches the field before the result is checked, so an allocated
        // context is still held when the check throws.
        _swrCtx = swr;
        Check(result, "swr_alloc_set_opts2(capture)");
        Check(ffmpeg.swr_init(_swrCtx), "swr_init(capture)");
        _decodedFrame = ffmpeg.av_frame_alloc();
        _packet = ffmpeg.av_packet_alloc();
        if (_decodedFrame is null || _packet is null) throw new OutOfMemoryException("Capture frame allocation failed.");
    }

    private void Check(int result, string operation)
    {
        if (result < 0) throw new IOException($"FFmpeg capture {operation} failed for '{_deviceName}': {result}.");
    }
}
