/*
 * Lists video capture devices as CameraInfo records using FFmpeg, choosing the method by operating
 * system. On Windows it loads the FFmpeg libraries through FFmpeg.AutoGen and asks libavdevice for
 * dshow input sources, keeping the video ones. On macOS it runs the ffmpeg executable with the
 * avfoundation device listing and parses the device lines it prints to standard error. Other
 * platforms get a PlatformNotSupportedException, and both paths take their file locations from
 * FFmpegOptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using FFmpeg.AutoGen;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio
{
    /// <summary>
    /// One listed device. What Name holds depends on the source: the device name from libavdevice
    /// on Windows, or the bracketed index on macOS. Both paths set Type to "video".
    /// </summary>
    public class CameraInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
    }

    public static partial class Cameras
    {

        public static CameraInfo[] GetAvailableCamerasWithSettings()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return GetCamerasUsingFFmpegAutoGen("dshow");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return GetCamerasUsingFFmpegProcess();
            }
            else
            {
                throw new PlatformNotSupportedException("Platform not supported for camera detection.");
            }
        }

        #region macOS Implementation using FFmpeg process

        /// <summary>
        /// Runs ffmpeg with an empty input name so that it only prints the avfoundation device
        /// list. It reads stderr to the end before waiting for exit, which keeps the process from
        /// blocking on a full pipe, and then parses the text.
        /// </summary>
        private static CameraInfo[] GetCamerasUsingFFmpegProcess()
        {
            var ffmpegPath = System.IO.Path.Combine(FFmpegOptions.BinDirPath, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg");
            var cameras = new List<CameraInfo>();

            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = "-f avfoundation -list_devices true -i \"\"",
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            FFmpegOptions.ConfigureEnvironment(startInfo);

            var process = new Process { StartInfo = startInfo };
            process.Start();

            // FFmpeg outputs device list to stderr
            var output = new StringBuilder();
            while (!process.StandardError.EndOfStream)
            {
                output.AppendLine(process.StandardError.ReadLine());
            }

            process.WaitForExit();

            ParseFFmpegOutput(output.ToString(), cameras);
            return cameras.ToArray();
        }

        /// <summary>
        /// Collects device lines between the "AVFoundation video devices:" header and the audio
        /// header. Splitting on both '\n' and '\r' with empty entries removed handles either line
        /// ending.
        /// </summary>
        private static void ParseFFmpegOutput(string output, List<CameraInfo> cameras)
        {
            var lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            bool inVideoSection = false;

            foreach (var line in lines)
            {
                if (line.Contains("AVFoundation video devices:"))
                {
                    inVideoSection = true;
                    continue;
                }

                // The audio-header test keeps that header out of the video list, even though it
                // also contains brackets.
                if (inVideoSection && line.Contains("[") && line.Contains("]") && !line.Contains("AVFoundation audio devices:"))
                {
                    // At most two parts: for a line like "[AVFoundation indev @ 0x...] [0]
                    // FaceTime HD Camera" the text after the bracketed tag splits into "[0]" and
                    // the rest. So Name holds the bracketed index and the description keeps its
                    // inner spaces.
                    var parts = line.Substring(line.IndexOf(']') + 1).Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    // Lines with no text after the index are skipped.
                    if (parts.Length >= 2)
                    {
                        var name = parts[0].Trim();
                        var description = parts[1].Trim();

                        cameras.Add(new CameraInfo
                        {
                            Name = name,
                            Description = description,
                            Type = "video"
                        });
                    }
                }

                // Audio devices are listed after the video devices, so parsing stops at their
                // header.
                if (line.Contains("AVFoundation audio devices:"))
                    break;
            }
        }

        #endregion



        #region FFmpeg.AutoGen implementation

        /// <summary>
        /// Lists the video sources of an FFmpeg input device format (dshow on Windows) through
        /// libavdevice. A missing format or a failed listing throws with FFmpeg's message.
        /// </summary>
        private static unsafe CameraInfo[] GetCamerasUsingFFmpegAutoGen(string formatName)
        {
            // The libraries must be located and the device formats registered before
            // av_find_input_format can find dshow.
            InitializeFFmpeg();
            var format = ffmpeg.av_find_input_format(formatName);
            if (format == null)
                throw new InvalidOperationException($"FFmpeg input format '{formatName}' is not available.");

            AVDeviceInfoList* list = null;
            var ret = ffmpeg.avdevice_list_input_sources(format, null, null, &list);
            if (ret < 0)
                throw new InvalidOperationException($"Listing {formatName} devices failed: {GetErrorMessage(ret)}");
            // The finally block frees the device list however the loop ends.
            try
            {
                var cameras = new List<CameraInfo>();
                for (var i = 0; i < list->nb_devices; i++)
                {
                    var device = list->devices[i];
                    var isVideo = false;
                    for (var m = 0; m < device->nb_media_types; m++)
                        isVideo |= device->media_types[m] == AVMediaType.AVMEDIA_TYPE_VIDEO;
                    // Devices that report no media type are kept, as older backends leave it empty.
                    if (device->nb_media_types > 0 && !isVideo) continue;
                    // Names are read as UTF-8, and a null name or description becomes an empty
                    // string.
                    cameras.Add(new CameraInfo
                    {
                        Name = Marshal.PtrToStringUTF8((IntPtr)device->device_name) ?? string.Empty,
                        Description = Marshal.PtrToStringUTF8((IntPtr)device->device_description) ?? string.Empty,
                        Type = "video"
                    });
                }
                return cameras.ToArray();
            }
            finally
            {
                ffmpeg.avdevice_free_list_devices(&list);
            }
        }

        private static unsafe string GetErrorMessage(int err)
        {
            // av_strerror writes a null-terminated message into the 1024-byte stack buffer, which
            // is then copied into a managed string.
            byte* str = stackalloc byte[1024];
            ffmpeg.av_strerror(err, str, 1024);
            return Marshal.PtrToStringAnsi((IntPtr)str);
        }

        private static unsafe void InitializeFFmpeg()
        {
            // RootPath must be set before the first FFmpeg call so that the native libraries load
            // from FFmpegOptions.LibDirPath.
            ffmpeg.RootPath = FFmpegOptions.LibDirPath;
            ffmpeg.avdevice_register_all();
        }

        #endregion
    }
}
