/*
 * Sets up an FFmpeg audio encoder from a recording configuration. It maps the codec name to an
 * encoder, selects a sample format, opens the codec context, allocates a reusable frame and
 * packet, and builds a resampler that turns interleaved float into the encoder's format. Every
 * allocation lands in a field. Any throw inside the try block frees those fields through
 * ReleaseAfterFailedInitialize and leaves _initialized false, so Initialize can be called again.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

public sealed partial class AvcodecAudioEncoder
{
    /// <summary>
    /// Opens the encoder named by the configuration's codec, negotiates its sample format, and
    /// builds the float-interleaved resampler that feeds it. Fails without FFmpeg as FFmpeg does.
    /// </summary>
    public unsafe void Initialize(EncoderConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
        if (_initialized) throw new InvalidOperationException("The audio encoder is already initialized.");
        // Non-positive rates and channel counts outside 1 to 8 are rejected before any FFmpeg
        // call. The codec name is then lowercased, so "AAC" and "aac" match alike, and generic
        // names map to encoder names, such as opus to libopus and mp3 to libmp3lame.
        if (config.AudioSampleRate <= 0 || config.AudioChannels is < 1 or > 8)
            throw new ArgumentOutOfRangeException(nameof(config), "Audio sample rate and channel count must be positive.");
        (_audioCodec, string preferred) = config.AudioCodec.ToLowerInvariant() switch
        {
            "aac" => (RecordingAudioCodec.Aac, "aac"),
            "opus" => (RecordingAudioCodec.Opus, "libopus"),
            "flac" => (RecordingAudioCodec.Flac, "flac"),
            "alac" => (RecordingAudioCodec.Alac, "alac"),
            "mp3" => (RecordingAudioCodec.Mp3, "libmp3lame"),
            "ac3" => (RecordingAudioCodec.Ac3, "ac3"),
            // The recording start hands over the FFmpeg encoder name its codec map gives.
            var name when name is "libopus" or "pcm_s16le" or "pcm_s24le" or "pcm_f32le" => (RecordingAudioCodecMap.FromEncoderName(name), name),
            _ => throw new NotSupportedException($"Audio codec '{config.AudioCodec}' is not supported."),
        };
        _sampleRate = config.AudioSampleRate;
        _channels = config.AudioChannels;
        // FindEncoder receives both the codec enum and the preferred encoder name and fills
        // _encoderName; a null result means this FFmpeg build lacks the encoder.
        AVCodec* codec = FindEncoder(_audioCodec, preferred, out _encoderName);
        if (codec == null) throw new NotSupportedException($"FFmpeg has no '{preferred}' audio encoder.");
        _sampleFormat = AudioEncoderFormatPolicy.Select(codec, _audioCodec, _sampleRate);
        try
        {
            _codecCtx = ffmpeg.avcodec_alloc_context3(codec);
            if (_codecCtx == null) throw new OutOfMemoryException("avcodec_alloc_context3(audio) failed.");
            _codecCtx->sample_rate = _sampleRate;
            _codecCtx->sample_fmt = _sampleFormat;
            _codecCtx->time_base = new AVRational { num = 1, den = _sampleRate };
            ffmpeg.av_channel_layout_default(&_codecCtx->ch_layout, _channels);
            // FLAC and ALAC are lossless, so no bit rate is set for them, and every other codec
            // gets the configured bitrate.
            if (_audioCodec is not (RecordingAudioCodec.Flac or RecordingAudioCodec.Alac))
                _codecCtx->bit_rate = config.AudioBitrate;
            // The global header flag asks the encoder to place its codec headers in extradata
            // instead of in each packet.
            if (_useGlobalHeader) _codecCtx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            int ret = ffmpeg.avcodec_open2(_codecCtx, codec, null);
            if (ret < 0) throw CreateCodecException("avcodec_open2(audio)", ret);
            // Encoders with a variable frame size take fixed batches; AAC reports its 1024.
            _frameSize = _codecCtx->frame_size > 0 ? _codecCtx->frame_size : VariableFrameBatchSize;

            _frame = ffmpeg.av_frame_alloc();
            _packet = ffmpeg.av_packet_alloc();
            if (_frame == null || _packet == null) throw new OutOfMemoryException("Audio frame allocation failed.");
            // av_frame_get_buffer sizes the buffer from nb_samples, format and channel layout, so
            // all three are set before it is called.
            _frame->nb_samples = _frameSize;
            _frame->format = (int)_sampleFormat;
            _frame->sample_rate = _sampleRate;
            ret = ffmpeg.av_channel_layout_copy(&_frame->ch_layout, &_codecCtx->ch_layout);
            if (ret < 0) throw CreateCodecException("av_channel_layout_copy(audio)", ret);
            ret = ffmpeg.av_frame_get_buffer(_frame, 0);
            if (ret < 0) throw CreateCodecException("av_frame_get_buffer(audio)", ret);

            SwrContext* swr = null;
            // Input and output share the encoder's layout and rate, so the resampler only converts
            // interleaved float into the negotiated format.
            ret = ffmpeg.swr_alloc_set_opts2(&swr, &_codecCtx->ch_layout, _sampleFormat, _sampleRate,
                &_codecCtx->ch_layout, AVSampleFormat.AV_SAMPLE_FMT_FLT, _sampleRate, 0, null);
            _swrCtx = swr;
            if (ret < 0) throw CreateCodecException("swr_alloc_set_opts2(audio)", ret);
            // Dithering is triangular when the configuration enables it and off otherwise.
            ret = ffmpeg.av_opt_set_int(_swrCtx, "dither_method",
                (long)(config.AudioDitherEnabled ? SwrDitherType.SWR_DITHER_TRIANGULAR : SwrDitherType.SWR_DITHER_NONE), 0);
            if (ret < 0) throw CreateCodecException("av_opt_set_int(audio dither_method)", ret);
            ret = ffmpeg.swr_init(_swrCtx);
            if (ret < 0) throw CreateCodecException("swr_init(audio)", ret);
            _initialized = true;
        }
        catch
        {
            ReleaseAfterFailedInitialize();
            throw;
        }
    }

    /// <summary>
    /// Each non-null pointer is freed through a local copy and its field is set to null, so the
    /// method handles any subset of allocations.
    /// </summary>
    private unsafe void ReleaseAfterFailedInitialize()
    {
        SwrContext* swr = _swrCtx;
        if (swr != null) ffmpeg.swr_free(&swr);
        _swrCtx = null;
        AVFrame* frame = _frame;
        if (frame != null) ffmpeg.av_frame_free(&frame);
        _frame = null;
        AVPacket* packet = _packet;
        if (packet != null) ffmpeg.av_packet_free(&packet);
        _packet = null;
        AVCodecContext* context = _codecCtx;
        if (context != null) ffmpeg.avcodec_free_context(&context);
        _codecCtx = null;
    }
}
