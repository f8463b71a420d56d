/*
 * Decodes audio packets from the demuxer on a background task and raises AudioFrameDecoded with
 * each converted PCM block. Packets are native AVPacket pointers taken from the demuxer's
 * AudioPackets collection. Each packet is sent to the demuxer's audio codec context, and every
 * frame it yields is passed through ConvertForSDL2 using the SwrContext set up by InitSwr. The
 * packet is freed afterwards. Stop cancels the task and waits up to one second, while Dispose
 * waits without a limit and then frees the resampler.
 */
using FFmpeg.AutoGen;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.MediaPlayer.FFmpeg.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg
{
    public unsafe partial class SDL2AudioDecoder : IDisposable, IAudioDecoder

    {
        private readonly Demuxer _demuxer;
        private readonly BlockingCollection<IntPtr> _packets;

        private Task _task;
        private CancellationTokenSource _cts;
        private bool _disposed;

        // SwrContext used to convert decoded audio for SDL2 output
        private SwrContext* _swrCtx = null;

        public event Action<byte[]> AudioFrameDecoded;

        public SDL2AudioDecoder(Demuxer demuxer)
        {
            _demuxer = demuxer;
            _packets = demuxer.AudioPackets;

            // InitSwr runs only when the demuxer has an audio codec context; otherwise
            // DecodePacket returns early for every packet.
            if (_demuxer.AudioCodecCtx != null)
            {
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
            _cts?.Cancel();
            try
            {
                _task?.Wait(TimeSpan.FromSeconds(1));
            }
            catch
            {
            }
        }

        private void DecodeLoop(CancellationToken token)
        {
            // One AVFrame is allocated per run of the loop, reused for every packet, and freed
            // when the loop exits.
            AVFrame* frame = ffmpeg.av_frame_alloc();

            while (!_packets.IsCompleted && !token.IsCancellationRequested)
            {
                try
                {
                    // Take blocks until a packet arrives or the token is cancelled; cancellation
                    // surfaces as OperationCanceledException and ends the loop.
                    AVPacket* packet = (AVPacket*)_packets.Take(token);
                    DecodePacket(packet, frame);
                    ffmpeg.av_packet_free(&packet);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Any other exception also ends decoding, for example Take on a collection
                    // that is completed while waiting.
                    break;
                }
            }

            ffmpeg.av_frame_free(&frame);
        }

        private void DecodePacket(AVPacket* packet, AVFrame* frame)
        {
            AVCodecContext* codecCtx = _demuxer.AudioCodecCtx;
            if (codecCtx == null)
                return;

            // When the packet is rejected nothing is decoded, but the caller still frees the
            // packet.
            int ret = ffmpeg.avcodec_send_packet(codecCtx, packet);
            if (ret < 0)
                return;

            while (true)
            {
                ret = ffmpeg.avcodec_receive_frame(codecCtx, frame);
                // The last test covers the first two, so any negative code ends draining; EAGAIN
                // means the decoder needs another packet first.
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF || ret < 0)
                    break;

                byte[] pcm = ConvertForSDL2(frame);
                if (pcm != null && pcm.Length != 0)
                {
                    // Handlers run synchronously on the decode task. A handler that blocks, as
                    // SDL2AudioPlayer.EnqueueSamples does when its ring is full, therefore also
                    // holds back decoding.
                    AudioFrameDecoded?.Invoke(pcm);
                }

                // Unref releases the frame's data so the same AVFrame can receive the next output.
                ffmpeg.av_frame_unref(frame);
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            Stop();
            try
            {
                _task?.Wait();
            }
            catch
            {
            }

            if (_swrCtx != null)
            {
                SwrContext* swrCtx = _swrCtx;
                // swr_free takes the pointer's address and nulls that copy, which is why a local
                // temporary is used before clearing the field.
                ffmpeg.swr_free(&swrCtx);
                _swrCtx = null;
            }
        }
    }
}
