using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Lib.Recording;

/// <summary>
/// Вспомогательный класс для работы с FFmpeg
/// </summary>
public static class FFmpegUtils
{
    /// <summary>
    /// Возвращает строку с ошибкой FFmpeg по коду
    /// </summary>
    public static unsafe string GetErrorMessage(int error)
    {
        int bufferSize = 1024;
        byte* buffer = stackalloc byte[bufferSize];
        // The buffer lives on the stack and is read back as an ANSI string, so the message must be
        // copied before returning, which PtrToStringAnsi does.
        ffmpeg.av_strerror(error, buffer, (ulong) bufferSize);
        var message = Marshal.PtrToStringAnsi((IntPtr) buffer);
        return message ?? $"Unknown error code: {error}";
    }

    /// <summary>
    /// Проверяет формат файла по его пути
    /// </summary>
    public static string GetFormatFromPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "mp4"; // формат по умолчанию
        }

        // Only the last extension counts and case is ignored, so "Clip.MKV" maps to matroska;
        // unknown extensions fall back to mp4.
        string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

        switch (ext)
        {
            case "mp4":
                return "mp4";
            case "mkv":
                return "matroska";
            case "avi":
                return "avi";
            case "mov":
                return "mov";
            case "flv":
                return "flv";
            case "ts":
                return "mpegts";
            case "m3u8":
                return "hls";
            default:
                return "mp4"; // формат по умолчанию
        }
    }

    /// <summary>
    /// Проверяет, является ли путь URL-адресом потоковой трансляции
    /// </summary>
    public static bool IsStreamingUrl(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Prefix checks are case-sensitive, so an upper-case scheme is not treated as a stream.
        // Plain http counts only for .m3u8 or paths containing "streaming", and https never does.
        return path.StartsWith("rtmp://")
               || path.StartsWith("rtsp://")
               || path.StartsWith("srt://")
               || path.StartsWith("udp://")
               || (path.StartsWith("http://") && (path.EndsWith(".m3u8") || path.Contains("streaming")));
    }

    /// <summary>
    /// Возвращает путь к исполняемому файлу FFmpeg
    /// </summary>
    public static string GetFfmpegPath()
    {
        // Проверяем наличие FFmpeg в каталоге библиотек
        string ffmpegPath = Path.Combine(FFmpegOptions.LibDirPath,
            "ffmpeg" + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : ""));
        // The library directory is checked first, then bin beside the app, and only then the bare
        // name resolved through PATH.
        if (File.Exists(ffmpegPath))
        {
            return ffmpegPath;
        }

        // Имя для запуска через PATH
        string pathInEnv = "ffmpeg" + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "");

        // Проверяем в папке bin рядом с приложением
        string executablePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin",
            "ffmpeg" + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : ""));
        if (File.Exists(executablePath))
        {
            return executablePath;
        }

        // FFmpeg не найден, но всё равно возвращаем его имя для запуска через PATH
        return pathInEnv;
    }

    /// <summary>
    /// Проверяет наличие FFmpeg на системе
    /// </summary>
    public static bool IsFfmpegAvailable()
    {
        try
        {
            string ffmpegPath = GetFfmpegPath();
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = "-version",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            FFmpegOptions.ConfigureEnvironment(process.StartInfo);
            process.Start();
            // A one-second wait may end before exit; reading ExitCode on a running process throws,
            // which the catch turns into false.
            process.WaitForExit(1000); // Ждем не более 1 секунды

            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Возвращает имя аппаратного кодека для текущей платформы
    /// </summary>
    public static string GetHardwareCodecName()
    {
        // Returns null when no candidate encoder is found or on other platforms, so callers need a
        // software fallback.
        string hardwareCodec = null;

        // Проверяем доступные аппаратные кодировщики
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Для Windows: Проверяем NVIDIA, затем AMD, затем Intel
            if (IsCodecAvailable("h264_nvenc"))
            {
                hardwareCodec = "h264_nvenc";
            }
            else if (IsCodecAvailable("hevc_nvenc"))
            {
                hardwareCodec = "hevc_nvenc";
            }
            else if (IsCodecAvailable("h264_amf"))
            {
                hardwareCodec = "h264_amf";
            }
            else if (IsCodecAvailable("hevc_amf"))
            {
                hardwareCodec = "hevc_amf";
            }
            else if (IsCodecAvailable("h264_qsv"))
            {
                hardwareCodec = "h264_qsv";
            }
            else if (IsCodecAvailable("hevc_qsv"))
            {
                hardwareCodec = "hevc_qsv";
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Для macOS: VideoToolbox
            if (IsCodecAvailable("h264_videotoolbox"))
            {
                hardwareCodec = "h264_videotoolbox";
            }
            else if (IsCodecAvailable("hevc_videotoolbox"))
            {
                hardwareCodec = "hevc_videotoolbox";
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Для Linux: Проверяем доступные опции
            if (IsCodecAvailable("h264_vaapi"))
            {
                hardwareCodec = "h264_vaapi";
            }
            else if (IsCodecAvailable("hevc_vaapi"))
            {
                hardwareCodec = "hevc_vaapi";
            }
            else if (IsCodecAvailable("h264_nvenc"))
            {
                hardwareCodec = "h264_nvenc";
            }
            else if (IsCodecAvailable("hevc_nvenc"))
            {
                hardwareCodec = "hevc_nvenc";
            }
        }

        return hardwareCodec;
    }

    /// <summary>
    /// Проверяет доступность кодека в FFmpeg
    /// </summary>
    private static bool IsCodecAvailable(string codecName)
    {
        // Sets the global native library path before each lookup so the search uses the same
        // libraries the recorder loads.
        ffmpeg.RootPath = FFmpegOptions.LibDirPath;
        unsafe
        {
            // This only checks that the encoder is compiled in; it does not prove the hardware or
            // driver can open it.
            return ffmpeg.avcodec_find_encoder_by_name(codecName) != null;
        }
    }
}
