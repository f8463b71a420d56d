/*
 * Opens a platform-specific audio capture device through FFmpeg's device layer and holds the
 * native contexts used to record it into the file described by AudioCaptureSettings. The
 * constructor runs all setup in a fixed order. It points FFmpeg at its library folder and
 * registers devices. It then picks the input format and device string for the OS, opens and probes
 * the input, and finally runs the output and resampler steps. Dispose releases every native
 * pointer and clears each field.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Shared;
using System;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Lib.Services
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Plain settings bag; its output defaults write 16-bit little-endian PCM WAV to output.wav in
    /// the working directory.
    /// </summary>
    public class AudioCaptureSettings
    {
        public string OutputPath { get; set; } = "output.wav";
        public string OutputFormat { get; set; } = "wav";
        public AVCodecID CodecId { get; set; } = AVCodecID.AV_CODEC_ID_PCM_S16LE;

        // Optional input settings (auto-detected or overridden)
        public int? SampleRate { get; set; }
        public AVSampleFormat? SampleFormat { get; set; }
        public int? Channels { get; set; }
        /// <summary>
        /// On Windows the value is wrapped as audio=&lt;name&gt;; on Linux and macOS it is passed
        /// unchanged.
        /// </summary>
        public string InputDevice { get; set; } // "hw:0" or dshow name
    }

    public unsafe partial class AudioMicCapture : IDisposable
    {
        private AVFormatContext* _inputCtx;
        private AVFormatContext* _outputCtx;
        private AVStream* _outStream;
        private AVCodecContext* _encoderCtx;
        private AVFrame* _frame;
        private AVPacket* _packet;
        private SwrContext* _swrCtx;
        private long _pts;

        private readonly AudioCaptureSettings _settings;
        private string _inputFormat;
        private string _inputSource;

        public AudioMicCapture(AudioCaptureSettings settings)
        {
            Console.WriteLine("[Init] Starting initialization");
            _settings = settings;
            // RootPath must be set before the first FFmpeg call so the native libraries load from
            // that folder. Device registration must come before InitInput so av_find_input_format
            // can find dshow, alsa or avfoundation.
            ffmpeg.RootPath = FFmpegOptions.LibDirPath;
            ffmpeg.avdevice_register_all();
            InitPlatformInput();
            InitInput();
            InitOutput();
            InitSwrIfNeeded();
        }

        private void InitPlatformInput()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _inputFormat = "dshow";
                // Without InputDevice, Windows opens one fixed dshow device name.
                _inputSource = _settings.InputDevice != null ? $"audio={_settings.InputDevice}" : "audio=Microphone (Live Streamer CAM 513)";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                _inputFormat = "alsa";
                _inputSource = _settings.InputDevice ?? "default";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                _inputFormat = "avfoundation";
                // In avfoundation's video:audio syntax, :1 selects audio device index 1 with no
                // video.
                _inputSource = _settings.InputDevice ?? ":1"; // optional index
            }
            else
            {
                throw new PlatformNotSupportedException("Unsupported OS platform.");
            }
        }

        private void InitInput()
        {
            Console.WriteLine("[InitInput] Initializing input...");

            AVInputFormat* inputFormat = ffmpeg.av_find_input_format(_inputFormat);
            if (inputFormat == null)
                throw new Exception($"Input format '{_inputFormat}' not found");

            AVFormatContext* ctx = ffmpeg.avformat_alloc_context();
            // Passing the address of ctx lets avformat_open_input replace or free the context; a
            // non-zero result throws before _inputCtx is assigned.
            if (ffmpeg.avformat_open_input(&ctx, _inputSource, inputFormat, null) != 0)
                throw new Exception("Could not open input");

            if (ffmpeg.avformat_find_stream_info(ctx, null) != 0)
                throw new Exception("Could not find stream info");

            // Assigned only after both checks pass, so a failed open leaves _inputCtx null for
            // Dispose.
            _inputCtx = ctx;
            Console.WriteLine("[InitInput] Input initialized.");
        }

        public void Dispose()
        {
            Console.WriteLine("[Dispose] Cleaning up...");

            // The fields are pinned because the FFmpeg free functions take a pointer-to-pointer
            // and null it, which leaves a second Dispose with nothing to free.
            fixed (AVFormatContext** inCtx = &_inputCtx)
            fixed (AVFormatContext** outCtx = &_outputCtx)
            fixed (AVCodecContext** encCtx = &_encoderCtx)
            fixed (SwrContext** swrCtx = &_swrCtx)
            fixed (AVFrame** frame = &_frame)
            fixed (AVPacket** pkt = &_packet)
            {
                ffmpeg.avformat_close_input(inCtx);
                // avformat_free_context takes the pointer by value, so _outputCtx is cleared here.
                ffmpeg.avformat_free_context(*outCtx);
                *outCtx = null;
                ffmpeg.avcodec_free_context(encCtx);
                ffmpeg.swr_free(swrCtx);
                ffmpeg.av_frame_free(frame);
                ffmpeg.av_packet_free(pkt);
            }

            Console.WriteLine("[Dispose] Cleanup complete");
        }
    }
}
