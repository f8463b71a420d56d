/*
 * Builds a dubbed copy of a source video. MuxAsync checks that both inputs exist and runs Mux on a
 * worker thread; any failure other than cancellation becomes a logged warning, a deleted output
 * and a false result. Mux lays out the output streams in a fixed order: every video stream copied,
 * then the dub encoded to AAC, then every source audio stream copied. Streams of other types are
 * dropped. It writes the header, copies video and original-audio packets in one pass, and only
 * then transcodes the dub into its stream before writing the trailer.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>
/// Writes the source video with the dub as its first, default audio track (AAC, target language)
/// and the original audio after it (copied, source language).
/// </summary>
public sealed class DubbingMuxService : IDubbingMuxService
{
    /// <summary>
    /// The dub is resampled to 48 kHz stereo planar float, which is the layout the AAC encoder is
    /// opened with, at a 192 kbit/s target.
    /// </summary>
    private const int DubSampleRate = 48_000;
    private const int DubBitrate = 192_000;

    public Task<bool> MuxAsync(DubbingMuxRequest request, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A missing input returns false without starting the worker or touching the output path.
        if (!File.Exists(request.SourceVideoPath) || !File.Exists(request.DubAudioPath)) return Task.FromResult(false);
        return Task.Run(() =>
        {
            try
            {
                Mux(request, progress, cancellationToken);
                progress?.Report(1);
                return true;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                DiagnosticsLogger.Warn(nameof(DubbingMuxService), $"Dub mux of '{request.SourceVideoPath}' failed: {error.Message}");
                // Only non-cancellation failures remove the partial output; a cancelled mux
                // propagates and leaves whatever was written on disk.
                try { File.Delete(request.OutputPath); } catch (IOException) { }
                return false;
            }
        }, cancellationToken);
    }

    private static unsafe void Mux(DubbingMuxRequest request, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        using var file = FfmpegMediaFile.Open(request.SourceVideoPath);
        file.CreateOutput(request.OutputPath);
        int count = (int)file.Input->nb_streams;
        // map[i] is the output stream index for input stream i, or -1 when its packets are
        // dropped; video is copied first, so it takes the lowest output indices.
        var map = new int[count];
        AVStream* dubStream = null;
        for (int i = 0; i < count; i++)
        {
            AVStream* input = file.Input->streams[i];
            map[i] = -1;
            if (input->codecpar->codec_type != AVMediaType.AVMEDIA_TYPE_VIDEO) continue;
            map[i] = file.CopyStream(input)->index;
        }
        using var dub = new FfmpegAudioTranscoder(request.DubAudioPath, "aresample=" + DubSampleRate + ",aformat=sample_fmts=fltp:channel_layouts=stereo");
        // The dub stream is added after all video streams and before the originals, so it is the
        // first audio track and the only one marked default; the originals have their disposition
        // cleared below.
        dubStream = dub.AddEncodedStream(file.Output, AVCodecID.AV_CODEC_ID_AAC, DubSampleRate, DubBitrate);
        ffmpeg.av_dict_set(&dubStream->metadata, "language", request.TargetLanguage, 0);
        dubStream->disposition = ffmpeg.AV_DISPOSITION_DEFAULT;
        for (int i = 0; i < count; i++)
        {
            AVStream* input = file.Input->streams[i];
            if (input->codecpar->codec_type != AVMediaType.AVMEDIA_TYPE_AUDIO) continue;
            AVStream* original = file.CopyStream(input, request.SourceLanguage);
            original->disposition = 0;
            map[i] = original->index;
        }
        // The header can only be written once every stream exists, and the dub stream's parameters
        // already come from its opened encoder.
        file.WriteHeader(request.OutputPath);
        AVPacket* packet = ffmpeg.av_packet_alloc();
        try
        {
            while (ffmpeg.av_read_frame(file.Input, packet) >= 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int index = packet->stream_index;
                if (map[index] < 0) { ffmpeg.av_packet_unref(packet); continue; }
                AVStream* input = file.Input->streams[index];
                AVStream* output = file.Output->streams[map[index]];
                // The copy pass reports at most 0.5; the dub transcode reports nothing, and the
                // final 1 comes from MuxAsync on success.
                progress?.Report(file.Progress(packet, input) * 0.5);
                // Timestamps move from the input stream's time base to the output stream's, which
                // the muxer may have adjusted when writing the header. The byte position is reset
                // because it does not carry over to another file.
                ffmpeg.av_packet_rescale_ts(packet, input->time_base, output->time_base);
                packet->stream_index = map[index];
                packet->pos = -1;
                FfmpegMediaFile.Check(ffmpeg.av_interleaved_write_frame(file.Output, packet), "av_interleaved_write_frame");
            }
        }
        finally
        {
            ffmpeg.av_packet_free(&packet);
        }
        // Dub packets reach the muxer only after every copied packet has been handed over; the
        // trailer follows once the dub encoder has been drained.
        dub.Transcode(file.Output, dubStream, cancellationToken);
        file.WriteTrailer();
    }
}
