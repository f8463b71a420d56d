/*
 * Decodes the compressed audio packets that Demuxer queues on one background task, and raises
 * AudioFrameDecoded with the bytes ResampleFrame returns for each decoded frame. The constructor
 * reads the audio stream's time base and calls InitSwr only when the demuxer has an audio codec
 * context. Start then launches the loop, which takes packets from the demuxer's shared queue,
 * feeds the codec and frees each packet it took. Every decoded frame also advances
 * CurrentAudioClock, the end time in seconds of the newest frame.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using FFmpeg.AutoGen;
using CallaVia.Studio.MediaPlayer.FFmpeg.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg
{
    public partial class AudioDecoder : IDisposable, IAudioDecoder
    {
        public event Action<byte[]>? AudioFrameDecoded;

        private readonly Demuxer _demuxer;
        private readonly BlockingCollection<nint> _packets;
        private Task? _task;
        private CancellationTokenSource? _cts;
        private bool _disposed;

        private unsafe SwrContext* _swrCtx = null;
        private double _audioClock = 0.0;
        private double _audioTimeBase = 1.0;
        /// <summary>
        /// Running sample count, used only when frames carry no pts.
        /// </summary>
        private long _totalDecodedSamples = 0;

        public double CurrentAudioClock => _audioClock;


        public unsafe AudioDecoder(Demuxer demuxer)
        {
            _demuxer = demuxer;
            _packets = demuxer.AudioPackets;

            if (_demuxer.AudioCodecCtx != null)
            {
                var stream = _demuxer.FormatContext->streams[_demuxer.AudioStreamIndex];
                _audioTimeBase = ffmpeg.av_q2d(stream->time_base);

                InitSwr(_demuxer.AudioCodecCtx);
            }
        }


        public void Start()
        {

            _cts = new CancellationTokenSource();
            _task = Task.Run(() => DecodeLoop(_cts.Token));
        }

        public void Stop()
        {
            if (_cts == null) return;
            _cts.Cancel();
            // The wait is capped at one second. Dispose waits for the loop to end before freeing
            // the resampler.
            try { _task?.Wait(TimeSpan.FromSeconds(1)); } catch { }
        }

        private unsafe void DecodeLoop(CancellationToken token)
        {
            var frame = ffmpeg.av_frame_alloc();

            // IsCompleted becomes true only after the demuxer calls CompleteAdding and the queue
            // is empty, so packets still queued at the end of input are decoded.
            while (!_packets.IsCompleted && !token.IsCancellationRequested)
            {
                nint packetPtr;
                try
                {
                    packetPtr = _packets.Take(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Take also throws InvalidOperationException when adding completes while it
                    // waits, and that ends the loop too.
                    break;
                }

                var packet = (AVPacket*)packetPtr;

                DecodePacket(packet, frame);

                // Each queued packet is a separate allocation handed over by the demuxer, so the
                // loop frees it after decoding.
                ffmpeg.av_packet_free(&packet);
            }

            ffmpeg.av_frame_free(&frame);
        }

        private unsafe void DecodePacket(AVPacket* packet, AVFrame* frame)
        {
            var codecCtx = _demuxer.AudioCodecCtx;
            if (codecCtx == null) return;

            int ret = ffmpeg.avcodec_send_packet(codecCtx, packet);

            if (ret < 0) return;

            while (true)
            {
                ret = ffmpeg.avcodec_receive_frame(codecCtx, frame);

                // EAGAIN means the codec needs another packet before it can output more; EOF and
                // other errors also stop draining.
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF || ret < 0)
                    break;

                UpdateAudioClock(frame);

                var bytes = ResampleFrame(frame);
                if (bytes != null && bytes.Length > 0)
                {
                    AudioFrameDecoded?.Invoke(bytes);
                }

                // Releases the frame's buffers so the same AVFrame can receive the next output.
                ffmpeg.av_frame_unref(frame);
            }
        }

        private unsafe void UpdateAudioClock(AVFrame* frame)
        {
            if (frame->pts != ffmpeg.AV_NOPTS_VALUE)
            {
                // Example: pts 88200 with a 1/44100 time base is 2.0 s; a 1024-sample frame at
                // 44100 Hz adds about 0.0232 s, so the clock reads 2.0232.
                double pts = frame->pts * _audioTimeBase;
                double duration = (double)frame->nb_samples / _demuxer.AudioCodecCtx->sample_rate;
                _audioClock = pts + duration;
                _totalDecodedSamples = frame->pts + frame->nb_samples;
            }
            else
            {
                _totalDecodedSamples += frame->nb_samples;
                // Without a pts, the count continues from the last pts plus that frame's samples;
                // e.g. 88200 + 1024 + 1024 samples at 44100 Hz gives about 2.0464 s.
                _audioClock = (double)_totalDecodedSamples / _demuxer.AudioCodecCtx->sample_rate;
            }
        }

        public unsafe void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            Stop();
            // Unlike Stop, this waits with no time limit.
            try { _task?.Wait(); } catch { }

            if (_swrCtx != null)
            {
                var tmp = _swrCtx;
                ffmpeg.swr_free(&tmp);
                _swrCtx = null;
            }

            _packets?.Dispose();
        }
    }
}
