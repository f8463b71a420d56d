/*
 * Discovers video capture devices through FFmpeg's libavdevice and fills each one with the formats
 * it accepts. GetCameraDevices initializes FFmpeg and picks the platform's input device (dshow,
 * v4l2 or avfoundation). It lists devices through one shared avdevice routine and substitutes
 * platform fallback devices when none are listed. Then it replaces each camera's SupportedFormats
 * with the result of a platform probe that calls TestCameraFormat once per candidate format. Every
 * stage catches errors and degrades to fixed defaults, so discovery returns at least one camera,
 * each with a non-empty format list, instead of throwing.
 */
using FFmpeg.AutoGen;
using System.Runtime.InteropServices;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Camera;
public partial class PureFFmpegCameraManager
{
    // Стандартные разрешения по категориям
    private static readonly List<(int width, int height)> StandardResolutions = new()
    {
        (1920, 1080), (1280, 720), (640, 480), (320, 240),
        (800, 600), (1024, 768), (1366, 768), (1600, 900),
        (3840, 2160), (2560, 1440)
    };

    // Стандартные частоты кадров
    private static readonly List<double> StandardFrameRates = new()
    {
        60.0, 30.0, 25.0, 24.0, 15.0, 10.0, 5.0
    };

    // Распространенные пиксельные форматы
    private static readonly List<AVPixelFormat> CommonPixelFormats = new()
    {
        AVPixelFormat.AV_PIX_FMT_YUV420P,
        AVPixelFormat.AV_PIX_FMT_YUYV422,
        AVPixelFormat.AV_PIX_FMT_UYVY422,
        AVPixelFormat.AV_PIX_FMT_RGB24,
        AVPixelFormat.AV_PIX_FMT_BGR24,
        AVPixelFormat.AV_PIX_FMT_ARGB,
        AVPixelFormat.AV_PIX_FMT_BGRA,
        AVPixelFormat.AV_PIX_FMT_NV12,
        AVPixelFormat.AV_PIX_FMT_NV21
    };
    /// <summary>
    /// Получает список камер
    /// </summary>
    public static List<CameraDevice> GetCameraDevices()
    {
        // Every failure below, including the unsupported-platform exception, ends in this catch
        // and yields the single default camera from GetFallbackCameras.
        try
        {
            // This must run before any av_find_input_format call, because avdevice_register_all is
            // what makes the dshow, v4l2 and avfoundation input devices findable.
            InitializeFFmpeg();

            // Platforms are checked in the order Windows, Linux, macOS; any other platform throws
            // and so drops to the fallback.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return GetWindowsCameras();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return GetLinuxCameras();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return GetMacOSCameras();
            }
            else
            {
                throw new PlatformNotSupportedException($"Неподдерживаемая платформа: {RuntimeInformation.OSDescription}");
            }
        }
        catch (Exception)
        {
            // Fallback к стандартному списку
            return GetFallbackCameras();
        }
    }
    private static void InitializeFFmpeg()
    {
        try
        {
            // A null or empty LibDirPath leaves ffmpeg.RootPath unchanged.
            if (!string.IsNullOrEmpty(FFmpegOptions.LibDirPath))
            {
                // RootPath tells FFmpeg.AutoGen where to load the native libraries from, so it is
                // set before the first native call below.
                ffmpeg.RootPath = FFmpegOptions.LibDirPath;
            }

            // Регистрация устройств
            ffmpeg.avdevice_register_all();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Lists DirectShow devices, substitutes one assumed device when the list is empty, then probes
    /// each camera. Any exception discards the partial result in favour of the generic fallback
    /// camera.
    /// </summary>
    private static unsafe List<CameraDevice> GetWindowsCameras()
    {
        var cameras = new List<CameraDevice>();

        try
        {
            var inputFormat = ffmpeg.av_find_input_format("dshow");
            // A null result means this FFmpeg build has no dshow device, so no listing is
            // attempted.
            if (inputFormat == null) return GetFallbackCameras();

            // Используем avdevice API вместо парсинга команд
            cameras.AddRange(GetCamerasUsingAvdeviceAPI(inputFormat));

            // An empty listing is not treated as an error; the fixed 'Integrated Camera' device is
            // added with no check that it exists.
            if (cameras.Count == 0)
            {
                cameras.AddRange(GetWindowsFallbackCameras());
            }

            // Проверяем поддержку форматов для каждой камеры
            foreach (var camera in cameras)
            {
                // The probe result replaces the formats set earlier, including the fallback
                // device's common formats, so probing decides each camera's final list.
                camera.SupportedFormats = ProbeWindowsCameraFormats(camera);
            }
        }
        catch (Exception)
        {
            return GetFallbackCameras();
        }

        return cameras;
    }
    /// <summary>
    /// Uses the same path that GetDefaultCameraPath returns on Windows.
    /// </summary>
    private static List<CameraDevice> GetWindowsFallbackCameras()
    {
        return new List<CameraDevice>
        {
            new CameraDevice
            {
                Name = "Default Camera",
                Path = "video=Integrated Camera",
                DeviceIndex = 0,
                SupportedFormats = GetCommonVideoFormats()
            }
        };
    }
    /// <summary>
    /// Tries every combination of the standard tables in table order, 10 resolutions × 7 frame
    /// rates × 9 pixel formats, which is 630 TestCameraFormat calls per camera. Each non-null
    /// result is kept in that order.
    /// </summary>
    private static unsafe List<CameraFormat> ProbeWindowsCameraFormats(CameraDevice camera)
    {
        var formats = new List<CameraFormat>();

        try
        {
            var inputFormat = ffmpeg.av_find_input_format("dshow");
            if (inputFormat == null) return GetCommonVideoFormats();

            foreach (var (width, height) in StandardResolutions)
            {
                foreach (var frameRate in StandardFrameRates)
                {
                    foreach (var pixelFormat in CommonPixelFormats)
                    {
                        var format = TestCameraFormat(camera, inputFormat, width, height, frameRate, pixelFormat);
                        if (format != null)
                            formats.Add(format);
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // If every combination fails, the common formats are returned. If the probe throws after
        // some successes, only those successes are kept.
        return formats.Count > 0 ? formats : GetCommonVideoFormats();
    }

    /// <summary>
    /// Follows the same steps as the Windows listing, using the v4l2 device and a disk-based
    /// fallback.
    /// </summary>
    private static unsafe List<CameraDevice> GetLinuxCameras()
    {
        var cameras = new List<CameraDevice>();

        try
        {
            var inputFormat = ffmpeg.av_find_input_format("v4l2");
            if (inputFormat == null) return GetFallbackCameras();

            cameras.AddRange(GetCamerasUsingAvdeviceAPI(inputFormat));

            if (cameras.Count == 0)
            {
                cameras.AddRange(GetLinuxFallbackCameras());
            }

            foreach (var camera in cameras)
            {
                camera.SupportedFormats = ProbeLinuxCameraFormats(camera);
            }
        }
        catch (Exception)
        {
            return GetFallbackCameras();
        }

        return cameras;
    }

    /// <summary>
    /// Checks only /dev/video0 through /dev/video3, so nodes numbered 4 and up are not found here.
    /// If none exist, /dev/video0 is still returned, so the list is never empty.
    /// </summary>
    private static List<CameraDevice> GetLinuxFallbackCameras()
    {
        var cameras = new List<CameraDevice>();

        for (int i = 0; i < 4; i++)
        {
            string path = $"/dev/video{i}";
            // Name and DeviceIndex come from the node number: for example, /dev/video2 becomes
            // 'Camera 2' with index 2, so indexes skip when lower nodes are absent.
            if (File.Exists(path))
            {
                cameras.Add(new CameraDevice
                {
                    Name = $"Camera {i}",
                    Path = path,
                    DeviceIndex = i,
                    SupportedFormats = GetCommonVideoFormats()
                });
            }
        }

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
    /// A smaller grid than on Windows: 3 resolutions × 3 frame rates × 2 pixel formats, which is 18
    /// TestCameraFormat calls per camera.
    /// </summary>
    private static unsafe List<CameraFormat> ProbeLinuxCameraFormats(CameraDevice camera)
    {
        var formats = new List<CameraFormat>();

        try
        {
            var inputFormat = ffmpeg.av_find_input_format("v4l2");
            if (inputFormat == null) return GetCommonVideoFormats();

            var testResolutions = new[] { (1920, 1080), (1280, 720), (640, 480) };
            var testFrameRates = new[] { 30.0, 25.0, 15.0 };
            var testPixelFormats = new[] {
            AVPixelFormat.AV_PIX_FMT_YUV420P,
            AVPixelFormat.AV_PIX_FMT_YUYV422
        };

            foreach (var (width, height) in testResolutions)
            {
                foreach (var frameRate in testFrameRates)
                {
                    foreach (var pixelFormat in testPixelFormats)
                    {
                        var format = TestCameraFormat(camera, inputFormat, width, height, frameRate, pixelFormat);
                        if (format != null)
                            formats.Add(format);
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // Falls back to the common formats only when no combination succeeded.
        return formats.Count > 0 ? formats : GetCommonVideoFormats();
    }

    /// <summary>
    /// Follows the same steps as the other platform listings, using the avfoundation device.
    /// </summary>
    private static unsafe List<CameraDevice> GetMacOSCameras()
    {
        var cameras = new List<CameraDevice>();

        try
        {
            var inputFormat = ffmpeg.av_find_input_format("avfoundation");
            if (inputFormat == null) return GetFallbackCameras();

            cameras.AddRange(GetCamerasUsingAvdeviceAPI(inputFormat));

            if (cameras.Count == 0)
            {
                cameras.AddRange(GetMacOSFallbackCameras());
            }

            foreach (var camera in cameras)
            {
                camera.SupportedFormats = ProbeMacOSCameraFormats(camera);
            }
        }
        catch (Exception)
        {
            return GetFallbackCameras();
        }

        return cameras;
    }

    /// <summary>
    /// The '0:' path follows the '{index}:' form that GetDevicePath builds for listed devices.
    /// </summary>
    private static List<CameraDevice> GetMacOSFallbackCameras()
    {
        return new List<CameraDevice>
    {
        new CameraDevice
        {
            Name = "Default Camera",
            Path = "0:", // Первое видеоустройство
            DeviceIndex = 0,
            SupportedFormats = GetCommonVideoFormats()
        }
    };
    }
    /// <summary>
    /// Makes 3 resolutions × 3 frame rates = 9 calls, each passing AV_PIX_FMT_NONE rather than a
    /// specific pixel format.
    /// </summary>
    private static unsafe List<CameraFormat> ProbeMacOSCameraFormats(CameraDevice camera)
    {
        var formats = new List<CameraFormat>();

        try
        {
            var inputFormat = ffmpeg.av_find_input_format("avfoundation");
            if (inputFormat == null) return GetCommonVideoFormats();

            // macOS поддерживает широкий диапазон разрешений
            var testResolutions = new[] { (1920, 1080), (1280, 720), (640, 480) };
            var testFrameRates = new[] { 60.0, 30.0, 24.0 };

            foreach (var (width, height) in testResolutions)
            {
                foreach (var frameRate in testFrameRates)
                {
                    // AVFoundation лучше работает без указания pixel_format
                    var format = TestCameraFormat(camera, inputFormat, width, height, frameRate, AVPixelFormat.AV_PIX_FMT_NONE);
                    if (format != null)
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
    /// Универсальный метод получения камер через avdevice API (для всех платформ)
    /// </summary>
    private static unsafe List<CameraDevice> GetCamerasUsingAvdeviceAPI(AVInputFormat* inputFormat)
    {
        // Each non-null entry is turned into a CameraDevice. Rejected entries are skipped but
        // still use up their position, so DeviceIndex is the entry's position in FFmpeg's list,
        // not a count of kept cameras.
        var cameras = new List<CameraDevice>();

        try
        {
            // Создаем список устройств
            AVDeviceInfoList* deviceList = null;
            AVDictionary* options = null;

            // avdevice_list_input_sources работает на всех платформах
            if (ffmpeg.avdevice_list_input_sources(inputFormat, null, options, &deviceList) >= 0 && deviceList != null)
            {
                // The list is read only when the return value is non-negative and the list is
                // non-null; otherwise the result stays empty and the caller's fallback takes over.
                for (int i = 0; i < deviceList->nb_devices; i++)
                {
                    AVDeviceInfo* deviceInfo = deviceList->devices[i];
                    if (deviceInfo != null)
                    {
                        var camera = CreateCameraFromInfo(deviceInfo, i);
                        if (camera != null)
                            cameras.Add(camera);
                    }
                }

                // The list is freed only after CreateCameraFromInfo has copied every name into
                // managed strings, because the CameraDevice objects keep no pointers into it.
                ffmpeg.avdevice_free_list_devices(&deviceList);
            }

            // Освобождаем опции
            if (options != null)
            {
                ffmpeg.av_dict_free(&options);
            }
        }
        catch (Exception)
        {
            // Fallback обработается в вызывающих методах
        }

        return cameras;
    }
    /// <summary>
    /// Создает CameraDevice из AVDeviceInfo
    /// </summary>
    private static unsafe CameraDevice? CreateCameraFromInfo(AVDeviceInfo* deviceInfo, int index)
    {
        // Name prefers device_description, then device_name, then 'Camera {index}', while the path
        // is always built from device_name. For example, an entry named 'USB Cam' with no
        // description gets Name 'USB Cam' and, on Windows, Path 'video=USB Cam'. Entries whose
        // media types include no video return null.
        try
        {
            if (deviceInfo == null) return null;

            // Получаем имя устройства
            string deviceName = deviceInfo->device_name != null ?
                Marshal.PtrToStringUTF8((IntPtr)deviceInfo->device_name) ?? $"Camera {index}" :
                $"Camera {index}";

            // Получаем описание устройства
            string deviceDesc = deviceInfo->device_description != null ?
                Marshal.PtrToStringUTF8((IntPtr)deviceInfo->device_description) ?? deviceName :
                deviceName;

            // Проверяем, что это видеоустройство (для macOS)
            if (!IsVideoDevice(deviceInfo)) return null;

            // Формируем путь устройства в зависимости от платформы
            string devicePath = GetDevicePath(deviceName, index);

            return new CameraDevice
            {
                Name = !string.IsNullOrEmpty(deviceDesc) ? deviceDesc : deviceName,
                Path = devicePath,
                DeviceIndex = index,
                SupportedFormats = new List<CameraFormat>() // Будет заполняться позже
            };
        }
        catch (Exception)
        {
            // Any marshalling error drops only this entry, and the enumeration loop continues with
            // the next one.
            return null;
        }
    }
    /// <summary>
    /// Формирует путь устройства в зависимости от платформы
    /// </summary>
    private static string GetDevicePath(string deviceName, int index)
    {
        // Builds the string that the platform's input device opens. Windows gets 'video=<name>'.
        // Linux keeps a name already under /dev/, and otherwise index 1 becomes /dev/video1. macOS
        // turns index 1 into '1:', and other platforms keep the raw name.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return $"video={deviceName}";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Для Linux v4l2 устройства обычно имеют формат /dev/videoX
            if (!deviceName.StartsWith("/dev/"))
            {
                // The list position becomes the node number here, not the device name.
                return $"/dev/video{index}";
            }
            return deviceName;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Для macOS avfoundation использует числовые индексы
            return $"{index}:";
        }
        else
        {
            return deviceName;
        }
    }

    /// <summary>
    /// Проверяет, является ли устройство видеоустройством
    /// </summary>
    private static unsafe bool IsVideoDevice(AVDeviceInfo* deviceInfo)
    {
        // Если нет информации о типе устройства, считаем что это видеоустройство
        if (deviceInfo == null || deviceInfo->media_types == null) return true;

        // A device counts as video when any of its nb_media_types entries is AVMEDIA_TYPE_VIDEO. A
        // list with only audio entries, or a count of 0, returns false, and CreateCameraFromInfo
        // then drops the device.
        try
        {
            // Проверяем тип медиа в массиве media_types
            for (int i = 0; i < deviceInfo->nb_media_types; i++)
            {
                if (deviceInfo->media_types[i] == AVMediaType.AVMEDIA_TYPE_VIDEO)
                    return true;
            }
        }
        catch (Exception)
        {
            // Если не можем определить тип, считаем что это видеоустройство
            return true;
        }

        return false;
    }
    /// <summary>
    /// Стандартные форматы для всех платформ
    /// </summary>
    private static List<CameraFormat> GetCommonVideoFormats()
    {
        // Six fixed formats, all YUV420P, from 1920x1080 down to 320x240. Each call builds a new
        // list, so cameras never share a mutable format list.
        return new List<CameraFormat>
        {
            new CameraFormat { Width = 1920, Height = 1080, FrameRate = 30, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
            new CameraFormat { Width = 1920, Height = 1080, FrameRate = 25, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
            new CameraFormat { Width = 1280, Height = 720, FrameRate = 60, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
            new CameraFormat { Width = 1280, Height = 720, FrameRate = 30, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
            new CameraFormat { Width = 640, Height = 480, FrameRate = 30, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P },
            new CameraFormat { Width = 320, Height = 240, FrameRate = 30, PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P }
        };
    }

    /// <summary>
    /// Fallback список камер (кросс-платформенный)
    /// </summary>
    private static List<CameraDevice> GetFallbackCameras()
    {
        // This single 'Default Camera' is what discovery returns after any exception.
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
    /// Возвращает путь к камере по умолчанию для текущей платформы
    /// </summary>
    private static string GetDefaultCameraPath()
    {
        // Checks platforms in the same order as GetCameraDevices, but returns 'default' on other
        // platforms instead of throwing.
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
        else
        {
            return "default";
        }
    }


    /// <summary>
    /// Получает камеру по пути.
    /// </summary>
    public static CameraDevice? GetCameraByPath(string path)
    {
        // Runs a full discovery on every call, including format probing for each camera. Path
        // matching is ordinal and case-insensitive, so '/DEV/VIDEO0' finds '/dev/video0'; no match
        // returns null.
        var cameras = GetCameraDevices();
        return cameras?.FirstOrDefault(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
    }

    public static unsafe bool IsCameraAvailable(CameraDevice camera)
    {
        // A null camera is reported unavailable without calling FFmpeg.
        if (camera == null) return false;

        try
        {
            // This method doesn't call InitializeFFmpeg, so it depends on device registration
            // having already run, for example through GetCameraDevices. On an unsupported platform
            // the lookup throws, and the catch returns false.
            var inputFormat = ffmpeg.av_find_input_format(GetInputFormatForCurrentPlatform());
            if (inputFormat == null) return false;

            // Availability means that one of the camera's known formats opens, or 640x480 at 30 fps
            // with the pixel format left to the device.
            if (camera.SupportedFormats != null)
            {
                // Formats are tried in list order, and the first one that opens ends the search.
                foreach (var f in camera.SupportedFormats)
                {
                    if (TestCameraFormat(camera, inputFormat, f.Width, f.Height, f.FrameRate, f.PixelFormat) != null)
                        return true;
                }
            }
            return TestCameraFormat(camera, inputFormat, 640, 480, 30.0, AVPixelFormat.AV_PIX_FMT_NONE) != null;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Maps the platform to the input device name used by IsCameraAvailable; the per-platform
    /// methods hard-code the same three names.
    /// </summary>
    private static string GetInputFormatForCurrentPlatform()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return "dshow";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return "v4l2";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return "avfoundation";

        // On other platforms this throws, and IsCameraAvailable's catch turns the exception into
        // false.
        throw new PlatformNotSupportedException();
    }
}
