/*
 * Opens an input file and a decoder for its best audio stream on construction. AddEncodedStream
 * then opens an encoder, adds its output stream and builds a filter graph that runs from the
 * decoder's format through the given filter string to a buffer sink. It must run before Transcode,
 * which needs the encoder and the sink. Transcode reads every input packet, decodes those of the
 * chosen stream, and pushes the frames through the graph. It encodes whatever the sink yields,
 * restamping frames from a running sample count, then flushes the decoder, graph and encoder in
 * that order. The filter string must convert to the encoder's rate, sample format and layout,
 * because sink frames go to the encoder unconverted.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>
/// Decodes the best audio stream of a file through an audio filter chain into an encoder whose
/// packets go to one stream of an output file.
/// </summary>
internal sealed unsafe class FfmpegAudioTranscoder : IDisposable
{
    private readonly FfmpegMediaFile _input;
    /// <summary>
    /// Input stream index of the decoded audio; packets of every other stream are discarded during
    /// Transcode.
    /// </summary>
    private readonly int _index;
    private AVCodecContext* _decoder;
    private AVCodecContext* _encoder;
    private AVFilterGraph* _graph;
    private AVFilterContext* _source;
    private AVFilterContext* _sink;
    /// <summary>
    /// Filter description placed between the graph's "in" source and "out" sink.
    /// </summary>
    private readonly string _filters;

    internal FfmpegAudioTranscoder(string inputPath, string filters)
    {
        _filters = filters;
        _input = FfmpegMediaFile.Open(inputPath);
        try
        {
            AVCodec* codec = null;
            // A negative result means no audio stream or no decoder was found; Check throws, and
            // the catch releases the input before rethrowing.
            _index = ffmpeg.av_find_best_stream(_input.Input, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &codec, 0);
            FfmpegMediaFile.Check(_index, "av_find_best_stream(audio)");
            _decoder = ffmpeg.avcodec_alloc_context3(codec);
            FfmpegMediaFile.Check(ffmpeg.avcodec_parameters_to_context(_decoder, _input.Input->streams[_index]->codecpar), "avcodec_parameters_to_context");
            FfmpegMediaFile.Check(ffmpeg.avcodec_open2(_decoder, codec, null), "avcodec_open2(decoder)");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>Opens the encoder and adds its stream; the filter chain must produce its format.</summary>
    internal int SampleRate => _decoder->sample_rate;
    internal int Channels => _decoder->ch_layout.nb_channels;

    /// <summary>
    /// The encoder time base is 1/sampleRate, so timestamps count samples: at 48 kHz a pts of 48000
    /// is one second. AAC is given planar float and other codecs packed float, with the default
    /// layout for the channel count (2 unless told otherwise).
    /// </summary>
    internal AVStream* AddEncodedStream(AVFormatContext* output, AVCodecID codecId, int sampleRate, long bitrate, int channels = 2)
    {
        AVCodec* codec = ffmpeg.avcodec_find_encoder(codecId);
        if (codec == null) throw new NotSupportedException($"FFmpeg has no {codecId} encoder.");
        _encoder = ffmpeg.avcodec_alloc_context3(codec);
        _encoder->sample_rate = sampleRate;
        _encoder->time_base = new AVRational { num = 1, den = sampleRate };
        _encoder->bit_rate = bitrate;
        _encoder->sample_fmt = codecId == AVCodecID.AV_CODEC_ID_AAC ? AVSampleFormat.AV_SAMPLE_FMT_FLTP : AVSampleFormat.AV_SAMPLE_FMT_FLT;
        ffmpeg.av_channel_layout_default(&_encoder->ch_layout, channels);
        // The global-header flag must be set before avcodec_open2 so the encoder puts its headers
        // in extradata for containers that require it.
        if ((output->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0) _encoder->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
        FfmpegMediaFile.Check(ffmpeg.avcodec_open2(_encoder, codec, null), "avcodec_open2(encoder)");
        AVStream* stream = ffmpeg.avformat_new_stream(output, null);
        if (stream == null) throw new InvalidOperationException("avformat_new_stream failed.");
        FfmpegMediaFile.Check(ffmpeg.avcodec_parameters_from_context(stream->codecpar, _encoder), "avcodec_parameters_from_context");
        stream->time_base = _encoder->time_base;
        // The graph is built after avcodec_open2 because the encoder's frame_size is known only
        // once it is open.
        CreateGraph();
        return stream;
    }

    private void CreateGraph()
    {
        _graph = ffmpeg.avfilter_graph_alloc();
        byte* layout = stackalloc byte[64];
        ffmpeg.av_channel_layout_describe(&_decoder->ch_layout, layout, 64);
        // The abuffer arguments describe the decoder's output exactly. For example, 44.1 kHz
        // stereo planar float gives
        // "time_base=1/44100:sample_rate=44100:sample_fmt=fltp:channel_layout=stereo". Invariant
        // culture keeps the numbers free of separators.
        string args = string.Create(CultureInfo.InvariantCulture,
            $"time_base=1/{_decoder->sample_rate}:sample_rate={_decoder->sample_rate}:sample_fmt={ffmpeg.av_get_sample_fmt_name(_decoder->sample_fmt)}:channel_layout={Marshal.PtrToStringUTF8((nint)layout)}");
        AVFilterContext* source = null, sink = null;
        FfmpegMediaFile.Check(ffmpeg.avfilter_graph_create_filter(&source, ffmpeg.avfilter_get_by_name("abuffer"), "in", args, null, _graph), "abuffer");
        FfmpegMediaFile.Check(ffmpeg.avfilter_graph_create_filter(&sink, ffmpeg.avfilter_get_by_name("abuffersink"), "out", null, null, _graph), "abuffersink");
        // The filter string's unlabeled input attaches to the "in" source and its unlabeled output
        // to the "out" sink through these two lists.
        AVFilterInOut* outputs = ffmpeg.avfilter_inout_alloc(), inputs = ffmpeg.avfilter_inout_alloc();
        outputs->name = ffmpeg.av_strdup("in"); outputs->filter_ctx = source;
        inputs->name = ffmpeg.av_strdup("out"); inputs->filter_ctx = sink;
        int parsed = ffmpeg.avfilter_graph_parse_ptr(_graph, _filters, &inputs, &outputs, null);
        // Both lists are freed before the parse result is checked, so they are released on failure
        // too.
        ffmpeg.avfilter_inout_free(&inputs);
        ffmpeg.avfilter_inout_free(&outputs);
        FfmpegMediaFile.Check(parsed, "avfilter_graph_parse_ptr");
        FfmpegMediaFile.Check(ffmpeg.avfilter_graph_config(_graph, null), "avfilter_graph_config");
        // Fixed-frame encoders such as AAC take exactly frame_size samples per frame.
        if (_encoder->frame_size > 0) ffmpeg.av_buffersink_set_frame_size(sink, (uint)_encoder->frame_size);
        _source = source;
        _sink = sink;
    }

    internal void Transcode(AVFormatContext* output, AVStream* stream, CancellationToken cancellationToken)
    {
        AVFrame* frame = ffmpeg.av_frame_alloc();
        AVPacket* packet = ffmpeg.av_packet_alloc();
        // Running count of samples sent to the encoder, used as each frame's pts.
        long nextPts = 0;
        try
        {
            while (ffmpeg.av_read_frame(_input.Input, packet) >= 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // avcodec_send_packet does not take ownership, so every packet is unreferenced
                // right after use whether or not it was audio.
                bool audio = packet->stream_index == _index;
                if (audio) FfmpegMediaFile.Check(ffmpeg.avcodec_send_packet(_decoder, packet), "avcodec_send_packet");
                ffmpeg.av_packet_unref(packet);
                if (!audio) continue;
                Filter(frame);
                Encode(output, stream, frame, packet, ref nextPts);
            }
            // Flush order: a null packet drains the decoder into the graph, and a null frame ends
            // the graph so the sink releases its last partial frame. Those frames are encoded,
            // then a null frame drains the encoder. The results of the two null sends are not
            // checked.
            ffmpeg.avcodec_send_packet(_decoder, null);
            Filter(frame);
            FfmpegMediaFile.Check(ffmpeg.av_buffersrc_add_frame(_source, null), "av_buffersrc_add_frame(flush)");
            Encode(output, stream, frame, packet, ref nextPts);
            ffmpeg.avcodec_send_frame(_encoder, null);
            Write(output, stream, packet);
        }
        finally
        {
            ffmpeg.av_packet_free(&packet);
            ffmpeg.av_frame_free(&frame);
        }
    }

    private void Filter(AVFrame* frame)
    {
        // Moves every frame the decoder has ready into the graph; the loop ends when the decoder
        // needs more input or is finished.
        while (ffmpeg.avcodec_receive_frame(_decoder, frame) >= 0)
            FfmpegMediaFile.Check(ffmpeg.av_buffersrc_add_frame(_source, frame), "av_buffersrc_add_frame");
    }

    private void Encode(AVFormatContext* output, AVStream* stream, AVFrame* frame, AVPacket* packet, ref long nextPts)
    {
        while (ffmpeg.av_buffersink_get_frame(_sink, frame) >= 0)
        {
            // The input timestamp is replaced by the sample count, so the output starts at 0 with
            // no gaps. With 1024-sample AAC frames, pts runs 0, 1024, 2048.
            frame->pts = nextPts;
            nextPts += frame->nb_samples;
            int sent = ffmpeg.avcodec_send_frame(_encoder, frame);
            // The frame is unreferenced before the result is checked, so a failed send does not
            // leave it holding data.
            ffmpeg.av_frame_unref(frame);
            FfmpegMediaFile.Check(sent, "avcodec_send_frame");
            Write(output, stream, packet);
        }
    }

    private void Write(AVFormatContext* output, AVStream* stream, AVPacket* packet)
    {
        // Writes every packet the encoder has ready; the loop stops when it needs more input or
        // has been drained.
        while (ffmpeg.avcodec_receive_packet(_encoder, packet) >= 0)
        {
            ffmpeg.av_packet_rescale_ts(packet, _encoder->time_base, stream->time_base);
            packet->stream_index = stream->index;
            FfmpegMediaFile.Check(ffmpeg.av_interleaved_write_frame(output, packet), "av_interleaved_write_frame");
        }
    }

    public void Dispose()
    {
        // Locals are used because the free functions take a pointer's address and null it; the
        // fields are then cleared by hand.
        AVFilterGraph* graph = _graph;
        ffmpeg.avfilter_graph_free(&graph);
        _graph = null;
        AVCodecContext* encoder = _encoder, decoder = _decoder;
        ffmpeg.avcodec_free_context(&encoder);
        ffmpeg.avcodec_free_context(&decoder);
        _encoder = _decoder = null;
        _input.Dispose();
    }
}
