/*
 * Pairs one demuxed input with one output context for the copy and mux services. Open opens the
 * input and reads its stream info, and CreateOutput picks a muxer from the output path. CopyStream
 * adds streams, WriteHeader opens the file and writes the header, and WriteTrailer finishes it.
 * Dispose writes a trailer only when a header was written without a later WriteTrailer call, then
 * closes the output file and frees both contexts. Check turns any negative FFmpeg result into an
 * exception carrying FFmpeg's error text.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>
/// One demuxed input and one muxed output file for the copy and mux services: streams are
/// opened, copied or added, and released together.
/// </summary>
internal sealed unsafe class FfmpegMediaFile : IDisposable
{
    internal AVFormatContext* Input;
    internal AVFormatContext* Output;
    /// <summary>
    /// True only between a successful WriteHeader and the next WriteTrailer.
    /// </summary>
    private bool _outputOpened;

    internal static FfmpegMediaFile Open(string inputPath) => new() { Input = OpenInput(inputPath) };

    internal static AVFormatContext* OpenInput(string path)
    {
        AVFormatContext* input = null;
        Check(ffmpeg.avformat_open_input(&input, path, null, null), "avformat_open_input(" + Path.GetFileName(path) + ")");
        int result = ffmpeg.avformat_find_stream_info(input, null);
        // When stream info cannot be read, the opened input is closed before Check throws.
        if (result < 0) { ffmpeg.avformat_close_input(&input); Check(result, "avformat_find_stream_info"); }
        return input;
    }

    internal void CreateOutput(string outputPath)
    {
        AVFormatContext* output = null;
        // With no format and no format name given, FFmpeg guesses the muxer from the output path's
        // extension.
        Check(ffmpeg.avformat_alloc_output_context2(&output, null, null, outputPath), "avformat_alloc_output_context2");
        Output = output;
    }

    internal string MuxerName => Marshal.PtrToStringUTF8((nint)Output->oformat->name) ?? string.Empty;

    /// <summary>A stream copied from the given input stream, with a language tag when given.</summary>
    internal AVStream* CopyStream(AVStream* source, string? language = null)
    {
        AVStream* stream = ffmpeg.avformat_new_stream(Output, null);
        if (stream == null) throw new InvalidOperationException("avformat_new_stream failed.");
        Check(ffmpeg.avcodec_parameters_copy(stream->codecpar, source->codecpar), "avcodec_parameters_copy");
        // The tag is cleared so the output muxer chooses its own; a tag from the source container
        // may not be valid in another, such as MKV to MP4.
        stream->codecpar->codec_tag = 0;
        stream->time_base = source->time_base;
        if (language != null) ffmpeg.av_dict_set(&stream->metadata, "language", language, 0);
        return stream;
    }

    internal void WriteHeader(string outputPath)
    {
        if ((Output->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
            Check(ffmpeg.avio_open(&Output->pb, outputPath, ffmpeg.AVIO_FLAG_WRITE), "avio_open");
        Check(ffmpeg.avformat_write_header(Output, null), "avformat_write_header");
        _outputOpened = true;
    }

    internal void WriteTrailer()
    {
        // Cleared before the trailer is written, so a failing trailer is not attempted a second
        // time by Dispose.
        _outputOpened = false;
        Check(ffmpeg.av_write_trailer(Output), "av_write_trailer");
    }

    /// <summary>The share of the input's duration a packet timestamp has reached, 0 to 1.</summary>
    internal double Progress(AVPacket* packet, AVStream* stream)
    {
        // Returns 0 when the input duration is unknown or the packet has no dts. For example, dts
        // 90000 in a 1/90000 time base gives 1,000,000 µs, which against a 4,000,000 µs duration
        // gives 0.25.
        if (Input->duration <= 0 || packet->dts == ffmpeg.AV_NOPTS_VALUE) return 0;
        long us = ffmpeg.av_rescale_q(packet->dts, stream->time_base, new AVRational { num = 1, den = ffmpeg.AV_TIME_BASE });
        return Math.Clamp((double)us / Input->duration, 0, 1);
    }

    internal static void Check(int result, string operation)
    {
        if (result >= 0) return;
        byte* buffer = stackalloc byte[256];
        ffmpeg.av_strerror(result, buffer, 256);
        throw new InvalidOperationException($"{operation} failed: {Marshal.PtrToStringUTF8((nint)buffer)} ({result}).");
    }

    public void Dispose()
    {
        if (Output != null)
        {
            if (_outputOpened) ffmpeg.av_write_trailer(Output);
            // The output IO is closed only for muxers that write to a file they do not open
            // themselves.
            if ((Output->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0 && Output->pb != null) ffmpeg.avio_closep(&Output->pb);
            ffmpeg.avformat_free_context(Output);
            Output = null;
        }
        if (Input != null)
        {
            AVFormatContext* input = Input;
            ffmpeg.avformat_close_input(&input);
            Input = null;
        }
    }
}
