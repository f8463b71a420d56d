/*
 * Drives FFmpeg's send/receive decode API for a single packet. Process sends the packet and, when
 * the decoder is full, drains output and retries the send once. Receive then pulls frames until
 * the decoder asks for input or reaches end of stream. The optional recovery callback is polled
 * after each FFmpeg call, so a caller can abandon decoding partway through a packet.
 */
using FFmpeg.AutoGen;

using CallaVia.Studio.Shared;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Sends one packet to an FFmpeg decoder and hands every frame it produces to a consumer.
/// </summary>
/// <remarks>
/// A null packet starts the terminal drain; the decoder must then not ask for more input.
/// </remarks>
internal static class FfmpegDecoderPump
{
    /// <summary>
    /// Returns NeedsInput when the decoder wants more data, Drained once it reports end of stream,
    /// or RecoveryRequired when the callback fires. FFmpeg results other than EAGAIN and EOF throw.
    /// </summary>
    internal static unsafe DecoderPumpResult Process(
        AVCodecContext* codec,
        AVPacket* packet,
        AVFrame* frame,
        DecodedFrameConsumer consume,
        CancellationToken cancellationToken,
        DecoderRecoveryRequested? recoveryRequested = null)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An empty packet is not sent to the decoder; the caller supplies more input instead.
        if (packet is not null && packet->size == 0)
        {
            return DecoderPumpResult.NeedsInput;
        }

        int sendResult = ffmpeg.avcodec_send_packet(codec, packet);
        // The callback is checked before the send result, so a recovery request takes precedence
        // over any error the send reported.
        if (recoveryRequested is not null && recoveryRequested())
        {
            return DecoderPumpResult.RecoveryRequired;
        }
        if (sendResult == FfmpegErrorCodes.Again)
        {
            // A decoder can refuse a new packet until already decoded output is removed.
            DecoderPumpResult output = Receive(codec, frame, consume, cancellationToken, recoveryRequested);
            // Drained or NeedsInput from this early receive is ignored; only the retried send
            // decides what happens next.
            if (output == DecoderPumpResult.RecoveryRequired)
            {
                return DecoderPumpResult.RecoveryRequired;
            }
            // The send is retried only once, and a second refusal falls through to the checks
            // below.
            sendResult = ffmpeg.avcodec_send_packet(codec, packet);
            if (recoveryRequested is not null && recoveryRequested())
            {
                return DecoderPumpResult.RecoveryRequired;
            }
        }
        // EOF from send means the decoder has already been flushed, so no frames are read.
        if (sendResult == ffmpeg.AVERROR_EOF)
        {
            return DecoderPumpResult.Drained;
        }
        if (sendResult < 0)
        {
            throw new InvalidOperationException($"FFmpeg decoder rejected packet: {sendResult}.");
        }

        DecoderPumpResult result = Receive(codec, frame, consume, cancellationToken, recoveryRequested);
        // After a null packet the decoder is draining, so the receive loop should end at EOF.
        // NeedsInput here would mean waiting for input that never comes.
        if (packet is null && result == DecoderPumpResult.NeedsInput)
        {
            throw new InvalidOperationException("FFmpeg decoder returned EAGAIN after accepting terminal drain.");
        }
        return result;
    }

    private static unsafe DecoderPumpResult Receive(
        AVCodecContext* codec,
        AVFrame* frame,
        DecodedFrameConsumer consume,
        CancellationToken cancellationToken,
        DecoderRecoveryRequested? recoveryRequested)
    {
        // Loops until the decoder reports EAGAIN, EOF or an error, passing each decoded frame to
        // the consumer in output order.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = ffmpeg.avcodec_receive_frame(codec, frame);
            if (recoveryRequested is not null && recoveryRequested())
            {
                // The frame may have just been filled, so it is released before being abandoned.
                ffmpeg.av_frame_unref(frame);
                return DecoderPumpResult.RecoveryRequired;
            }
            if (read == ffmpeg.AVERROR_EOF)
            {
                return DecoderPumpResult.Drained;
            }
            if (read == FfmpegErrorCodes.Again)
            {
                return DecoderPumpResult.NeedsInput;
            }
            if (read < 0)
            {
                throw new InvalidOperationException($"FFmpeg frame decode failed: {read}.");
            }

            try
            {
                consume(frame, cancellationToken);
            }
            finally
            {
                // Releasing in finally keeps the same AVFrame reusable for the next receive, even
                // when the consumer throws. The consumer cannot rely on the frame's buffers after
                // it returns unless it took its own reference.
                ffmpeg.av_frame_unref(frame);
            }
        }
    }
}
