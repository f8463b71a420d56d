/*
 * Lists capture devices through the platform's FFmpeg device input: dshow on Windows, v4l2 on
 * Linux, avfoundation on macOS. The result is null on any other OS. It is an empty list when the
 * FFmpeg libraries cannot be loaded or the input cannot list sources. Otherwise it holds one
 * Device per named entry. The method argument appears only in the warning text.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CallaVia.Studio.Camera.FFmpeg;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Camera;

/// <summary>
/// Lists capture devices through FFmpeg's avdevice input of the platform (dshow, v4l2,
/// avfoundation). Without FFmpeg the list is empty; null means the platform has no such input.
/// </summary>
public static unsafe class FFmpegCameraManager
{
    public static List<Device>? GetCameraDevices(CameraDetectionMethod method = CameraDetectionMethod.Auto)
    {
        string? inputName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "dshow"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "v4l2"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "avfoundation"
            : null;
        if (inputName is null)
            return null;

        try
        {
            // Device inputs must be registered before av_find_input_format can find them. This is
            // also the first native call, so a missing library surfaces here.
            ffmpeg.avdevice_register_all();
        }
        catch (Exception exception) when (exception is NotSupportedException or DllNotFoundException
                                              or EntryPointNotFoundException)
        {
            Trace.TraceWarning($"[FFmpegCameraManager] FFmpeg is unavailable; no cameras listed ({method}): {exception.Message}");
            return [];
        }

        var input = ffmpeg.av_find_input_format(inputName);
        var devices = new List<Device>();
        AVDeviceInfoList* list = null;
        if (input == null || ffmpeg.avdevice_list_input_sources(input, null, null, &list) < 0 || list == null)
            return devices;

        try
        {
            for (var i = 0; i < list->nb_devices; i++)
            {
                var info = list->devices[i];
                // The name becomes the device path, so entries without one are skipped.
                if (info == null || info->device_name == null) continue;
                var path = Marshal.PtrToStringUTF8((nint)info->device_name)!;
                var description = info->device_description == null
                    ? null
                    : Marshal.PtrToStringUTF8((nint)info->device_description);
                // A missing or empty description falls back to the path, so every Device has a
                // display name.
                devices.Add(new Device { Path = path, Name = string.IsNullOrEmpty(description) ? path : description });
            }
        }
        finally
        {
            // The native list is freed even if marshalling an entry throws.
            ffmpeg.avdevice_free_list_devices(&list);
        }
        return devices;
    }
}
