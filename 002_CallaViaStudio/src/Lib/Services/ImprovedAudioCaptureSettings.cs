/*
 * Capture settings that name the source as an AudioDevice and AudioFormat pair, with the same WAV
 * and 16-bit PCM output defaults as AudioCaptureSettings.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Lib.Services
{
    public class ImprovedAudioCaptureSettings
    {
        public string OutputPath { get; set; } = "output.wav";
        public string OutputFormat { get; set; } = "wav";
        public AVCodecID CodecId { get; set; } = AVCodecID.AV_CODEC_ID_PCM_S16LE;
        public AudioDevice Device { get; set; }
        public AudioFormat Format { get; set; }
    }
}
