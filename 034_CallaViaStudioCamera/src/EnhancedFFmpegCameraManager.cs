/*
 * Enumerates video capture devices through FFmpeg's device layer and attaches a list of capture
 * formats to each one. GetCameraDevices initialises FFmpeg, then picks the dshow, v4l2 or
 * avfoundation path by OS. Each path lists sources with avdevice_list_input_sources, turns them
 * into CameraDevice objects, and fills SupportedFormats from parsed FFmpeg log text, from trial
 * opens through TestCameraFormat, or from a fixed preset list. Errors at each level are caught and
 * replaced by fallback devices or preset formats, so GetCameraDevices returns at least one device
 * instead of throwing. GetCameraByPath and IsCameraAvailable build on the same enumeration and
 * trial-open helper.
 */
using FFmpeg.AutoGen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Camera
{
    public unsafe partial class EnhancedFFmpegCameraManager
    {
        /// <summary>
        /// Entry point for enumeration. FFmpeg is initialised on every call before dispatching by
        /// OS. Any exception in the body, including an initialisation failure or the
        /// unsupported-platform throw below, ends in the single default camera from
        /// GetFallbackCameras.
        /// </summary>
        public static List<CameraDevice> GetCameraDevices()
        {
            try
            {
                InitializeFFmpeg();
                
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return GetWindowsCamerasEnhanced();
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    return GetLinuxCamerasEnhanced();
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return GetMacOSCamerasEnhanced();
                }

                // Reached only when the OS is none of the three handled ones; the catch below
                // turns this into the fallback list.
                throw new PlatformNotSupportedException(
                    $"Неподдерживаемая платформа: {RuntimeInformation.OSDescription}");
            }
            catch (Exception)
            {
                return GetFallbackCameras();
            }
        }

        /// <summary>
        /// Points FFmpeg.AutoGen at a library directory when one is configured, then registers the
        /// device input formats. The order matters: RootPath must be set before the first native
        /// call so the libraries are loaded from that directory. Registration is what lets
        /// av_find_input_format find "dshow", "v4l2" or "avfoundation".
        /// </summary>
        private static void InitializeFFmpeg()
        {
            try
            {
                if (!String.IsNullOrEmpty(FFmpegOptions.LibDirPath))
                {
                    ffmpeg.RootPath = FFmpegOptions.LibDirPath;
                }
                
                ffmpeg.avdevice_register_all();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// DirectShow path. Devices come from the avdevice listing, and each device gets formats
        /// via EnhanceWindowsCamera. If the dshow format is missing, the listing is empty, or
        /// anything throws, the result is the generic fallback camera, whose path is
        /// "video=Integrated Camera".
        /// </summary>
        private static List<CameraDevice> GetWindowsCamerasEnhanced()
        {
            var cameras = new List<CameraDevice>();
            
            try
            {
                var inputFormat = ffmpeg.av_find_input_format("dshow");
                if (inputFormat == null)
                {
                    return GetFallbackCameras();
                }

                var deviceList = GetCamerasUsingAvdeviceAPI(inputFormat);
                
                foreach (var device in deviceList)
                {
                    var enhancedCamera = EnhanceWindowsCamera(device);
                    if (enhancedCamera != null)
                    {
                        cameras.Add(enhancedCamera);
                    }
                }
                
                if (cameras.Count == 0)
                {
                    cameras.AddRange(GetFallbackCameras());
                }
            }
            catch (Exception)
            {
                return GetFallbackCameras();
            }
            
            return cameras;
        }

        /// <summary>
        /// Prefers formats parsed from dshow's option dump. If the dump is empty or yields no
        /// formats, it falls back to the four trial opens in ProbeBasicCameraFormats. On an
        /// exception the camera is returned unchanged, with the empty format list set by
        /// CreateCameraFromInfo.
        /// </summary>
        private static CameraDevice? EnhanceWindowsCamera(CameraDevice camera)
        {
            try
            {
                var formatInfo = GetWindowsCameraFormatInfo(camera.Name);
                
                if (!string.IsNullOrEmpty(formatInfo))
                {
                    var formats = ParseWindowsCameraFormats(formatInfo);
                    if (formats.Any())
                    {
                        camera.SupportedFormats = formats;
                        return camera;
                    }
                }
                
                camera.SupportedFormats = ProbeBasicCameraFormats(camera, "dshow");
                return camera;
            }
            catch (Exception)
            {
                return camera;
            }
        }

        /// <summary>
        /// Obtains the format listing as log text, not through an API. Opening "video=&lt;name&gt;"
        /// with list_options=true makes dshow write the device's modes to the FFmpeg log. The
        /// open's return value is ignored, and the text captured by the FFmpegInit log callback is
        /// returned instead.
        /// </summary>
        private static string? GetWindowsCameraFormatInfo(string cameraName)
        {
            try
            {
                var inputFormat = ffmpeg.av_find_input_format("dshow");
                if (inputFormat == null) return null;

                var formatContext = ffmpeg.avformat_alloc_context();
                AVDictionary* options = null;
                ffmpeg.av_dict_set(&options, "list_options", "true", 0);

                // The capturing callback must be installed before the open, because the listing is
                // written during avformat_open_input. It is switched back to the default only
                // after the stored logs have been read.
                FFmpegInit.UseSpecificLogCallback(true);
                
                var deviceName = $"video={cameraName}";
                ffmpeg.avformat_open_input(&formatContext, deviceName, inputFormat, &options);

                // avformat_open_input frees the context and sets the pointer to null when the open
                // fails, which is the usual outcome when only listing options. Closing is
                // therefore only needed when the pointer survived.
                if (formatContext != null)
                {
                    ffmpeg.avformat_close_input(&formatContext);
                }
                
                ffmpeg.av_dict_free(&options);
                
                // Reads the captured text and then restores the default log callback. Restoring it
                // is skipped if an exception is thrown earlier, since the catch only returns null.
                var logs = FFmpegInit.GetStoredLogs(true);
                FFmpegInit.UseDefaultLogCallback();
                
                return logs;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits the log text into non-empty lines on CR or LF. It merges the formats parsed from
        /// each line and skips any format that CameraFormat.Equals reports as already present. If
        /// parsing throws midway, the formats collected so far are still returned.
        /// </summary>
        private static List<CameraFormat> ParseWindowsCameraFormats(string formatInfo)
        {
            var formats = new List<CameraFormat>();
            
            try
            {
                var lines = formatInfo.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                
                foreach (var line in lines)
                {
                    var parsedFormats = ParseSingleFormatLine(line);
                    foreach (var format in parsedFormats)
                    {
                        if (format != null && !formats.Any(f => f.Equals(format)))
                        {
                            formats.Add(format);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return formats;
        }

        /// <summary>
        /// Turns one dshow listing line into zero, one or two formats. Example:
        /// "pixel_format=yuyv422  min s=640x480 fps=5 max s=640x480 fps=30" gives 640x480 at 5 fps
        /// and 640x480 at 30 fps, both with the pixel format named yuyv422. A line without an
        /// "s=WxH" size yields nothing.
        /// </summary>
        private static List<CameraFormat> ParseSingleFormatLine(string line)
        {
            var formats = new List<CameraFormat>();
            
            try
            {
                var pixelFormatMatch = Regex.Match(line, @"pixel_format=(\w+)");
                var vcodecMatch = Regex.Match(line, @"vcodec=(\w+)");
                // This matches the first "s=" size on the line, which is the min size. Both the
                // min and max entries below use these dimensions.
                var resolutionMatch = Regex.Match(line, @"s=(\d+)x(\d+)");
                var fpsMinMatch = Regex.Match(line, @"min\s+s=\d+x\d+\s+fps=([\d.]+)");
                var fpsMaxMatch = Regex.Match(line, @"max\s+s=\d+x\d+\s+fps=([\d.]+)");
                
                if (!resolutionMatch.Success) return formats;
                
                // A digit run too large for int throws here, before anything is added, so the
                // catch returns an empty list for that line.
                var width = int.Parse(resolutionMatch.Groups[1].Value);
                var height = int.Parse(resolutionMatch.Groups[2].Value);
                
                // The pixel format stays AV_PIX_FMT_NONE when the line names neither a
                // pixel_format nor the mjpeg codec. av_get_pix_fmt also gives NONE for a name
                // FFmpeg does not know.
                var pixelFormat = AVPixelFormat.AV_PIX_FMT_NONE;
                if (pixelFormatMatch.Success)
                {
                    pixelFormat = ffmpeg.av_get_pix_fmt(pixelFormatMatch.Groups[1].Value);
                }
                else if (vcodecMatch.Success && vcodecMatch.Groups[1].Value == "mjpeg")
                {
                    // mjpeg lines carry no pixel_format, so they are tagged with the full-range
                    // YUV 4:2:0 format.
                    pixelFormat = AVPixelFormat.AV_PIX_FMT_YUVJ420P;
                }
                
                if (fpsMinMatch.Success)
                {
                    // InvariantCulture keeps "29.97" parsing as 29.97 under locales that use a
                    // comma as the decimal separator. A malformed number such as "1.2.3" throws
                    // and ends parsing of this line.
                    var fps = double.Parse(fpsMinMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    formats.Add(new CameraFormat
                    {
                        Width = width,
                        Height = height,
                        FrameRate = fps,
                        PixelFormat = pixelFormat
                    });
                }
                
                if (fpsMaxMatch.Success)
                {
                    var fps = double.Parse(fpsMaxMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    // The max rate is added only if it differs from the min rate by more than 0.1
                    // fps. For example, min 30 and max 30.0003 give one entry, while min 5 and max
                    // 30 give two.
                    if (!fpsMinMatch.Success || Math.Abs(fps - double.Parse(fpsMinMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)) > 0.1)
                    {
                        formats.Add(new CameraFormat
                        {
                            Width = width,
                            Height = height,
                            FrameRate = fps,
                            PixelFormat = pixelFormat
                        });
                    }
                }
                
                // Handles lines that give a size and an fps without the min/max layout. For
                // example, "s=1280x720 fps=30" yields one 1280x720 at 30 fps format.
                if (!formats.Any())
                {
                    var genericFpsMatch = Regex.Match(line, @"fps=([\d.]+)");
                    if (genericFpsMatch.Success)
                    {
                        var fps = double.Parse(genericFpsMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                        formats.Add(new CameraFormat
                        {
                            Width = width,
                            Height = height,
                            FrameRate = fps,
                            PixelFormat = pixelFormat
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return formats;
        }

        /// <summary>
        /// V4L2 path, built like the Windows one. The difference is that an empty listing falls
        /// back to scanning /dev/video0 to /dev/video3 instead of to the generic default camera.
        /// </summary>
        private static List<CameraDevice> GetLinuxCamerasEnhanced()
        {
            var cameras = new List<CameraDevice>();
            
            try
            {
                var inputFormat = ffmpeg.av_find_input_format("v4l2");
                if (inputFormat == null)
                {
                    return GetFallbackCameras();
                }

                var deviceList = GetCamerasUsingAvdeviceAPI(inputFormat);
                
                foreach (var device in deviceList)
                {
                    var enhancedCamera = EnhanceLinuxCamera(device);
                    if (enhancedCamera != null)
                    {
                        cameras.Add(enhancedCamera);
                    }
                }
                
                if (cameras.Count == 0)
                {
                    cameras.AddRange(GetLinuxFallbackCameras());
                }
            }
            catch (Exception)
            {
                return GetFallbackCameras();
            }
            
            return cameras;
        }

        /// <summary>
        /// Tries the v4l2 format listing first, keyed by device path rather than name. If that
        /// yields nothing, it uses the four trial opens. On an exception the camera is returned
        /// unchanged.
        /// </summary>
        private static CameraDevice? EnhanceLinuxCamera(CameraDevice camera)
        {
            try
            {
                var formatInfo = GetLinuxCameraFormatInfo(camera.Path);
                
                if (!string.IsNullOrEmpty(formatInfo))
                {
                    var formats = ParseLinuxCameraFormats(formatInfo);
                    if (formats.Any())
                    {
                        camera.SupportedFormats = formats;
                        return camera;
                    }
                }
                
                camera.SupportedFormats = ProbeBasicCameraFormats(camera, "v4l2");
                return camera;
            }
            catch (Exception)
            {
                return camera;
            }
        }

        /// <summary>
        /// Same log-capture technique as the dshow variant, but with v4l2's list_formats=all option
        /// and the device path opened directly. The captured log text is returned whatever the open
        /// result.
        /// </summary>
        private static string? GetLinuxCameraFormatInfo(string devicePath)
        {
            try
            {
                var inputFormat = ffmpeg.av_find_input_format("v4l2");
                if (inputFormat == null) return null;

                var formatContext = ffmpeg.avformat_alloc_context();
                AVDictionary* options = null;
                ffmpeg.av_dict_set(&options, "list_formats", "all", 0);

                FFmpegInit.UseSpecificLogCallback(true);
                ffmpeg.avformat_open_input(&formatContext, devicePath, inputFormat, &options);

                if (formatContext != null)
                {
                    ffmpeg.avformat_close_input(&formatContext);
                }
                
                ffmpeg.av_dict_free(&options);
                
                var logs = FFmpegInit.GetStoredLogs(true);
                FFmpegInit.UseDefaultLogCallback();
                
                return logs;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The result is always the ten-entry preset list from GetCommonVideoFormats. So on Linux,
        /// a non-empty log listing leads to the presets, and the trial opens happen only when the
        /// log capture returned nothing.
        /// </summary>
        private static List<CameraFormat> ParseLinuxCameraFormats(string formatInfo)
        {
            var formats = new List<CameraFormat>();
            
            try
            {
                formats.AddRange(GetCommonVideoFormats());
            }
            catch (Exception)
            {
            }
            
            return formats;
        }

        /// <summary>
        /// Checks the first four /dev/video nodes for existence only; nothing is opened. For
        /// example, if /dev/video0 and /dev/video2 exist, the result is "Camera 0" and "Camera 2"
        /// with DeviceIndex 0 and 2.
        /// </summary>
        private static List<CameraDevice> GetLinuxFallbackCameras()
        {
            var cameras = new List<CameraDevice>();

            for (int i = 0; i < 4; i++)
            {
                var devicePath = $"/dev/video{i}";
                if (System.IO.File.Exists(devicePath))
                {
                    cameras.Add(new CameraDevice
                    {
                        Name = $"Camera {i}",
                        Path = devicePath,
                        DeviceIndex = i,
                        SupportedFormats = GetCommonVideoFormats()
                    });
                }
            }

            // Even with no device nodes present, one /dev/video0 entry is returned, so the Linux
            // path never yields an empty list.
            if (cameras.Count == 0)
            {
                cameras.Add(new CameraDevice
                {
                    Name = "Default Camera",
                    Path = "/dev/video0",
                    DeviceIndex = 0,
                    SupportedFormats = GetCommonVideoFormats()
                });
            }

            return cameras;
        }

        /// <summary>
        /// AVFoundation path. Listed devices are probed with the extended resolution and rate grid.
        /// An empty listing falls back to a single device at "0:", and a missing input format or an
        /// exception falls back to the generic default camera.
        /// </summary>
        private static List<CameraDevice> GetMacOSCamerasEnhanced()
        {
            var cameras = new List<CameraDevice>();
            
            try
            {
                var inputFormat = ffmpeg.av_find_input_format("avfoundation");
                if (inputFormat == null)
                {
                    return GetFallbackCameras();
                }

                var deviceList = GetCamerasUsingAvdeviceAPI(inputFormat);
                
                foreach (var device in deviceList)
                {
                    var enhancedCamera = EnhanceMacOSCamera(device);
                    if (enhancedCamera != null)
                    {
                        cameras.Add(enhancedCamera);
                    }
                }
                
                if (cameras.Count == 0)
                {
                    cameras.AddRange(GetMacOSFallbackCameras());
                }
            }
            catch (Exception)
            {
                return GetFallbackCameras();
            }
            
            return cameras;
        }

        /// <summary>
        /// The extended probe supplies its own preset fallback, so this only guards against
        /// exceptions. On an exception the camera keeps the empty list from CreateCameraFromInfo.
        /// </summary>
        private static CameraDevice? EnhanceMacOSCamera(CameraDevice camera)
        {
            try
            {
                camera.SupportedFormats = ProbeExtendedMacOSFormats(camera);
                return camera;
            }
            catch (Exception)
            {
                return camera;
            }
        }

        /// <summary>
        /// Tries every resolution/rate pair from largest to smallest. That is 8 × 5 = 40
        /// TestCameraFormat calls per camera, each with AV_PIX_FMT_NONE, so the pixel format is
        /// left to the device. Formats already in the list, as judged by List.Contains, are
        /// skipped.
        /// </summary>
        private static List<CameraFormat> ProbeExtendedMacOSFormats(CameraDevice camera)
        {
            var formats = new List<CameraFormat>();
            
            try
            {
                var inputFormat = ffmpeg.av_find_input_format("avfoundation");
                if (inputFormat == null)
                {
                    return GetCommonVideoFormats();
                }

                var resolutionsToTest = new[]
                {
                    (3840, 2160), // 4K UHD
                    (2560, 1440), // 1440p
                    (1920, 1080), // 1080p
                    (1280, 720),  // 720p
                    (960, 540),   // 540p
                    (800, 600),   // 800x600
                    (640, 480),   // VGA
                    (320, 240)    // QVGA
                };

                var frameRatesToTest = new[] { 60.0, 30.0, 25.0, 24.0, 15.0 };

                foreach (var resolution in resolutionsToTest)
                {
                    foreach (var fps in frameRatesToTest)
                    {
                        var format = TestCameraFormat(camera, inputFormat, 
                            resolution.Item1, resolution.Item2, fps, AVPixelFormat.AV_PIX_FMT_NONE);
                        
                        if (format != null && !formats.Contains(format))
                        {
                            formats.Add(format);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            
            // When no trial open produced a format, or the input format was not found, the preset
            // list is used so the camera never ends up with zero formats.
            return formats.Count > 0 ? formats : GetCommonVideoFormats();
        }

        /// <summary>
        /// The AVFoundation path "0:" selects video device 0 with no audio device.
        /// </summary>
        private static List<CameraDevice> GetMacOSFallbackCameras()
        {
            return new List<CameraDevice>
            {
                new CameraDevice
                {
                    Name = "Default Camera",
                    Path = "0:",
                    DeviceIndex = 0,
                    SupportedFormats = GetCommonVideoFormats()
                }
            };
        }

        /// <summary>
        /// Lists the input sources of the given device format with no device name. Each entry is
        /// converted with its position in FFmpeg's list as the index. The native list is freed
        /// after conversion, and any failure gives an empty list, which callers treat as "no
        /// devices".
        /// </summary>
        private static List<CameraDevice> GetCamerasUsingAvdeviceAPI(AVInputFormat* inputFormat)
        {
            var cameras = new List<CameraDevice>();
            
            try
            {
                AVDeviceInfoList* deviceList = null;
                AVDictionary* options = null;
                
                // A negative result or a null list means the device format cannot enumerate. In
                // that case nothing is added and nothing needs freeing.
                var result = ffmpeg.avdevice_list_input_sources(inputFormat, null, options, &deviceList);
                
                if (result >= 0 && deviceList != null)
                {
                    for (int i = 0; i < deviceList->nb_devices; i++)
                    {
                        var deviceInfo = deviceList->devices[i];
                        if (deviceInfo != null)
                        {
                            // The index is the position in FFmpeg's list, counting entries later
                            // rejected as non-video. If entry 0 is audio-only, the first camera
                            // gets DeviceIndex 1 and, on macOS, path "1:".
                            var camera = CreateCameraFromInfo(deviceInfo, i);
                            if (camera != null)
                            {
                                cameras.Add(camera);
                            }
                        }
                    }
                    
                    // Called only after the loop because the CameraDevice strings were already
                    // copied out with PtrToStringUTF8. Freeing earlier would leave the name
                    // pointers dangling.
                    ffmpeg.avdevice_free_list_devices(&deviceList);
                }
                
                if (options != null)
                {
                    ffmpeg.av_dict_free(&options);
                }
            }
            catch (Exception)
            {
            }
            
            return cameras;
        }

        /// <summary>
        /// Copies the native name and description into managed strings, rejects non-video entries,
        /// and builds a CameraDevice with an empty format list that the Enhance methods fill in
        /// later. The display Name prefers the description. The Path is derived from the device
        /// name, which is the identifier the platform formats open by.
        /// </summary>
        private static CameraDevice? CreateCameraFromInfo(AVDeviceInfo* deviceInfo, int index)
        {
            try
            {
                if (deviceInfo == null) return null;

                // A missing name becomes "Camera <index>". A missing description falls back to the
                // name, so Name is never left null.
                var deviceName = deviceInfo->device_name != null ? 
                    Marshal.PtrToStringUTF8((nint)deviceInfo->device_name) : $"Camera {index}";
                
                var deviceDescription = deviceInfo->device_description != null ? 
                    Marshal.PtrToStringUTF8((nint)deviceInfo->device_description) : deviceName;

                if (!IsVideoDevice(deviceInfo))
                {
                    return null;
                }

                var devicePath = GetDevicePath(deviceName, index);

                return new CameraDevice
                {
                    Name = !string.IsNullOrEmpty(deviceDescription) ? deviceDescription : deviceName,
                    Path = devicePath,
                    DeviceIndex = index,
                    SupportedFormats = new List<CameraFormat>()
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts the entry unless it lists media types and none of them is video. An entry with
        /// no media type array, or one that throws while being read, is treated as video, so
        /// cameras are included rather than dropped.
        /// </summary>
        private static bool IsVideoDevice(AVDeviceInfo* deviceInfo)
        {
            if (deviceInfo == null || deviceInfo->media_types == null)
                return true;

            try
            {
                for (int j = 0; j < deviceInfo->nb_media_types; j++)
                {
                    if (deviceInfo->media_types[j] == AVMediaType.AVMEDIA_TYPE_VIDEO)
                        return true;
                }
            }
            catch (Exception)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the string each platform's input format opens. Windows gets "video=&lt;name&gt;".
        /// Linux gets the name if it is already under /dev/, else /dev/video&lt;index&gt;, so entry
        /// 2 named "Integrated" becomes "/dev/video2". macOS gets "&lt;index&gt;:". Other platforms
        /// get the raw name.
        /// </summary>
        private static string GetDevicePath(string deviceName, int index)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return $"video={deviceName}";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                if (!deviceName.StartsWith("/dev/"))
                {
                    return $"/dev/video{index}";
                }
                return deviceName;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return $"{index}:";
            }

            return deviceName;
        }

        /// <summary>
        /// Tries four fixed modes through TestCameraFormat and keeps those that open, skipping
        /// List.Contains duplicates. If none open, or the input format is missing, the ten presets
        /// are returned instead.
        /// </summary>
        private static List<CameraFormat> ProbeBasicCameraFormats(CameraDevice camera, string inputFormatName)
        {
            var formats = new List<CameraFormat>();
            
            try
            {
                var inputFormat = ffmpeg.av_find_input_format(inputFormatName);
                if (inputFormat == null)
                {
                    return GetCommonVideoFormats();
                }

                var commonTests = new[]
                {
                    new { Width = 1920, Height = 1080, FPS = 30.0 },
                    new { Width = 1280, Height = 720,  FPS = 60.0 },
                    new { Width = 1280, Height = 720,  FPS = 30.0 },
                    new { Width = 640,  Height = 480,  FPS = 30.0 }
                };

                foreach (var test in commonTests)
                {
                    var format = TestCameraFormat(camera, inputFormat, test.Width, test.Height, test.FPS, AVPixelFormat.AV_PIX_FMT_NONE);
                    if (format != null && !formats.Contains(format))
                    {
                        formats.Add(format);
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return formats.Count > 0 ? formats : GetCommonVideoFormats();
        }

        /// <summary>
        /// Ten preset modes, all YUV 4:2:0, from 4K at 30 and 15 fps down to 320x240 at 30 fps. A
        /// new list is built on every call, so cameras given these presets never share one list
        /// instance.
        /// </summary>
        private static List<CameraFormat> GetCommonVideoFormats()
        {
            return new List<CameraFormat>
            {
                new CameraFormat { Width = 3840, Height = 2160, FrameRate = 30, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
                new CameraFormat { Width = 3840, Height = 2160, FrameRate = 15, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
                new CameraFormat { Width = 1920, Height = 1080, FrameRate = 60, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
                new CameraFormat { Width = 1920, Height = 1080, FrameRate = 30, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
                new CameraFormat { Width = 1920, Height = 1080, FrameRate = 25, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
                new CameraFormat { Width = 1280, Height = 720, FrameRate = 60, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
                new CameraFormat { Width = 1280, Height = 720, FrameRate = 30, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
                new CameraFormat { Width = 800, Height = 600, FrameRate = 30, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
                new CameraFormat { Width = 640, Height = 480, FrameRate = 30, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
                new CameraFormat { Width = 320, Height = 240, FrameRate = 30, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P }
            };
        }

        /// <summary>
        /// The single default device used whenever enumeration fails. Its path comes from
        /// GetDefaultCameraPath, so it matches the current OS's path syntax.
        /// </summary>
        private static List<CameraDevice> GetFallbackCameras()
        {
            return new List<CameraDevice>
            {
                new CameraDevice
                {
                    Name = "Default Camera",
                    Path = GetDefaultCameraPath(),
                    DeviceIndex = 0,
                    SupportedFormats = GetCommonVideoFormats()
                }
            };
        }

        /// <summary>
        /// Returns a guessed first device for each platform. Unknown platforms get "default".
        /// </summary>
        private static string GetDefaultCameraPath()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "video=Integrated Camera";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "/dev/video0";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "0:";
            }

            return "default";
        }

        /// <summary>
        /// Runs the full enumeration, including all probing, on every call, then matches Path
        /// case-insensitively. For example, "/DEV/VIDEO0" finds the "/dev/video0" fallback entry.
        /// Returns null when nothing matches.
        /// </summary>
        public static CameraDevice? GetCameraByPath(string path)
        {
            var cameras = GetCameraDevices();
            return cameras?.FirstOrDefault(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsCameraAvailable(CameraDevice camera)
        {
            // Available when one of the camera's known formats opens, or 640x480 at 30 fps.
            if (camera == null) return false;

            try
            {
                // An unsupported OS throws here, and the catch below reports the camera as
                // unavailable.
                var inputFormatName = GetInputFormatForCurrentPlatform();
                var inputFormat = ffmpeg.av_find_input_format(inputFormatName);
                if (inputFormat == null) return false;

                if (camera.SupportedFormats != null)
                {
                    // Stored formats are tried in list order, and the check stops at the first one
                    // that opens, so a long preset list can mean many trial opens before a
                    // success.
                    foreach (var f in camera.SupportedFormats)
                    {
                        if (TestCameraFormat(camera, inputFormat, f.Width, f.Height, f.FrameRate, f.PixelFormat) != null)
                            return true;
                    }
                }
                // The last resort uses the same mode as the smallest of ProbeBasicCameraFormats'
                // tests, and leaves the pixel format to the device.
                return TestCameraFormat(camera, inputFormat, 640, 480, 30.0, AVPixelFormat.AV_PIX_FMT_NONE) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps the OS to the FFmpeg device input format used elsewhere in this class. Any other OS
        /// throws PlatformNotSupportedException.
        /// </summary>
        private static string GetInputFormatForCurrentPlatform()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return "dshow";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return "v4l2";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return "avfoundation";
            
            throw new PlatformNotSupportedException();
        }
    }
}
