/*
 * RemuxAsync checks the paths and runs Remux on a worker thread. Any failure deletes the partial
 * output; failures other than cancellation are logged and return false, while cancellation is
 * rethrown. The source is deleted only after success, when the options ask for it. Remux copies
 * video, audio and subtitle streams and drops the rest. It rejects audio whose padding or
 * per-packet skip-sample data the trim policy says would be lost, and, when retiming, passes AAC
 * and ALAC packets through a presentation-timing object. After the output is closed, tracks found
 * to start late get an edit written by Mp4AudioDelayEditor.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>
/// Copies the audio, video and subtitle streams of a recording into another container (MKV to
/// MP4 after a stop). AAC priming must survive: MP4 output either keeps the muxer's priming edit
/// or, with presentation timing, retimes AAC onto a continuous grid and delays late tracks with
/// an empty edit.
/// </summary>
public sealed class MediaRemuxService : IMediaRemuxService
{
    public Task<bool> RemuxAsync(string inputPath, string outputPath, MediaRemuxOptions options,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        return Task.Run(() =>
        {
            try
            {
                Remux(inputPath, outputPath, options.UseAacPresentationTiming, progress, cancellationToken);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                DiagnosticsLogger.Warn(nameof(MediaRemuxService), $"Remux of '{inputPath}' failed: {error.Message}");
                TryDelete(outputPath);
                return false;
            }
            catch
            {
                TryDelete(outputPath);
                throw;
            }
            // The source is removed only after the whole remux has succeeded.
            if (options.DeleteSourceOnSuccess) TryDelete(inputPath);
            progress?.Report(1);
            return true;
        }, cancellationToken);
    }

    private static unsafe void Remux(string inputPath, string outputPath, bool presentationTiming,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Delays are gathered inside the using block but applied after it, because the editor
        // opens the output with FileShare.None and the muxer must have released it first.
        var delays = new List<Mp4AudioDelay>();
        using (var file = FfmpegMediaFile.Open(inputPath))
        {
            file.CreateOutput(outputPath);
            string muxer = file.MuxerName;
            // Retiming happens only when the caller asks for it and the policy accepts this muxer.
            bool retime = presentationTiming && AacRemuxTrimPolicy.SupportsPresentationTiming(muxer);
            int count = (int)file.Input->nb_streams;
            var map = new int[count];
            var timings = new Mp4AudioPresentationTiming?[count];
            for (int i = 0; i < count; i++)
            {
                AVStream* input = file.Input->streams[i];
                var type = input->codecpar->codec_type;
                map[i] = -1;
                if (type is not (AVMediaType.AVMEDIA_TYPE_VIDEO or AVMediaType.AVMEDIA_TYPE_AUDIO or AVMediaType.AVMEDIA_TYPE_SUBTITLE))
                    continue;
                if (type == AVMediaType.AVMEDIA_TYPE_AUDIO)
                {
                    // The stream's initial and trailing padding are classified before any output
                    // is written; anything other than Preserved aborts the remux.
                    var trim = AacRemuxTrimPolicy.ClassifyStream(muxer, input->codecpar->initial_padding,
                        input->codecpar->trailing_padding, retime);
                    if (trim != RemuxAudioTrimResult.Preserved)
                        throw new NotSupportedException($"Audio stream {i} cannot keep its priming in '{muxer}': {trim}.");
                    // Only AAC and ALAC get a timing object; other audio has its timestamps
                    // rescaled and nothing more.
                    if (retime && input->codecpar->codec_id is AVCodecID.AV_CODEC_ID_AAC or AVCodecID.AV_CODEC_ID_ALAC)
                        timings[i] = new Mp4AudioPresentationTiming();
                }
                map[i] = file.CopyStream(input)->index;
            }
            file.WriteHeader(outputPath);

            AVPacket* packet = ffmpeg.av_packet_alloc();
            try
            {
                // Records whether a stream has already had a packet, so the skip-sample check can
                // treat the first packet differently.
                bool[] seen = new bool[count];
                while (ffmpeg.av_read_frame(file.Input, packet) >= 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int index = packet->stream_index;
                    if (map[index] < 0) { ffmpeg.av_packet_unref(packet); continue; }
                    AVStream* input = file.Input->streams[index];
                    AVStream* output = file.Output->streams[map[index]];
                    progress?.Report(file.Progress(packet, input));
                    if (input->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO && !retime)
                    {
                        // Without retiming, skip-sample side data is checked on each audio packet.
                        // The first lookup only tests whether the data is present; the second
                        // reads its size.
                        byte* side = ffmpeg.av_packet_get_side_data(packet, AVPacketSideDataType.AV_PKT_DATA_SKIP_SAMPLES, null);
                        ulong size = 0;
                        if (side != null)
                        {
                            side = ffmpeg.av_packet_get_side_data(packet, AVPacketSideDataType.AV_PKT_DATA_SKIP_SAMPLES, &size);
                            var trim = AacRemuxTrimPolicy.ClassifySkipSamples(muxer, input->codecpar->initial_padding,
                                !seen[index], new ReadOnlySpan<byte>(side, (int)size));
                            if (trim != RemuxAudioTrimResult.Preserved)
                                throw new NotSupportedException($"Audio packet trim cannot be kept in '{muxer}': {trim}.");
                        }
                    }
                    seen[index] = true;
                    ffmpeg.av_packet_rescale_ts(packet, input->time_base, output->time_base);
                    // TryApply works on timestamps already in the output time base; a false result
                    // means the track is not on a continuous sample grid, and the remux aborts.
                    if (timings[index] is { } timing && !timing.TryApply(packet, input, output))
                        throw new InvalidDataException($"Audio stream {index} is not on a continuous sample grid.");
                    packet->stream_index = map[index];
                    // The byte position is reset because it does not carry over to the new file.
                    packet->pos = -1;
                    FfmpegMediaFile.Check(ffmpeg.av_interleaved_write_frame(file.Output, packet), "av_interleaved_write_frame");
                }
            }
            finally
            {
                ffmpeg.av_packet_free(&packet);
            }
            // The trailer is written before delays are collected, since each DelaySamples value is
            // final only after the last packet.
            file.WriteTrailer();
            for (int i = 0; i < count; i++)
            {
                // Only tracks with a positive delay need an edit; for example, output stream 1
                // becomes track 2.
                if (timings[i] is not { DelaySamples: > 0 } late) continue;
                AVStream* input = file.Input->streams[i];
                // The MP4 muxer numbers tracks from one in stream order.
                delays.Add(new Mp4AudioDelay(map[i] + 1, input->codecpar->sample_rate, late.DelaySamples,
                    input->codecpar->initial_padding));
            }
        }
        // With no late track, the file stays exactly as the muxer wrote it.
        if (delays.Count == 0) return;
        using var stream = new FileStream(outputPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        Mp4AudioDelayEditor.Apply(stream, delays);
    }

    /// <summary>
    /// Swallows only IO and access errors, so a delete that fails for those reasons never turns a
    /// result into an exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
