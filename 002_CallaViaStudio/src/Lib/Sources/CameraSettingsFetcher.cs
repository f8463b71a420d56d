/*
 * Lists the capture modes a camera supports by running the ffmpeg command-line tool with the OS's
 * device-listing options and parsing its stderr with a per-platform regular expression.
 * GetCameraOptions picks Windows dshow, Linux v4l2 or macOS avfoundation, and throws on any other
 * OS. Each parser turns matches into CameraOption records made of strings, filling any field its
 * pattern does not capture with N/A. Output with no match yields an empty list rather than an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace CallaVia.Studio.Lib.Sources
{
    public class CameraOption
    {
        public string PixelFormat { get; set; }
        public string Resolution { get; set; }
        public string Fps { get; set; }
        public string Type { get; set; }
        public override string ToString()
        {
            // The labels are Russian for format, resolution, FPS and type.
            return $"Формат: {PixelFormat}, Разрешение: {Resolution}, FPS: {Fps}, Тип: {Type}";
        }
    }

    public class CameraSettingsFetcher
    {
        public static List<CameraOption> GetCameraOptions(string cameraName)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return GetCameraOptionsWindows(cameraName);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // The Linux path takes no name and always queries /dev/video0.
                return GetCameraOptionsLinux();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return GetCameraOptionsMac(cameraName);
            }
            else
            {
                throw new PlatformNotSupportedException("Эта платформа не поддерживается.");
            }
        }

        private static List<CameraOption> GetCameraOptionsWindows(string cameraName)
        {
            Console.WriteLine("Получение настроек камеры на Windows...");
            // Escaping double quotes keeps the name inside the quoted video= argument; a null name
            // interpolates as an empty value.
            string safeName = cameraName?.Replace("\"", "\\\"");
            return ParseWindowsOutput(RunFFmpegCommand($"-f dshow -list_options true -i video=\"{safeName}\""));
        }

        private static List<CameraOption> GetCameraOptionsLinux()
        {
            Console.WriteLine("Получение настроек камеры на Linux...");

            return ParseLinuxOutput(RunFFmpegCommand("-f v4l2 -list_formats all -i /dev/video0"));
        }

        private static List<CameraOption> GetCameraOptionsMac(string cameraName)
        {
            Console.WriteLine("Получение настроек камеры на macOS...");
            // The input string is empty, so only the index from GetCameraDeviceIndex selects the
            // camera.
            return ParseMacOutput(RunFFmpegCommand($"-f avfoundation -list_options true -i \"\" -video_device_index {GetCameraDeviceIndex(cameraName)}"));
        }

        private static string RunFFmpegCommand(string arguments)
        {
            // A bare name makes process start resolve ffmpeg through PATH.
            string ffmpegPath = "ffmpeg"; // Укажите путь к ffmpeg, если он не в PATH
            var processInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = arguments,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = new Process { StartInfo = processInfo })
            {
                process.Start();
                // ffmpeg prints the device listing on stderr. Reading the stream to the end before
                // WaitForExit keeps a full pipe from blocking the child.
                string output = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static List<CameraOption> ParseWindowsOutput(string ffmpegOutput)
        {
            var options = new List<CameraOption>();
            // Example: pixel_format=yuyv422  min s=640x480 fps=30 yields format yuyv422,
            // resolution 640x480 and fps 30; only the minimum size and fps of each range are kept.
            string pattern = @"pixel_format=(?<format>\w+)\s+min\s+s=(?<resolution>\d+x\d+)\s+fps=(?<fps>\d+)";

            foreach (Match match in Regex.Matches(ffmpegOutput, pattern))
            {
                options.Add(new CameraOption
                {
                    PixelFormat = match.Groups["format"].Value,
                    Resolution = match.Groups["resolution"].Value,
                    Fps = match.Groups["fps"].Value,
                    Type = "N/A"
                });
            }

            return options;
        }

        private static List<CameraOption> ParseLinuxOutput(string ffmpegOutput)
        {
            var options = new List<CameraOption>();
            // Example: Raw : yuyv422 : YUYV 4:2:2 : 640x480 1280x720 matches once, and the inner
            // loop splits the size list into two Raw options.
            string pattern = @"(?<type>Raw|Compressed)\s+:\s+(?<format>\w+)\s+:\s+.*\s+:\s+(?<resolution>\d+x\d+(?:[ \t]+\d+x\d+)*)";

            foreach (Match match in Regex.Matches(ffmpegOutput, pattern))
            {
                foreach (Match size in Regex.Matches(match.Groups["resolution"].Value, @"\d+x\d+"))
                {
                    options.Add(new CameraOption
                    {
                        Type = match.Groups["type"].Value,
                        PixelFormat = match.Groups["format"].Value,
                        Resolution = size.Value,
                        Fps = "N/A"
                    });
                }
            }

            return options;
        }

        private static List<CameraOption> ParseMacOutput(string ffmpegOutput)
        {
            var options = new List<CameraOption>();
            // Example: 1280x720 @ 30 fps gives resolution 1280x720 and fps 30; a fractional rate
            // does not match this pattern.
            string pattern = @"(?<resolution>\d+x\d+)\s+@\s+(?<fps>\d+)\s+fps";

            foreach (Match match in Regex.Matches(ffmpegOutput, pattern))
            {
                options.Add(new CameraOption
                {
                    Resolution = match.Groups["resolution"].Value,
                    Fps = match.Groups["fps"].Value,
                    PixelFormat = "N/A",
                    Type = "N/A"
                });
            }

            return options;
        }

        private static int GetCameraDeviceIndex(string cameraName)
        {
            // Always 0, so the macOS query ignores cameraName.
            return 0;
        }
    }
}
