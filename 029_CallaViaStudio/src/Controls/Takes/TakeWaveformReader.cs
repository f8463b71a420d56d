/*
 * Computes a fixed-length array of waveform peaks for a time window of a media file's best audio
 * stream. It demuxes packets, sends those of the audio stream to the decoder, resamples each
 * decoded frame to mono 32-bit float at the source rate, and folds every sample whose time falls
 * inside the window into one bucket by keeping the largest absolute value, capped at 1. Reading
 * stops once decoded time reaches the window's end or the decoder is drained, so a file shorter
 * than the window leaves its trailing buckets at zero. The constructor's token is checked on each
 * loop turn.
 */
using System;
using System.Threading;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace CallaVia.Studio.Controls.Takes;

/// <summary>
/// Decodes a take's best audio stream to mono float and keeps the absolute peak of each of
/// <c>buckets</c> equal slices of the span [startTime, startTime + duration], the span the preview
/// shows, so the waveform lines up with the video position.
/// </summary>
internal sealed unsafe class TakeWaveformReader(CancellationToken cancellationToken)
{
    public float[] Read(string path, double startTime, double duration, int buckets)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(buckets);
        var peaks = new float[buckets];
        // Written as !(duration > 0) so that a NaN duration also returns the all-zero peaks
        // without opening the file.
        if (!(duration > 0))
            return peaks;

        AVFormatContext* format = null;
        AVCodecContext* codec = null;
        SwrContext* resampler = null;
        var packet = av_packet_alloc();
        var frame = av_frame_alloc();
        try
        {
            if (packet == null || frame == null) throw new OutOfMemoryException("FFmpeg frame allocation failed.");
            Check(avformat_open_input(&format, path, null, null), "avformat_open_input");
            Check(avformat_find_stream_info(format, null), "avformat_find_stream_info");
            AVCodec* decoder = null;
            var index = av_find_best_stream(format, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &decoder, 0);
            // A file without decodable audio is an error here, whereas the subtitle reader returns
            // an empty list when it finds no stream.
            if (index < 0 || decoder == null) throw new NotSupportedException("The file has no decodable audio stream.");
            var stream = format->streams[index];
            var timeBase = av_q2d(stream->time_base);
            codec = avcodec_alloc_context3(decoder);
            if (codec == null) throw new OutOfMemoryException("avcodec_alloc_context3 failed.");
            Check(avcodec_parameters_to_context(codec, stream->codecpar), "avcodec_parameters_to_context");
            codec->pkt_timebase = stream->time_base;
            Check(avcodec_open2(codec, decoder, null), "avcodec_open2");

            AVChannelLayout mono;
            av_channel_layout_default(&mono, 1);
            // Input and output share one sample rate, so each output sample still spans
            // 1/sample_rate seconds and the timing below holds; only the channel layout and sample
            // format change.
            Check(swr_alloc_set_opts2(&resampler, &mono, AVSampleFormat.AV_SAMPLE_FMT_FLT, codec->sample_rate,
                &codec->ch_layout, codec->sample_fmt, codec->sample_rate, 0, null), "swr_alloc_set_opts2");
            Check(swr_init(resampler), "swr_init");

            var end = startTime + duration;
            var next = startTime;
            var samples = Array.Empty<float>();
            var draining = false;
            // next holds the time just after the last decoded frame; once it reaches end the rest
            // of the file is not read.
            while (next < end)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!draining)
                {
                    var read = av_read_frame(format, packet);
                    // At end of file a null packet puts the decoder into draining so it hands out
                    // its buffered frames, and no more packets are read after that.
                    if (read == AVERROR_EOF)
                    {
                        draining = true;
                        Check(avcodec_send_packet(codec, null), "avcodec_send_packet");
                    }
                    else
                    {
                        Check(read, "av_read_frame");
                        var mine = packet->stream_index == index;
                        if (mine) Check(avcodec_send_packet(codec, packet), "avcodec_send_packet");
                        av_packet_unref(packet);
                        // Packets of other streams skip the receive loop, since nothing new was
                        // sent to the decoder.
                        if (!mine) continue;
                    }
                }

                int received;
                // One sent packet may yield zero or more frames; EAGAIN ends this inner loop so
                // the next packet is read.
                while ((received = avcodec_receive_frame(codec, frame)) >= 0)
                {
                    // Frames without a timestamp follow on from the previous one.
                    var time = frame->best_effort_timestamp != AV_NOPTS_VALUE
                        ? frame->best_effort_timestamp * timeBase
                        : next;
                    // The output buffer grows to the largest size the resampler asks for and is
                    // reused for later frames.
                    var capacity = swr_get_out_samples(resampler, frame->nb_samples);
                    if (samples.Length < capacity) samples = new float[capacity];
                    int converted;
                    fixed (float* output = samples)
                    {
                        // Packed float output has a single plane, so a pointer to the array start
                        // serves as the plane list.
                        var planes = (byte*)output;
                        converted = swr_convert(resampler, &planes, capacity, frame->extended_data, frame->nb_samples);
                    }
                    Check(converted, "swr_convert");
                    for (var i = 0; i < converted; i++)
                    {
                        // A sample's time is the frame time plus its index over the rate; with a
                        // window from 10 s to 12 s and 100 buckets, a sample at 11.005 s maps to
                        // (1.005 / 2 × 100) = 50.25, so bucket 50.
                        var at = time + i / (double)frame->sample_rate;
                        if (at < startTime || at >= end) continue;
                        // Math.Min keeps a sample just below end from landing one past the last
                        // bucket through rounding.
                        var bucket = Math.Min(buckets - 1, (int)((at - startTime) / duration * buckets));
                        // Float samples can exceed ±1, so the level is capped at 1 to keep peaks
                        // in the 0..1 range the strip draws.
                        var level = Math.Min(1f, Math.Abs(samples[i]));
                        if (level > peaks[bucket]) peaks[bucket] = level;
                    }
                    // next advances by the frame length at the frame's own rate, e.g. 1024 samples
                    // at 48000 Hz add about 21.3 ms.
                    next = time + frame->nb_samples / (double)frame->sample_rate;
                    av_frame_unref(frame);
                }
                // EOF from the decoder means draining has finished; EAGAIN only asks for more
                // input, and any other negative code throws.
                if (received == AVERROR_EOF) break;
                if (received != AVERROR(EAGAIN)) Check(received, "avcodec_receive_frame");
            }
            return peaks;
        }
        finally
        {
            av_frame_free(&frame);
            av_packet_free(&packet);
            swr_free(&resampler);
            avcodec_free_context(&codec);
            if (format != null) avformat_close_input(&format);
        }
    }

    private static void Check(int result, string operation)
    {
        if (result < 0)
            throw new InvalidOperationException($"{operation} failed ({result}).");
    }
}
