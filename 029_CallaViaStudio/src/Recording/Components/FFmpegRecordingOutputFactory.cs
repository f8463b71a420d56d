/*
 * Chooses the FFmpeg recording output for an operating system. Create tests the running OS in the
 * order Windows, macOS, Linux and returns the matching implementation. CreateForPlatform does the
 * same for a platform passed in, so a test can get any implementation regardless of the host. Any
 * other platform raises PlatformNotSupportedException.
 */
using System;
using System.Runtime.InteropServices;
using CallaVia.Studio.Recording.Interfaces;
using CallaVia.Studio.Recording.Components.Platform;

namespace CallaVia.Studio.Recording.Components
{
    /// <summary>
    /// Фабрика для создания платформо-специфичных FFmpeg записывателей
    /// </summary>
    public static class FFmpegRecordingOutputFactory
    {
        /// <summary>
        /// Создает платформо-специфичный записыватель FFmpeg
        /// </summary>
        public static IFFmpegRecordingOutput Create()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return new WindowsFFmpegRecordingOutput();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return new MacFFmpegRecordingOutput();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return new LinuxFFmpegRecordingOutput();
            // The message includes the OS description, so the unsupported host can be identified
            // from the exception alone.
            throw new PlatformNotSupportedException($"Platform {RuntimeInformation.OSDescription} is not supported");
        }

        /// <summary>
        /// Создает записыватель для конкретной платформы (для тестирования)
        /// </summary>
        public static IFFmpegRecordingOutput CreateForPlatform(OSPlatform platform)
        {
            if (platform == OSPlatform.Windows)
                return new WindowsFFmpegRecordingOutput();
            if (platform == OSPlatform.OSX)
                return new MacFFmpegRecordingOutput();
            if (platform == OSPlatform.Linux)
                return new LinuxFFmpegRecordingOutput();
            throw new PlatformNotSupportedException($"Platform {platform} is not supported");
        }
    }
}
