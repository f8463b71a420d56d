/*
 * Reads packets from one FFmpeg input on a background task and sorts them by stream index into a
 * video queue and an audio queue that the decoders consume. Each queued value is a newly allocated
 * packet pointer that references the read packet's data, so whoever takes it must free it. When
 * reading stops, whether by end of input, a read error or cancellation, both queues are completed
 * so the consumers' loops can finish. Dispose frees the codec and format contexts that this class
 * exposes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.MediaPlayer.FFmpeg
{
    public partial class Demuxer : IDisposable
    {
        private readonly string _url;

        private unsafe AVFormatContext* _formatContext;
        private Task? _demuxTask;
        private CancellationTokenSource? _cts;

        private bool _disposed;

        public unsafe AVCodecContext* VideoCodecCtx { get; private set; }
        public unsafe AVCodecContext* AudioCodecCtx { get; private set; }
        public unsafe AVFormatContext* FormatContext => _formatContext;
        /// <summary>
        /// -1 means there is no such stream; read packets have non-negative indices, so none of
        /// them match it.
        /// </summary>
        public int VideoStreamIndex { get; private set; } = -1;
        public int AudioStreamIndex { get; private set; } = -1;

        /// <summary>
        /// The queues are unbounded, so Add never blocks the read loop.
        /// </summary>
        private readonly BlockingCollection<nint> _videoPackets = new BlockingCollection<nint>();
        private readonly BlockingCollection<nint> _audioPackets = new BlockingCollection<nint>();

        public BlockingCollection<nint> VideoPackets => _videoPackets;
        public BlockingCollection<nint> AudioPackets => _audioPackets;

        public Demuxer(string url)
        {
            _url = url ?? throw new ArgumentNullException(nameof(url));
            ffmpeg.avdevice_register_all();

            OpenInputAndFindStreams();
        }

        public void StartReading()
        {
            _cts = new CancellationTokenSource();
            _demuxTask = Task.Run(() => DemuxLoop(_cts.Token));
        }

        private unsafe void DemuxLoop(CancellationToken token)
        {
            var packet = ffmpeg.av_packet_alloc();

            while (!token.IsCancellationRequested)
            {
                int ret = ffmpeg.av_read_frame(_formatContext, packet);

                if (ret == ffmpeg.AVERROR_EOF)
                {
                    break;
                }

                if (ret < 0)
                {
                    if (ret != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    {
                        break;
                    }
                    // temporary EAGAIN; small sleep to avoid busy-loop
                    Thread.Sleep(10);
                    // Only EAGAIN is retried. Any other read error ends the loop like EOF.
                    continue;
                }

                // Route packet to appropriate blocking collection
                if (packet->stream_index == VideoStreamIndex)
                {
                    var newPkt = ClonePacket(packet);
                    _videoPackets.Add(newPkt);
                }
                else if (packet->stream_index == AudioStreamIndex)
                {
                    var newPkt = ClonePacket(packet);
                    _audioPackets.Add(newPkt);
                }

                // av_read_frame fills the same packet on each pass, so its reference is dropped
                // here, after any clone has taken its own.
                ffmpeg.av_packet_unref(packet);
            }

            // Completing adding makes a waiting Take fail, and makes IsCompleted true once the
            // queue empties.
            _videoPackets.CompleteAdding();
            _audioPackets.CompleteAdding();

            ffmpeg.av_packet_free(&packet);
        }

        public void StopReading()
        {
            if (_cts == null) return;
            _cts.Cancel();
            // Waits with no time limit for the loop to exit, so av_read_frame is no longer using
            // the format context when Dispose frees it.
            try { _demuxTask?.Wait(); } catch { }
        }

        private unsafe nint ClonePacket(AVPacket* src)
        {
            var dst = ffmpeg.av_packet_alloc();
            // av_packet_ref shares the source's data buffer through its reference count, so the
            // clone stays valid after the source is unreferenced.
            ffmpeg.av_packet_ref(dst, src);
            return (nint)dst;
        }

        public unsafe void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            StopReading();


            if (VideoCodecCtx != null)
            {
                var tmp = VideoCodecCtx;
                ffmpeg.avcodec_free_context(&tmp);
                VideoCodecCtx = null;
            }
            if (AudioCodecCtx != null)
            {
                var tmp = AudioCodecCtx;
                ffmpeg.avcodec_free_context(&tmp);
                AudioCodecCtx = null;
            }

            if (_formatContext != null)
            {
                var tmp = _formatContext;
                ffmpeg.avformat_close_input(&tmp);
                _formatContext = null;
            }


        }

        /// <summary>
        /// Turns an FFmpeg error code into text, using a 1024-byte stack buffer.
        /// </summary>
        private unsafe string GetErrorText(int err)
        {
            byte* buf = stackalloc byte[1024];
            ffmpeg.av_strerror(err, buf, 1024);
            return Marshal.PtrToStringAnsi((nint)buf)!;
        }
    }
}
