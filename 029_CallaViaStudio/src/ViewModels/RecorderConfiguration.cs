/*
 * Holds immutable recording options and turns them into the mutable RecorderSettings the recorder
 * consumes. The constructor fills every property once, replacing null strings with defaults.
 * Equals compares the whole snapshot, matching audio devices by Name and doubles within a small
 * tolerance. ToRecorderSettings copies the values across, drops device names whose enable flag is
 * off, and picks a hardware encoder only when HardwareAcceleration is set, by probing the
 * operating system, environment variables and file paths on each call.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Recording;

namespace CallaVia.Studio.ViewModels
{
    /// <summary>
    /// Pairs a frame size with the label shown for it; values are set once in the constructor and
    /// never change.
    /// </summary>
    public class VideoResolution
    {
        public int Width { get; }
        public int Height { get; }
        public string DisplayName { get; }

        public VideoResolution(int width, int height, string displayName)
        {
            Width = width;
            Height = height;
            DisplayName = displayName;
        }

        /// <summary>
        /// Returning DisplayName means a list control that shows the object directly shows the
        /// label, not the type name.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }

    public class RecorderConfiguration
    {
        public int Width { get; }
        public int Height { get; }
        public int FrameRate { get; }
        public int VideoBitrate { get; }
        public int AudioBitrate { get; }
        public string EncodingPreset { get; }
        public int VideoQuality { get; }
        public bool EnableAudio { get; }
        public bool HardwareAcceleration { get; }
        public AudioDevice AudioDevice { get; }
        public string OutputDirectory { get; }
        
        // Новые поля для профессионального микширования
        public AudioDevice DesktopAudioDevice { get; }
        public bool EnableDesktopAudio { get; }
        public double MicrophoneVolume { get; }
        public double DesktopAudioVolume { get; }

        // Новые поля для двух микрофонов
        public AudioDevice SecondMicrophoneDevice { get; }
        public bool EnableSecondMicrophone { get; }
        public double SecondMicrophoneVolume { get; }

        // Новые поля для разделения аудио дорожек
        public bool SaveSeparateAudioTrack { get; }
        public string SeparateAudioFormat { get; }
        public int SeparateAudioBitrate { get; }
        public double AudioSyncOffset { get; }

        /// <summary>
        /// Only the three string parameters are checked for null; widths, bitrates, volumes and the
        /// sync offset are stored as given, with no range checks.
        /// </summary>
        public RecorderConfiguration(int width, int height, int frameRate, int videoBitrate, int audioBitrate,
            string encodingPreset, int videoQuality, bool enableAudio, bool hardwareAcceleration,
            AudioDevice audioDevice, string outputDirectory, AudioDevice desktopAudioDevice = null, bool enableDesktopAudio = false,
            double microphoneVolume = 1.0, double desktopAudioVolume = 1.0,
            AudioDevice secondMicrophoneDevice = null, bool enableSecondMicrophone = false, double secondMicrophoneVolume = 1.0,
            bool saveSeparateAudioTrack = false, string separateAudioFormat = "wav", int separateAudioBitrate = 192,
            double audioSyncOffset = -0.1)
        {
            Width = width;
            Height = height;
            FrameRate = frameRate;
            VideoBitrate = videoBitrate;
            AudioBitrate = audioBitrate;
            // A null preset becomes "veryfast", so a configuration built with null and one built
            // with "veryfast" compare equal in Equals.
            EncodingPreset = encodingPreset ?? "veryfast";
            VideoQuality = videoQuality;
            EnableAudio = enableAudio;
            HardwareAcceleration = hardwareAcceleration;
            AudioDevice = audioDevice;
            // A null directory is stored as an empty string, so OutputDirectory is never null.
            OutputDirectory = outputDirectory ?? "";
            
            // Новые параметры
            DesktopAudioDevice = desktopAudioDevice;
            EnableDesktopAudio = enableDesktopAudio;
            MicrophoneVolume = microphoneVolume;
            DesktopAudioVolume = desktopAudioVolume;
            
            SecondMicrophoneDevice = secondMicrophoneDevice;
            EnableSecondMicrophone = enableSecondMicrophone;
            SecondMicrophoneVolume = secondMicrophoneVolume;

            SaveSeparateAudioTrack = saveSeparateAudioTrack;
            SeparateAudioFormat = separateAudioFormat ?? "wav";
            SeparateAudioBitrate = separateAudioBitrate;
            // The default of -0.1 is carried unchanged into RecorderSettings.AudioSyncOffset.
            AudioSyncOffset = audioSyncOffset;
        }

        public override bool Equals(object obj)
        {
            // Any other type, and null, fails the pattern match and returns false.
            if (!(obj is RecorderConfiguration other))
                return false;

            // Devices are matched by Name through object.Equals, so two null devices are equal but
            // a null device and a named one are not. Doubles use a 0.001 tolerance: volumes 1.0
            // and 1.0005 are equal, 1.0 and 1.002 are not.
            return Width == other.Width &&
                   Height == other.Height &&
                   FrameRate == other.FrameRate &&
                   VideoBitrate == other.VideoBitrate &&
                   AudioBitrate == other.AudioBitrate &&
                   EncodingPreset == other.EncodingPreset &&
                   VideoQuality == other.VideoQuality &&
                   EnableAudio == other.EnableAudio &&
                   HardwareAcceleration == other.HardwareAcceleration &&
                   object.Equals(AudioDevice?.Name, other.AudioDevice?.Name) &&
                   OutputDirectory == other.OutputDirectory &&
                   // Новые параметры
                   EnableDesktopAudio == other.EnableDesktopAudio &&
                   object.Equals(DesktopAudioDevice?.Name, other.DesktopAudioDevice?.Name) &&
                   System.Math.Abs(MicrophoneVolume - other.MicrophoneVolume) < 0.001 &&
                   System.Math.Abs(DesktopAudioVolume - other.DesktopAudioVolume) < 0.001 &&
                   EnableSecondMicrophone == other.EnableSecondMicrophone &&
                   object.Equals(SecondMicrophoneDevice?.Name, other.SecondMicrophoneDevice?.Name) &&
                   System.Math.Abs(SecondMicrophoneVolume - other.SecondMicrophoneVolume) < 0.001 &&
                   SaveSeparateAudioTrack == other.SaveSeparateAudioTrack &&
                   SeparateAudioFormat == other.SeparateAudioFormat &&
                   SeparateAudioBitrate == other.SeparateAudioBitrate &&
                   System.Math.Abs(AudioSyncOffset - other.AudioSyncOffset) < 0.001;
        }

        /// <summary>
        /// Produces a fresh settings object on each call; the hardware encoder probe reruns every
        /// time.
        /// </summary>
        public RecorderSettings ToRecorderSettings()
        {
            // Device names are passed only when their flag is on, e.g. EnableAudio false gives
            // AudioDevice null even when a device is selected, while volumes are copied whatever
            // the flags say. The last four options are fixed values, not taken from the
            // configuration.
            var settings = new RecorderSettings
            {
                FrameRate = FrameRate,
                VideoBitrate = VideoBitrate,
                AudioDevice = EnableAudio ? AudioDevice?.Name : null,
                AudioBitrate = AudioBitrate,
                VideoQuality = VideoQuality,
                EncodingPreset = EncodingPreset,
                HardwareEncoder = HardwareAcceleration ? GetHardwareEncoder() : null,
                // Новые параметры
                DesktopAudioDevice = EnableDesktopAudio ? DesktopAudioDevice?.Name : null,
                EnableDesktopAudio = EnableDesktopAudio,
                MicrophoneVolume = MicrophoneVolume,
                DesktopAudioVolume = DesktopAudioVolume,
                SecondMicrophoneDevice = EnableSecondMicrophone ? SecondMicrophoneDevice?.Name : null,
                EnableSecondMicrophone = EnableSecondMicrophone,
                SecondMicrophoneVolume = SecondMicrophoneVolume,
                // Параметры раздельного сохранения аудио
                SaveSeparateAudioTrack = SaveSeparateAudioTrack,
                SeparateAudioFormat = SeparateAudioFormat,
                SeparateAudioBitrate = SeparateAudioBitrate,
                AudioSyncOffset = AudioSyncOffset,  // Сохраненное пользователем значение (по умолчанию -0.1с)
                EnableAVSync = true,
                UseFastStart = true,  // Для быстрой загрузки MP4
                AdaptiveFrameRate = false,
                PreferExternalFFmpeg = true
            };

            return settings;
        }

        /// <summary>
        /// Returns the first encoder whose probe succeeds, or null when none does. On Windows the
        /// order is NVIDIA, Intel, then AMD, so a machine matching both the NVIDIA path and an
        /// Intel processor gets "h264_nvenc".
        /// </summary>
        private string GetHardwareEncoder()
        {
            // Определяем платформу и проверяем поддержку аппаратного кодирования
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Проверяем NVENC (NVIDIA)
                if (IsNVENCAvailable())
                    return "h264_nvenc";

                // Проверяем Quick Sync (Intel)
                if (IsQuickSyncAvailable())
                    return "h264_qsv";

                // Проверяем AMF (AMD)
                if (IsAMFAvailable())
                    return "h264_amf";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // macOS returns this encoder without any probe.
                return "h264_videotoolbox";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Проверяем VAAPI (Intel/AMD)
                if (IsVAAPIAvailable())
                    return "h264_vaapi";

                // Проверяем NVENC
                if (IsNVENCAvailable())
                    return "h264_nvenc";
            }

            // Null leaves HardwareEncoder unset in the settings, which the comment treats as
            // software encoding.
            return null; // Программное кодирование как fallback
        }

        /// <summary>
        /// Both paths are checked whatever the platform, so the Windows folder test also runs on
        /// Linux and the library test on Windows.
        /// </summary>
        private bool IsNVENCAvailable()
        {
            // Проверяем наличие драйверов NVIDIA
            return System.IO.Directory.Exists(@"C:\Program Files\NVIDIA Corporation") ||
                   System.IO.File.Exists("/usr/lib/libnvidia-encode.so.1");
        }

        /// <summary>
        /// A missing PROCESSOR_IDENTIFIER gives null from the conditional call, and null == true is
        /// false, so the method returns false. Contains is case-sensitive, so only "Intel" with
        /// that casing matches.
        /// </summary>
        private bool IsQuickSyncAvailable()
        {
            // Проверяем наличие Intel Graphics
            return System.Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")?.Contains("Intel") == true;
        }

        /// <summary>
        /// True if either the install folder exists or the processor identifier contains "AMD"; as
        /// with the Intel check, an unset variable counts as false.
        /// </summary>
        private bool IsAMFAvailable()
        {
            // Проверяем наличие AMD Graphics
            return System.IO.Directory.Exists(@"C:\Program Files\AMD") ||
            System.Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")?.Contains("AMD") == true;
        }

        /// <summary>
        /// Only the existence of this one render node path is tested; no driver or device query is
        /// made.
        /// </summary>
        private bool IsVAAPIAvailable()
        {
            // Проверяем наличие VAAPI драйверов для Linux
            return System.IO.File.Exists("/dev/dri/renderD128");
        }
    }
}
