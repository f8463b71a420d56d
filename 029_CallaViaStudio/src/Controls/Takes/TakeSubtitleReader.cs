/*
 * Returns a take's subtitle cues, preferring a sidecar .srt parsed by DubSrtParser and otherwise
 * decoding the best subtitle stream with FFmpeg on a thread-pool thread. The decoding path opens
 * the container, picks a stream and decoder, walks every packet, turns each decoded subtitle's
 * rectangles into text, and stores start and end as nanoseconds from the container's start time. A
 * file without a subtitle stream gives an empty list. Negative FFmpeg codes become
 * InvalidOperationException through Check, and cancellation is checked once per packet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Services.Dubbing;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace CallaVia.Studio.Controls.Takes;

/// <summary>
/// Reads a take's subtitles: the .srt beside the video when there is one, else the text of its
/// best embedded subtitle stream (soft subs), with times relative to the file's start.
/// </summary>
internal static partial class TakeSubtitleReader
{
    public static async Task<IReadOnlyList<SubtitleSegment>> ReadAsync(string videoPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(videoPath);
        // Path.ChangeExtension swaps only the last extension, so "take.mp4" maps to "take.srt" in
        // the same folder.
        var sidecar = Path.ChangeExtension(videoPath, ".srt");
        if (File.Exists(sidecar))
            return DubSrtParser.Parse(await File.ReadAllTextAsync(sidecar, cancellationToken).ConfigureAwait(false));
        // The FFmpeg calls block, so decoding runs off the caller's thread; the token also stops
        // the run if it is cancelled before it starts.
        return await Task.Run(() => ReadEmbedded(videoPath, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    private static unsafe IReadOnlyList<SubtitleSegment> ReadEmbedded(string path, CancellationToken cancellationToken)
    {
        var segments = new List<SubtitleSegment>();
        AVFormatContext* format = null;
        AVCodecContext* codec = null;
        var packet = av_packet_alloc();
        try
        {
            if (packet == null) throw new OutOfMemoryException("av_packet_alloc failed.");
            Check(avformat_open_input(&format, path, null, null), "avformat_open_input");
            Check(avformat_find_stream_info(format, null), "avformat_find_stream_info");
            AVCodec* decoder = null;
            // Passing -1 for the wanted and related streams lets FFmpeg choose, and it fills
            // decoder with a matching decoder; with no stream or no decoder the result is an empty
            // list rather than an error.
            var index = av_find_best_stream(format, AVMediaType.AVMEDIA_TYPE_SUBTITLE, -1, -1, &decoder, 0);
            if (index < 0 || decoder == null)
                return segments;
            var stream = format->streams[index];
            var timeBase = av_q2d(stream->time_base);
            // The container start time is in AV_TIME_BASE units (microseconds), so a start_time of
            // 1,400,000 gives an origin of 1.4 s, which is subtracted from every cue time.
            var origin = format->start_time != AV_NOPTS_VALUE ? format->start_time / (double)AV_TIME_BASE : 0;
            codec = avcodec_alloc_context3(decoder);
            if (codec == null) throw new OutOfMemoryException("avcodec_alloc_context3 failed.");
            Check(avcodec_parameters_to_context(codec, stream->codecpar), "avcodec_parameters_to_context");
            // Packet timestamps are in the stream's time base, and the decoder is told so before
            // it opens.
            codec->pkt_timebase = stream->time_base;
            Check(avcodec_open2(codec, decoder, null), "avcodec_open2");

            while (av_read_frame(format, packet) >= 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Packets of other streams and packets without a pts are skipped; continue
                    // still runs the finally below, so every read packet is unreferenced.
                    if (packet->stream_index != index || packet->pts == AV_NOPTS_VALUE)
                        continue;
                    AVSubtitle subtitle;
                    int got;
                    // A packet that fails to decode or yields no subtitle is skipped instead of
                    // failing the whole read.
                    if (avcodec_decode_subtitle2(codec, &subtitle, &got, packet) < 0 || got == 0)
                        continue;
                    try
                    {
                        // Start is the packet time plus the display offset in milliseconds, e.g.
                        // pts 90000 at time base 1/90000, origin 0 and start_display_time 500 give
                        // 1.5 s.
                        var start = packet->pts * timeBase - origin + subtitle.start_display_time / 1000.0;
                        // An open end display time means the cue lasts as long as its packet.
                        var end = subtitle.end_display_time is > 0 and < uint.MaxValue
                            ? packet->pts * timeBase - origin + subtitle.end_display_time / 1000.0
                            : (packet->pts + packet->duration) * timeBase - origin;
                        var text = new List<string>();
                        for (var i = 0; i < subtitle.num_rects; i++)
                        {
                            var rect = subtitle.rects[i];
                            // Plain-text rectangles are kept as they are, ASS rectangles are
                            // reduced to their dialogue text, and any other type gives null and is
                            // dropped.
                            var line = rect->type switch
                            {
                                AVSubtitleType.SUBTITLE_TEXT => Marshal.PtrToStringUTF8((nint)rect->text),
                                AVSubtitleType.SUBTITLE_ASS => AssText(Marshal.PtrToStringUTF8((nint)rect->ass)),
                                _ => null,
                            };
                            if (!string.IsNullOrWhiteSpace(line)) text.Add(line.Trim());
                        }
                        // Non-empty rectangle texts are joined with newlines into one cue, and
                        // seconds become rounded nanoseconds, e.g. 1.5 s becomes 1,500,000,000.
                        if (text.Count > 0)
                            segments.Add(new SubtitleSegment(string.Join('\n', text),
                                (long)Math.Round(start * 1e9), (long)Math.Round(end * 1e9)));
                    }
                    finally
                    {
                        // The decoded rectangles are freed even when the text conversion throws.
                        avsubtitle_free(&subtitle);
                    }
                }
                finally
                {
                    av_packet_unref(packet);
                }
            }
            return segments;
        }
        finally
        {
            // Cleanup runs whether or not opening and decoding got through; the format context is
            // closed only when avformat_open_input has set it.
            av_packet_free(&packet);
            avcodec_free_context(&codec);
            if (format != null) avformat_close_input(&format);
        }
    }

    /// <summary>
    /// An ASS event reads "ReadOrder,Layer,Style,Name,MarginL,MarginR,MarginV,Effect,Text"; only the
    /// text is kept, without override tags and with \N as line breaks.
    /// </summary>
    internal static string? AssText(string? ass)
    {
        if (ass is null) return null;
        // Steps past eight commas to skip the eight leading fields, so "0,0,Default,,0,0,0,,Hello,
        // world" leaves "Hello, world" and commas inside the text survive; with fewer than eight
        // commas at becomes -1 and the whole string is kept.
        var at = 0;
        for (var field = 0; field < 8 && at >= 0; field++)
            at = ass.IndexOf(',', at) is var comma and >= 0 ? comma + 1 : -1;
        var text = at >= 0 ? ass[at..] : ass;
        // Every {...} override block is removed, then \N and \n become real line breaks, so
        // "{\i1}Hi\Nthere" becomes "Hi", a newline, then "there".
        return OverrideTags().Replace(text, string.Empty).Replace("\\N", "\n").Replace("\\n", "\n");
    }

    /// <summary>
    /// A block ends at its first closing brace, so adjacent tags such as "{\b1}{\i1}" are removed
    /// as two matches.
    /// </summary>
    [GeneratedRegex(@"\{[^}]*\}")]
    private static partial Regex OverrideTags();

    private static void Check(int result, string operation)
    {
        if (result < 0)
            throw new InvalidOperationException($"{operation} failed ({result}).");
    }
}
