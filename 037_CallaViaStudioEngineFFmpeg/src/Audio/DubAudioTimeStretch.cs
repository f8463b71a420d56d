using System.Globalization;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg.Output;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.FFmpeg.Audio;

/// <summary>
/// Changes a WAV's duration without changing its pitch through FFmpeg's atempo filter, writing
/// float WAV at the input's rate and layout; false when the input cannot be read or FFmpeg fails.
/// </summary>
public sealed class DubAudioTimeStretch : IDubAudioTimeStretch
{
    public Task<bool> StretchAsync(string inputWavPath, string outputWavPath, double tempo, CancellationToken cancellationToken = default)
    {
        if (!double.IsFinite(tempo) || tempo <= 0) throw new ArgumentOutOfRangeException(nameof(tempo));
        if (!File.Exists(inputWavPath)) return Task.FromResult(false);
        return Task.Run(() =>
        {
            try
            {
                Stretch(inputWavPath, outputWavPath, tempo, cancellationToken);
                return true;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                DiagnosticsLogger.Warn(nameof(DubAudioTimeStretch), $"Time stretch of '{inputWavPath}' failed: {error.Message}");
                return false;
            }
        }, cancellationToken);
    }

    /// <summary>One atempo stage takes 0.5 to 100; slower tempos are chained from 0.5 stages.</summary>
    internal static string FilterChain(double tempo)
    {
        var stages = new List<string>();
        for (; tempo < 0.5; tempo /= 0.5) stages.Add("atempo=0.5");
        stages.Add("atempo=" + tempo.ToString("R", CultureInfo.InvariantCulture));
        stages.Add("aformat=sample_fmts=flt");
        return string.Join(',', stages);
    }

    private static unsafe void Stretch(string inputPath, string outputPath, double tempo, CancellationToken cancellationToken)
    {
        using var file = FfmpegMediaFile.Open(inputPath);
        AVCodec* decoder = null;
        int index = ffmpeg.av_find_best_stream(file.Input, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &decoder, 0);
        FfmpegMediaFile.Check(index, "av_find_best_stream(audio)");
        AVCodecContext* dec = ffmpeg.avcodec_alloc_context3(decoder);
        AVCodecContext* enc = null;
        AVFilterGraph* graph = ffmpeg.avfilter_graph_alloc();
        AVFrame* frame = ffmpeg.av_frame_alloc();
        AVPacket* packet = ffmpeg.av_packet_alloc();
        try
        {
            FfmpegMediaFile.Check(ffmpeg.avcodec_parameters_to_context(dec, file.Input->streams[index]->codecpar), "avcodec_parameters_to_context");
            FfmpegMediaFile.Check(ffmpeg.avcodec_open2(dec, decoder, null), "avcodec_open2(decoder)");

            byte* layout = stackalloc byte[64];
            ffmpeg.av_channel_layout_describe(&dec->ch_layout, layout, 64);
            string args = string.Create(CultureInfo.InvariantCulture,
                $"time_base=1/{dec->sample_rate}:sample_rate={dec->sample_rate}:sample_fmt={ffmpeg.av_get_sample_fmt_name(dec->sample_fmt)}:channel_layout={System.Runtime.InteropServices.Marshal.PtrToStringUTF8((nint)layout)}");
            AVFilterContext* source = null, sink = null;
            FfmpegMediaFile.Check(ffmpeg.avfilter_graph_create_filter(&source, ffmpeg.avfilter_get_by_name("abuffer"), "in", args, null, graph), "abuffer");
            FfmpegMediaFile.Check(ffmpeg.avfilter_graph_create_filter(&sink, ffmpeg.avfilter_get_by_name("abuffersink"), "out", null, null, graph), "abuffersink");
            AVFilterInOut* outputs = ffmpeg.avfilter_inout_alloc(), inputs = ffmpeg.avfilter_inout_alloc();
            outputs->name = ffmpeg.av_strdup("in"); outputs->filter_ctx = source;
            inputs->name = ffmpeg.av_strdup("out"); inputs->filter_ctx = sink;
            int parsed = ffmpeg.avfilter_graph_parse_ptr(graph, FilterChain(tempo), &inputs, &outputs, null);
            ffmpeg.avfilter_inout_free(&inputs);
            ffmpeg.avfilter_inout_free(&outputs);
            FfmpegMediaFile.Check(parsed, "avfilter_graph_parse_ptr");
            FfmpegMediaFile.Check(ffmpeg.avfilter_graph_config(graph, null), "avfilter_graph_config");

            file.CreateOutput(outputPath);
            AVCodec* encoder = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_PCM_F32LE);
            enc = ffmpeg.avcodec_alloc_context3(encoder);
            enc->sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_FLT;
            enc->sample_rate = dec->sample_rate;
            enc->time_base = new AVRational { num = 1, den = dec->sample_rate };
            FfmpegMediaFile.Check(ffmpeg.av_channel_layout_copy(&enc->ch_layout, &dec->ch_layout), "av_channel_layout_copy");
            FfmpegMediaFile.Check(ffmpeg.avcodec_open2(enc, encoder, null), "avcodec_open2(encoder)");
            AVStream* stream = ffmpeg.avformat_new_stream(file.Output, null);
            FfmpegMediaFile.Check(ffmpeg.avcodec_parameters_from_context(stream->codecpar, enc), "avcodec_parameters_from_context");
            stream->time_base = enc->time_base;
            file.WriteHeader(outputPath);

            long nextPts = 0;
            while (ffmpeg.av_read_frame(file.Input, packet) >= 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                bool audio = packet->stream_index == index;
                if (audio) FfmpegMediaFile.Check(ffmpeg.avcodec_send_packet(dec, packet), "avcodec_send_packet");
                ffmpeg.av_packet_unref(packet);
                if (!audio) continue;
                while (ffmpeg.avcodec_receive_frame(dec, frame) >= 0)
                    FfmpegMediaFile.Check(ffmpeg.av_buffersrc_add_frame(source, frame), "av_buffersrc_add_frame");
                Drain(file, sink, enc, frame, packet, stream, ref nextPts, false);
            }
            ffmpeg.avcodec_send_packet(dec, null);
            while (ffmpeg.avcodec_receive_frame(dec, frame) >= 0)
                FfmpegMediaFile.Check(ffmpeg.av_buffersrc_add_frame(source, frame), "av_buffersrc_add_frame");
            FfmpegMediaFile.Check(ffmpeg.av_buffersrc_add_frame(source, null), "av_buffersrc_add_frame(flush)");
            Drain(file, sink, enc, frame, packet, stream, ref nextPts, true);
            file.WriteTrailer();
        }
        finally
        {
            ffmpeg.av_packet_free(&packet);
            ffmpeg.av_frame_free(&frame);
            ffmpeg.avfilter_graph_free(&graph);
            ffmpeg.avcodec_free_context(&enc);
            ffmpeg.avcodec_free_context(&dec);
        }
    }

    private static unsafe void Drain(FfmpegMediaFile file, AVFilterContext* sink, AVCodecContext* enc, AVFrame* frame,
        AVPacket* packet, AVStream* stream, ref long nextPts, bool flush)
    {
        while (ffmpeg.av_buffersink_get_frame(sink, frame) >= 0)
        {
            frame->pts = nextPts;
            nextPts += frame->nb_samples;
            FfmpegMediaFile.Check(ffmpeg.avcodec_send_frame(enc, frame), "avcodec_send_frame");
            ffmpeg.av_frame_unref(frame);
            WritePackets(file, enc, packet, stream);
        }
        if (!flush) return;
        ffmpeg.avcodec_send_frame(enc, null);
        WritePackets(file, enc, packet, stream);
    }

    private static unsafe void WritePackets(FfmpegMediaFile file, AVCodecContext* enc, AVPacket* packet, AVStream* stream)
    {
        while (ffmpeg.avcodec_receive_packet(enc, packet) >= 0)
        {
            ffmpeg.av_packet_rescale_ts(packet, enc->time_base, stream->time_base);
            packet->stream_index = stream->index;
            FfmpegMediaFile.Check(ffmpeg.av_interleaved_write_frame(file.Output, packet), "av_interleaved_write_frame");
        }
    }
}
