using FFmpeg.AutoGen;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Lib.Sources
{
    /// <summary>
    /// The Demuxer class opens the input via FFmpeg, finds the video and audio streams,
    /// opens codecs for each, runs a demux loop that fills its own BlockingCollections
    /// of AVPacket*, and exposes:
    ///   - VideoCodecCtx, AudioCodecCtx
    ///   - VideoPackets, AudioPackets
    ///   - StartReading() / StopReading()
    /// </summary>
    public unsafe partial class Demuxer : IDisposable
    {
        /// <summary>
        /// Demux loop fills two queues of cloned AVPacket pointers; every packet taken from either
        /// queue must be freed by whoever takes it.
        /// </summary>
        private readonly string _url;
        private AVFormatContext* _formatContext;

        // Streams & codec contexts:
        public int VideoStreamIndex { get; private set; } = -1;
        public int AudioStreamIndex { get; private set; } = -1;
        public AVCodecContext* VideoCodecCtx { get; private set; }
        public AVCodecContext* AudioCodecCtx { get; private set; }

        // Internal buckets that hold raw AVPackets (by IntPtr):
        private readonly BlockingCollection<IntPtr> _videoPackets = new BlockingCollection<IntPtr>();
        private readonly BlockingCollection<IntPtr> _audioPackets = new BlockingCollection<IntPtr>();

        /// <summary>
        /// Raw pointer exposed for callers; it becomes invalid after Dispose.
        /// </summary>
        public AVFormatContext* FormatContext => _formatContext;
        public BlockingCollection<IntPtr> VideoPackets => _videoPackets;
        public BlockingCollection<IntPtr> AudioPackets => _audioPackets;

        // Background reading task & cancellation:
        private Task _demuxTask;
        private CancellationTokenSource _cts;
        private bool _disposed;

        /// <summary>
        /// Opens the input URL (file, RTSP, etc.), finds video/audio streams,
        /// allocates codec contexts, and opens them.  Does not start reading yet.
        /// </summary>
        public Demuxer(string url)
        {
            _url = url ?? throw new ArgumentNullException(nameof(url));

            // Just in case we need any special device registration:
            ffmpeg.avdevice_register_all();

            // Constructor fills the stream indices and codec contexts; a missing stream keeps
            // index -1, which no packet's stream_index can equal.
            OpenInputAndFindStreams();
        }

        /// <summary>
        /// Begins a background thread that reads packets with av_read_frame,
        /// clones each into AVPackets, and enqueues them into VideoPackets or AudioPackets.
        /// </summary>
        public void StartReading()
        {
            // A second call replaces the token source and task without stopping the running loop,
            // so call this once per Demuxer.
            _cts = new CancellationTokenSource();
            _demuxTask = Task.Run(() => DemuxLoop(_cts.Token));
        }

        private void DemuxLoop(CancellationToken token)
        {
            AVPacket* pkt = ffmpeg.av_packet_alloc();

            while (!token.IsCancellationRequested)
            {
                // The packet is reused on every pass: each one is referenced into a copy and then
                // unreferenced at the end of the loop.
                int ret = ffmpeg.av_read_frame(_formatContext, pkt);
                if (ret == ffmpeg.AVERROR_EOF)
                {
                    // No more data from this input. End.
                    break;
                }
                // Any non-EOF error retries every 10 ms with no limit, so a broken input keeps
                // this loop running until StopReading is called.
                if (ret < 0)
                {
                    // Possibly transient read glitch; just continue
                    Thread.Sleep(10);
                    continue;
                }

                if (pkt->stream_index == VideoStreamIndex)
                {
                    // Clone:
                    IntPtr pCopy = ClonePacket(pkt);
                    // BlockingCollection has no bound here, so packets pile up in memory if nobody
                    // consumes them.
                    _videoPackets.Add(pCopy);
                }
                else if (pkt->stream_index == AudioStreamIndex)
                {
                    IntPtr pCopy = ClonePacket(pkt);
                    _audioPackets.Add(pCopy);
                }

                ffmpeg.av_packet_unref(pkt);
            }

            // Signal no more data
            _videoPackets.CompleteAdding();
            _audioPackets.CompleteAdding();

            ffmpeg.av_packet_free(&pkt);
        }

        /// <summary>
        /// Stops the background read thread, waits for it to end.
        /// Any leftover packets remain in the queues until you free them or dispose.
        /// </summary>
        public void StopReading()
        {
            // A no-op before StartReading has been called.
            if (_cts == null) return;

            _cts.Cancel();
            try
            {
                // Waits until the current av_read_frame returns, so a blocking network read delays
                // the stop.
                _demuxTask?.Wait();
            }
            catch { /* ignore if canceled */ }
        }

        /// <summary>
        /// Clones the contents of pkt into a new AVPacket and returns the pointer.
        /// The consumer is responsible for calling av_packet_free(&…) on that returned pointer.
        /// </summary>
        private IntPtr ClonePacket(AVPacket* src)
        {
            AVPacket* newPkt= ffmpeg.av_packet_alloc();
            // Shares the source's data buffers by reference count instead of copying the bytes.
            ffmpeg.av_packet_ref(newPkt, src);  // This increments refcount of underlying buffer
            return new IntPtr(newPkt);
        }

        public void Dispose()
        {
            // Leftover queued packets are not freed here; consumers must drain and free them.
            if (_disposed) return;
            _disposed = true;

            // Make sure we stop reading:
            StopReading();

            // Free codec contexts:
            if (VideoCodecCtx != null)
            {
                AVCodecContext* v = VideoCodecCtx;
                // Local copies are needed because avcodec_free_context takes a pointer's address,
                // which a property cannot supply.
                ffmpeg.avcodec_free_context(&v);
                VideoCodecCtx = null;
            }
            if (AudioCodecCtx != null)
            {
                AVCodecContext* a = AudioCodecCtx;
                ffmpeg.avcodec_free_context(&a);
                AudioCodecCtx = null;
            }

            // Close the input:
            if (_formatContext != null)
            {
                // Closes the input after the codec contexts are freed, and only once the read loop
                // has stopped, so no av_read_frame call is still running.
                AVFormatContext* fc = _formatContext;
                ffmpeg.avformat_close_input(&fc);
                _formatContext = null;
            }
        }

        private string GetErrorText(int err)
        {
            byte* buf = stackalloc byte[1024];
            ffmpeg.av_strerror(err, buf, (ulong)1024);
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)buf);
        }
    }
}
