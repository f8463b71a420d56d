/*
 * Holds the FFmpeg, filter-graph and hardware-device state for a player that decodes one input URL
 * on a background task. It hands results out through VideoFrameReady as SKBitmap and
 * AudioFrameDecoded as byte arrays. Play starts PlaybackLoop under a fresh cancellation token,
 * Stop cancels the loop and waits for it, and Reset stops, frees all native state and plays again.
 * DisposeFFmpegResources frees each pointer and nulls its field, so both Reset and Dispose can
 * call it.
 */
using FFmpeg.AutoGen;
using SkiaSharp;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Lib.Sources
{
    public unsafe partial class FfmpegVideoPlayer : IDisposable
    {
        // FFmpeg context pointers
        private AVFormatContext* _formatContext;
        private AVCodecContext* _videoCodecCtx;
        private AVCodecContext* _audioCodecCtx;
        private SwrContext* _swrCtx;
        private SwsContext* _swsVideoCtx;

        // Filter graph pointers
        private AVFilterGraph* _filterGraph;
        private AVFilterContext* _buffersrcCtx;   // "buffer" filter (input)
        private AVFilterContext* _buffersinkCtx;  // "buffersink" filter (output)
        private AVFrame* _filteredFrame;          // Frame to receive filtered output

        // Hardware acceleration support
        private bool _useHardwareAcceleration = true;
        /// <summary>
        /// Owns the reference returned by av_hwdevice_ctx_create; the codec context holds a
        /// separate reference, and this one is released last in DisposeFFmpegResources.
        /// </summary>
        private AVBufferRef* _hwDeviceCtx = null;

        // Track stream indices
        private int _videoStreamIndex = -1;
        private int _audioStreamIndex = -1;

        // Threading/playback
        private readonly string _inputUrl;
        private Task _playTask;
        private CancellationTokenSource _cancelTokenSource;
        private bool _isPaused;
        private bool _isPlaying;
        private bool _disposed;

        // Events
        public event Action<SKBitmap> VideoFrameReady;
        public event Action<byte[]> AudioFrameDecoded;

        public FfmpegVideoPlayer(string inputUrl)
        {
            // An empty URL is rejected with the same ArgumentNullException as null; nothing is
            // opened until Play.
            if (string.IsNullOrEmpty(inputUrl))
                throw new ArgumentNullException(nameof(inputUrl));
            _inputUrl = inputUrl;
            ffmpeg.avdevice_register_all();
        }

        #region Public Control Methods

        public void Play()
        {
            // A call while _isPlaying is set is ignored.
            if (_isPlaying)
                return;
            _cancelTokenSource = new CancellationTokenSource();
            _playTask = Task.Run(() => PlaybackLoop(_cancelTokenSource.Token));
            _isPlaying = true;
            _isPaused = false;
        }

        public void Pause()
        {
            _isPaused = true;
        }

        public void Resume()
        {
            _isPaused = false;
        }

        public void Stop()
        {
            if (!_isPlaying)
                return;
            _cancelTokenSource.Cancel();
            try
            {
                // Wait rethrows cancellation or a loop exception as AggregateException, which is
                // swallowed so Stop always clears the flags.
                _playTask?.Wait();
            }
            catch { }
            _isPlaying = false;
            _isPaused = false;
        }

        public void Reset()
        {
            // Stop must finish first so the loop no longer uses the contexts when they are freed;
            // Play then starts a new loop on a new token.
            Stop();
            DisposeFFmpegResources();
            _isPlaying = false;
            _isPaused = false;
            Play();
        }

        #endregion

        /// <summary>
        /// Counts set bits in a channel mask by shifting right one bit at a time; for example, mask
        /// 0b1011 adds 1+1+0+1 for 3 channels, and 0 gives 0.
        /// </summary>
        public static int av_get_channel_layout_nb_channels(ulong channel_layout)
        {
            int count = 0;
            while (channel_layout != 0)
            {
                count += (int)(channel_layout & 1);
                channel_layout >>= 1;
            }
            return count;
        }

        /// <summary>
        /// Maps 1 to the mono mask and 2 to the stereo mask; any other count throws.
        /// </summary>
        private ulong MyGetDefaultChannelLayout(int channels)
        {
            switch (channels)
            {
                case 1:
                    return ffmpeg.AV_CH_LAYOUT_MONO;
                case 2:
                    return ffmpeg.AV_CH_LAYOUT_STEREO;
                default:
                    throw new Exception($"Unsupported channel count: {channels}");
            }
        }

        private unsafe byte[] ExtractAudioSamplesDirect(AVFrame* frame)
        {
            // We assume the output is 16-bit signed PCM (2 bytes per sample)
            int nbSamples = frame->nb_samples;
            // Channel count and sample format come from the decoder context, not from the frame; a
            // count of 0 is treated as stereo.
            int channels = _audioCodecCtx->ch_layout.nb_channels;
            if (channels == 0) channels = 2;
            int bytesPerSample = ffmpeg.av_get_bytes_per_sample(_audioCodecCtx->sample_fmt);
            // For signed 16-bit PCM, bytesPerSample should be 2.
            int totalBytes = nbSamples * channels * bytesPerSample;
            byte[] data = new byte[totalBytes];
            // Only data[0] is copied, treated as all channels interleaved: 1024 samples, 2
            // channels and 2 bytes each give 4096 bytes.
            Marshal.Copy((IntPtr)frame->data[0], data, 0, totalBytes);
            return data;
        }

        private unsafe void DisposeFFmpegResources()
        {
            // Freeing the graph also frees its filter contexts, so the buffer source and sink
            // pointers are not valid afterwards.
            if (_filteredFrame != null)
            {
                // Each free call takes a pointer-to-pointer, so a local copy is passed and the
                // field is then set to null; a repeated call skips it.
                AVFrame* ff = _filteredFrame;
                ffmpeg.av_frame_free(&ff);
                _filteredFrame = null;
            }
            if (_filterGraph != null)
            {
                AVFilterGraph* fg = _filterGraph;
                ffmpeg.avfilter_graph_free(&fg);
                _filterGraph = null;
            }

            if (_videoCodecCtx != null)
            {
                AVCodecContext* vc = _videoCodecCtx;
                ffmpeg.avcodec_free_context(&vc);
                _videoCodecCtx = null;
            }
            if (_audioCodecCtx != null)
            {
                AVCodecContext* ac = _audioCodecCtx;
                ffmpeg.avcodec_free_context(&ac);
                _audioCodecCtx = null;
            }
            if (_formatContext != null)
            {
                AVFormatContext* fc = _formatContext;
                ffmpeg.avformat_close_input(&fc);
                _formatContext = null;
            }
            if (_swrCtx != null)
            {
                SwrContext* sc = _swrCtx;
                ffmpeg.swr_free(&sc);
                _swrCtx = null;
            }
            if (_swsVideoCtx != null)
            {
                // sws_freeContext takes the pointer by value, so the field is cleared by hand.
                ffmpeg.sws_freeContext(_swsVideoCtx);
                _swsVideoCtx = null;
            }
            if (_hwDeviceCtx != null)
            {
                AVBufferRef* hw = _hwDeviceCtx;
                ffmpeg.av_buffer_unref(&hw);
                _hwDeviceCtx = null;
            }
        }

        private unsafe bool SetHardwareAcceleration(AVCodecContext* codecContext)
        {
            // Chooses d3d11va, videotoolbox or vaapi by OS; on any other OS no device is tried.
            string hwDeviceName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "d3d11va"
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    ? "videotoolbox"
                    : RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                        ? "vaapi"
                        : null;
            // Each false return leaves the codec context and _hwDeviceCtx unchanged.
            if (hwDeviceName == null)
                return false;

            AVHWDeviceType deviceType = ffmpeg.av_hwdevice_find_type_by_name(hwDeviceName);
            if (deviceType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
                return false;

            AVBufferRef* hwDeviceCtx = null;
            if (ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, deviceType, null, null, 0) < 0)
                return false;

            // The codec gets its own reference to the device context; the local reference from
            // av_hwdevice_ctx_create is kept in _hwDeviceCtx.
            codecContext->hw_device_ctx = ffmpeg.av_buffer_ref(hwDeviceCtx);
            _hwDeviceCtx = hwDeviceCtx;
            return true;
        }

        #region Dispose

        /// <summary>
        /// Stop runs before freeing so no playback task still uses the contexts; later calls return
        /// at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            Stop();
            DisposeFFmpegResources();
            _disposed = true;
        }

        #endregion

        private unsafe string GetErrorMessage(int err)
        {
            // av_strerror writes a null-terminated message into a 1024-byte stack buffer, which is
            // copied into a managed string before the buffer goes out of scope.
            byte* buf = stackalloc byte[1024];
            ffmpeg.av_strerror(err, buf, (ulong)1024);
            return Marshal.PtrToStringAnsi((IntPtr)buf);
        }
    }
}
