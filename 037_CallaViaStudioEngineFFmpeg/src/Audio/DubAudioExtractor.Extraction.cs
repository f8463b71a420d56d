/*
 * Decodes the best audio stream of a video file, resamples it and encodes it as float PCM into a
 * WAV file, logging and returning false at the first FFmpeg call that fails. Input-side objects
 * live in locals, while output-side objects are gathered in an EncodeState. That state is passed
 * by ref to ResampleAndEncode and DrainResampler, so those helpers and the finally block see the
 * same encoder, resampler, frame, packet and stream. The steps run in a fixed order: open the
 * input and decoder, build the WAV muxer and encoder, build the resampler, open the file and write
 * the header, pump packets, drain, then write the trailer.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.FFmpeg.Audio;

public sealed partial class DubAudioExtractor
{
    /// <summary>
    /// Decodes the best audio stream of the video and writes it as 16 kHz mono float WAV; false
    /// when the input has no audio, FFmpeg fails, or nothing was written.
    /// </summary>
    private static unsafe bool ExtractCore(string inputVideoPath, string outputWavPath, CancellationToken cancellationToken)
    {
        AVFormatContext* inCtx = null;
        AVCodecContext* decCtx = null;
        AVFrame* decFrame = null;
        AVPacket* inPkt = null;
        var s = new EncodeState();
        bool headerWritten = false;
        try
        {
            int result = ffmpeg.avformat_open_input(&inCtx, inputVideoPath, null, null);
            // Each early return goes through Fail, which logs and yields false, and the finally
            // block still releases whatever was allocated up to that point.
            if (result < 0) return Fail("avformat_open_input", result);
            result = ffmpeg.avformat_find_stream_info(inCtx, null);
            if (result < 0) return Fail("avformat_find_stream_info", result);
            AVCodec* decoder = null;
            int audioIndex = ffmpeg.av_find_best_stream(inCtx, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &decoder, 0);
            // A negative index means the file has no audio stream, and a null decoder means the
            // chosen stream cannot be decoded.
            if (audioIndex < 0 || decoder == null) return Fail("av_find_best_stream(audio)", audioIndex);
            decCtx = ffmpeg.avcodec_alloc_context3(decoder);
            if (decCtx == null) return Fail("avcodec_alloc_context3(decoder)", ffmpeg.AVERROR(ffmpeg.ENOMEM));
            result = ffmpeg.avcodec_parameters_to_context(decCtx, inCtx->streams[audioIndex]->codecpar);
            if (result >= 0) result = ffmpeg.avcodec_open2(decCtx, decoder, null);
            if (result < 0) return Fail("avcodec_open2(decoder)", result);
            // The decoder's rate is recorded only after avcodec_open2, when the context holds the
            // stream's real parameters.
            s.InSampleRate = decCtx->sample_rate;

            AVFormatContext* outCtx = null;
            result = ffmpeg.avformat_alloc_output_context2(&outCtx, null, "wav", outputWavPath);
            // The context is stored in the state before the result is checked, so the finally
            // block frees it even when allocation partly fails.
            s.OutCtx = outCtx;
            if (result < 0 || outCtx == null) return Fail("avformat_alloc_output_context2(wav)", result);
            AVCodec* encoder = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_PCM_F32LE);
            if (encoder == null) return Fail("avcodec_find_encoder(pcm_f32le)", ffmpeg.AVERROR_ENCODER_NOT_FOUND);
            s.EncCtx = ffmpeg.avcodec_alloc_context3(encoder);
            if (s.EncCtx == null) return Fail("avcodec_alloc_context3(encoder)", ffmpeg.AVERROR(ffmpeg.ENOMEM));
            s.EncCtx->sample_fmt = OutSampleFormat;
            s.EncCtx->sample_rate = OutSampleRate;
            // A time base of one over the output rate makes each timestamp tick equal one output
            // sample.
            s.EncCtx->time_base = new AVRational { num = 1, den = OutSampleRate };
            ffmpeg.av_channel_layout_default(&s.EncCtx->ch_layout, OutChannels);
            result = ffmpeg.avcodec_open2(s.EncCtx, encoder, null);
            if (result < 0) return Fail("avcodec_open2(encoder)", result);
            s.OutStream = ffmpeg.avformat_new_stream(outCtx, null);
            if (s.OutStream == null) return Fail("avformat_new_stream", ffmpeg.AVERROR(ffmpeg.ENOMEM));
            result = ffmpeg.avcodec_parameters_from_context(s.OutStream->codecpar, s.EncCtx);
            if (result < 0) return Fail("avcodec_parameters_from_context", result);
            s.OutStream->time_base = s.EncCtx->time_base;

            SwrContext* swr = null;
            // The resampler converts from whatever layout, format and rate the decoder produces to
            // the encoder's layout, format and rate.
            result = ffmpeg.swr_alloc_set_opts2(&swr, &s.EncCtx->ch_layout, OutSampleFormat, OutSampleRate,
                &decCtx->ch_layout, decCtx->sample_fmt, decCtx->sample_rate, 0, null);
            s.Swr = swr;
            if (result >= 0) result = ffmpeg.swr_init(s.Swr);
            if (result < 0) return Fail("swr_init", result);

            // The WAV muxer writes through outCtx->pb, so the file must be opened before the
            // header is written.
            result = ffmpeg.avio_open(&outCtx->pb, outputWavPath, ffmpeg.AVIO_FLAG_WRITE);
            if (result < 0) return Fail("avio_open", result);
            result = ffmpeg.avformat_write_header(outCtx, null);
            if (result < 0) return Fail("avformat_write_header", result);
            // From here on the finally block writes a trailer if the method leaves early, so a
            // cancelled or failed run still ends with a finalized WAV.
            headerWritten = true;

            s.EncFrame = ffmpeg.av_frame_alloc();
            s.EncPkt = ffmpeg.av_packet_alloc();
            decFrame = ffmpeg.av_frame_alloc();
            inPkt = ffmpeg.av_packet_alloc();
            if (s.EncFrame == null || s.EncPkt == null || decFrame == null || inPkt == null)
                return Fail("av_frame_alloc", ffmpeg.AVERROR(ffmpeg.ENOMEM));

            while (ffmpeg.av_read_frame(inCtx, inPkt) >= 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Packets from other streams are skipped, and a packet the decoder rejects is
                // dropped without ending the loop; each accepted packet may yield several frames.
                if (inPkt->stream_index == audioIndex && ffmpeg.avcodec_send_packet(decCtx, inPkt) >= 0)
                    while (ffmpeg.avcodec_receive_frame(decCtx, decFrame) >= 0)
                        ResampleAndEncode(ref s, decFrame->extended_data, decFrame->nb_samples);
                // Every packet is unreferenced, whether or not it was audio, so the next
                // av_read_frame starts from an empty packet.
                ffmpeg.av_packet_unref(inPkt);
            }
            // Drain the decoder, the resampler and then the encoder, in that order.
            ffmpeg.avcodec_send_packet(decCtx, null);
            // The null packet puts the decoder into draining mode, and its last frames must pass
            // through the resampler before the resampler's buffered samples are flushed; both must
            // reach the encoder before the encoder itself is flushed.
            while (ffmpeg.avcodec_receive_frame(decCtx, decFrame) >= 0)
                ResampleAndEncode(ref s, decFrame->extended_data, decFrame->nb_samples);
            DrainResampler(ref s);
            ffmpeg.avcodec_send_frame(s.EncCtx, null);
            DrainEncoder(s.OutCtx, s.EncCtx, s.EncPkt, s.OutStream);
            result = ffmpeg.av_write_trailer(outCtx);
            // The flag is cleared before the result is checked, so the finally block never writes
            // the trailer a second time.
            headerWritten = false;
            if (result < 0) return Fail("av_write_trailer", result);
            // A run that completed but produced no samples still reports false.
            return s.SamplesWritten > 0;
        }
        finally
        {
            if (headerWritten) ffmpeg.av_write_trailer(s.OutCtx);
            ffmpeg.av_packet_free(&inPkt);
            ffmpeg.av_frame_free(&decFrame);
            ffmpeg.avcodec_free_context(&decCtx);
            ffmpeg.avformat_close_input(&inCtx);
            AVPacket* encPkt = s.EncPkt;
            ffmpeg.av_packet_free(&encPkt);
            AVFrame* encFrame = s.EncFrame;
            ffmpeg.av_frame_free(&encFrame);
            SwrContext* swr = s.Swr;
            ffmpeg.swr_free(&swr);
            AVCodecContext* encCtx = s.EncCtx;
            ffmpeg.avcodec_free_context(&encCtx);
            if (s.OutCtx != null)
            {
                // avio_closep closes the output file and nulls pb before the muxer context itself
                // is freed.
                if (s.OutCtx->pb != null) ffmpeg.avio_closep(&s.OutCtx->pb);
                ffmpeg.avformat_free_context(s.OutCtx);
            }
        }
    }

    /// <summary>
    /// Logs the failing call with FFmpeg's error text and returns false, so a caller can write
    /// return Fail(...) as a single failure step.
    /// </summary>
    private static bool Fail(string operation, int error)
    {
        DiagnosticsLogger.Warn(nameof(DubAudioExtractor), $"{operation} failed: {AvError(error)}");
        return false;
    }
}
