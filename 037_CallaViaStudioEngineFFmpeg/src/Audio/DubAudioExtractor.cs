/*
 * Extracts a dub audio track from a video into a 16 kHz mono float WAV by resampling decoded audio
 * and feeding it through an encoder and muxer. ExtractToWavAsync checks the input and runs
 * ExtractCore on the thread pool. The helpers share one EncodeState passed by ref.
 * ResampleAndEncode converts each input chunk into the reusable encoder frame and encodes it.
 * DrainResampler flushes samples still buffered in the resampler. Each encoded frame is drained
 * into the muxer straight away, and timestamps come from a running output sample counter.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.FFmpeg.Audio;

public sealed partial class DubAudioExtractor : IDubAudioExtractor
{
    private const int OutSampleRate = 16000;
    private const int OutChannels = 1;
    private const AVSampleFormat OutSampleFormat = AVSampleFormat.AV_SAMPLE_FMT_FLT;

    /// <summary>
    /// A missing input file yields false without starting any work. The token is also passed to
    /// Task.Run, so a token already cancelled keeps ExtractCore from starting.
    /// </summary>
    public Task<bool> ExtractToWavAsync(string inputVideoPath, string outputWavPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(inputVideoPath))
            return Task.FromResult(false);

        return Task.Run(() => ExtractCore(inputVideoPath, outputWavPath, cancellationToken), cancellationToken);
    }

    private static unsafe void ResampleAndEncode(ref EncodeState s, byte** inData, int inSamples)
    {
        // Worst-case output count, rounded up, for the resampler's pending delay plus this chunk.
        // For example, 1024 samples at 48 kHz with no delay gives 1024*16000/48000 = 341.33, so
        // 342.
        int capacity = (int)ffmpeg.av_rescale_rnd(
            ffmpeg.swr_get_delay(s.Swr, s.InSampleRate) + inSamples,
            OutSampleRate, s.InSampleRate, AVRounding.AV_ROUND_UP);
        if (capacity <= 0) return;
        EnsureEncFrame(ref s, capacity);

        // The previous call left nb_samples at its actual output count. It is reset to the full
        // capacity so that a reallocation by av_frame_make_writable, when the encoder still holds
        // the buffer, gets a buffer of the full size.
        s.EncFrame->nb_samples = s.EncFrameCapacity;
        ffmpeg.av_frame_make_writable(s.EncFrame);
        byte* outDst = s.EncFrame->data[0];
        int outSamples = ffmpeg.swr_convert(
            s.Swr, &outDst, s.EncFrameCapacity, inData, inSamples);
        // Zero output is normal while the resampler is still filling its filter history, so
        // nothing is encoded.
        if (outSamples <= 0) return;

        s.EncFrame->nb_samples = outSamples;
        // pts counts output samples, so consecutive frames get contiguous timestamps, such as 0,
        // 342, 683.
        s.EncFrame->pts = s.NextPts;
        s.NextPts += outSamples;
        s.SamplesWritten += outSamples;
        EncodeFrame(ref s);
    }

    private static unsafe void DrainResampler(ref EncodeState s)
    {
        while (true)
        {
            // The delay is queried in the output sample rate, so rescaling 16000 to 16000 only
            // applies the round-up.
            int capacity = (int)ffmpeg.av_rescale_rnd(
                ffmpeg.swr_get_delay(s.Swr, OutSampleRate),
                OutSampleRate, OutSampleRate, AVRounding.AV_ROUND_UP);
            // When no delay is reported, a one-second frame (16000 samples) is still offered to
            // flush anything left.
            if (capacity <= 0) capacity = OutSampleRate;
            EnsureEncFrame(ref s, capacity);

            s.EncFrame->nb_samples = s.EncFrameCapacity;
            ffmpeg.av_frame_make_writable(s.EncFrame);
            byte* outDst = s.EncFrame->data[0];
            // Null input with a count of zero asks swr_convert to flush. The loop ends once it
            // returns no more samples.
            int outSamples = ffmpeg.swr_convert(s.Swr, &outDst, s.EncFrameCapacity, null, 0);
            if (outSamples <= 0) break;

            s.EncFrame->nb_samples = outSamples;
            s.EncFrame->pts = s.NextPts;
            s.NextPts += outSamples;
            s.SamplesWritten += outSamples;
            EncodeFrame(ref s);
        }
    }

    /// <summary>
    /// The frame buffer only grows. It is reallocated just when a larger count is needed, and the
    /// capacity is recorded only after av_frame_get_buffer succeeds.
    /// </summary>
    private static unsafe void EnsureEncFrame(ref EncodeState s, int needed)
    {
        if (s.EncFrameCapacity >= needed) return;

        ffmpeg.av_frame_unref(s.EncFrame);
        s.EncFrame->format = (int)OutSampleFormat;
        s.EncFrame->sample_rate = OutSampleRate;
        AVChannelLayout mono = default;
        ffmpeg.av_channel_layout_default(&mono, OutChannels);
        s.EncFrame->ch_layout = mono;
        s.EncFrame->nb_samples = needed;
        int result = ffmpeg.av_frame_get_buffer(s.EncFrame, 0);
        if (result < 0)
            throw new InvalidOperationException($"av_frame_get_buffer failed: {result}");
        s.EncFrameCapacity = needed;
    }

    private static unsafe void EncodeFrame(ref EncodeState s)
    {
        int result = ffmpeg.avcodec_send_frame(s.EncCtx, s.EncFrame);
        // When the encoder refuses the frame, nothing is drained for it and its samples are not
        // written.
        if (result < 0) return;

        DrainEncoder(s.OutCtx, s.EncCtx, s.EncPkt, s.OutStream);
    }

    private static unsafe void DrainEncoder(
        AVFormatContext* outCtx, AVCodecContext* encCtx, AVPacket* encPkt, AVStream* outStream)
    {
        // Pulls every packet the encoder has ready. Timestamps are moved from the encoder time
        // base to the stream's, and the packet is unreferenced after writing so it can be reused.
        while (ffmpeg.avcodec_receive_packet(encCtx, encPkt) >= 0)
        {
            ffmpeg.av_packet_rescale_ts(encPkt, encCtx->time_base, outStream->time_base);
            encPkt->stream_index = outStream->index;
            ffmpeg.av_interleaved_write_frame(outCtx, encPkt);
            ffmpeg.av_packet_unref(encPkt);
        }
    }

    /// <summary>
    /// Turns an FFmpeg error code into text with a 1 KiB stack buffer. If no string comes back, it
    /// falls back to "error N".
    /// </summary>
    private static unsafe string AvError(int error)
    {
        const int bufferSize = 1024;
        byte* buffer = stackalloc byte[bufferSize];
        ffmpeg.av_strerror(error, buffer, (ulong)bufferSize);
        return Marshal.PtrToStringAnsi((nint)buffer) ?? $"error {error}";
    }

    /// <summary>
    /// Stack-only shared state for one extraction. It is passed by ref so that updates to NextPts,
    /// SamplesWritten and EncFrameCapacity carry across calls.
    /// </summary>
    private ref struct EncodeState
    {
        public unsafe AVFormatContext* OutCtx;
        public unsafe AVCodecContext* EncCtx;
        public unsafe AVFrame* EncFrame;
        public unsafe AVPacket* EncPkt;
        public unsafe SwrContext* Swr;
        public unsafe AVStream* OutStream;
        public int InSampleRate;
        public int EncFrameCapacity;
        public long NextPts;
        public long SamplesWritten;
    }
}
