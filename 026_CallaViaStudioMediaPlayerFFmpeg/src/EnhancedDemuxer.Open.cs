/*
 * Opens an input with an interruptible FFmpeg context: the cancellation token and the interrupt
 * callback let blocking I/O be abandoned. After stream probing it records the best video, audio
 * and subtitle indices, the video size and frame rate, the audio format and the duration, and only
 * then publishes the context under the format lock; any failure after the open closes the context
 * first.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

public unsafe partial class EnhancedDemuxer
{
    /// <summary>
    /// Runs on the open task. Blocking I/O gives up through the interrupt callback when the open
    /// is cancelled, stopped or disposed; the context is published only once the open completed.
    /// </summary>
    private void OpenInputAndFindStreams(string uri, CancellationToken cancellationToken)
    {
        using var registration = cancellationToken.Register(RequestOpenInterruption);
        AVFormatContext* ctx = ffmpeg.avformat_alloc_context();
        if (ctx == null) throw new OutOfMemoryException("avformat_alloc_context failed");
        // Kept in a field so the marshalled callback stays reachable while FFmpeg may still call
        // it.
        _interruptDelegate = OnFfmpegInterrupt;
        ctx->interrupt_callback.callback = _interruptDelegate;

        AVDictionary* options = null;
        // Network reads time out instead of blocking forever on a silent server.
        if (IsNetworkUri(uri)) ffmpeg.av_dict_set(&options, "rw_timeout", "10000000", 0);
        // On failure FFmpeg frees the allocated context, so only the options dictionary needs
        // freeing here.
        int ret = ffmpeg.avformat_open_input(&ctx, uri, null, &options);
        ffmpeg.av_dict_free(&options);
        if (ret < 0)
        {
            // Checked first so a cancelled open surfaces as OperationCanceledException rather than
            // the generic error the interrupted call returned.
            cancellationToken.ThrowIfCancellationRequested();
            throw new InvalidOperationException($"Could not open '{uri}': {GetErrorText(ret)}");
        }

        try
        {
            ret = ffmpeg.avformat_find_stream_info(ctx, null);
            cancellationToken.ThrowIfCancellationRequested();
            if (ret < 0)
                throw new InvalidOperationException($"Could not read stream info of '{uri}': {GetErrorText(ret)}");
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposeRequested) != 0, this);

            // Math.Max turns FFmpeg's negative not-found codes into -1.
            VideoStreamIndex = Math.Max(-1, ffmpeg.av_find_best_stream(ctx, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0));
            AudioStreamIndex = Math.Max(-1, ffmpeg.av_find_best_stream(ctx, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, null, 0));
            SubtitleStreamIndex = Math.Max(-1, ffmpeg.av_find_best_stream(ctx, AVMediaType.AVMEDIA_TYPE_SUBTITLE, -1, -1, null, 0));
            if (VideoStreamIndex < 0 && AudioStreamIndex < 0)
                throw new InvalidOperationException($"'{uri}' has neither a video nor an audio stream.");

            if (VideoStreamIndex >= 0)
            {
                var stream = ctx->streams[VideoStreamIndex];
                VideoWidth = stream->codecpar->width;
                VideoHeight = stream->codecpar->height;
                // avg_frame_rate is used when its numerator is positive, else r_frame_rate; a zero
                // denominator gives 0 instead of dividing, while 30000/1001 gives about 29.97.
                var rate = stream->avg_frame_rate.num > 0 ? stream->avg_frame_rate : stream->r_frame_rate;
                VideoFps = rate.den > 0 ? ffmpeg.av_q2d(rate) : 0;
            }
            if (AudioStreamIndex >= 0)
            {
                var parameters = ctx->streams[AudioStreamIndex]->codecpar;
                AudioSampleRate = parameters->sample_rate;
                AudioChannels = parameters->ch_layout.nb_channels;
            }
            // Duration is in AV_TIME_BASE units of microseconds, so 90,000,000 becomes 90 seconds;
            // unknown or non-positive values become zero.
            Duration = ctx->duration > 0 && ctx->duration != ffmpeg.AV_NOPTS_VALUE
                ? TimeSpan.FromSeconds(ctx->duration / (double)ffmpeg.AV_TIME_BASE)
                : TimeSpan.Zero;
        }
        catch
        {
            ffmpeg.avformat_close_input(&ctx);
            throw;
        }

        // Published under the lock so readers see either no context or a fully probed one.
        using (_formatLock.EnterScope()) _formatContext = ctx;
    }
}
