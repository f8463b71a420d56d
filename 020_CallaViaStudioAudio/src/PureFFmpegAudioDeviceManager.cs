/*
 * Finds audio devices through FFmpeg's libavdevice and gives each one a path FFmpeg can open and a
 * list of sample formats. GetAudioDevices registers the device formats and then picks a backend by
 * operating system: dshow on Windows, pulse plus alsa on Linux, avfoundation on macOS. Each
 * backend lists sources, substitutes hard-coded default entries when it finds none, and probes
 * formats by opening the device once per candidate. Failures are caught at every level and turned
 * into fallback lists, so GetAudioDevices returns a non-empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FFmpeg.AutoGen;
using System.Runtime.InteropServices;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Audio;

public class PureFFmpegAudioDeviceManager
{
    public static List<AudioDevice> GetInputAudioDevices()
    {
        return GetAudioDevices(inputDevices: true);
    }

    /// <summary>
    /// Keeps only the devices that IsDeviceAvailable can open at 44100 Hz stereo S16, so each
    /// device costs a real open attempt and the result can be empty.
    /// </summary>
    public static List<AudioDevice> GetAvailableInputAudioDevices()
    {
        return GetInputAudioDevices().Where(d => IsDeviceAvailable(d)).ToList();
    }

    public static List<AudioDevice> GetAvailableOutputAudioDevices()
    {
        return GetOutputAudioDevices().Where(d => IsDeviceAvailable(d)).ToList();
    }

    public static List<AudioDevice> GetOutputAudioDevices()
    {
        return GetAudioDevices(inputDevices: false);
    }

    /// <summary>
    /// On Linux and macOS both directions list FFmpeg input sources; the flag decides which
    /// fallback entries are built and, on Windows, whether enumeration runs at all.
    /// </summary>
    public static List<AudioDevice> GetAudioDevices(bool inputDevices = true)
    {
        try
        {
            // Exceptions from loading the native libraries reach the catch below, which returns
            // the generic fallback list.
            InitializeFFmpeg();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return GetWindowsAudioDevices(inputDevices);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return GetLinuxAudioDevices(inputDevices);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return GetMacOSAudioDevices(inputDevices);
            }
            else
            {
                throw new PlatformNotSupportedException("Неподдерживаемая платформа: " + RuntimeInformation.OSDescription);
            }
        }
        catch (Exception)
        {
            return GetFallbackDevices(inputDevices);
        }
    }

    private static void InitializeFFmpeg()
    {
        try
        {
            // RootPath tells the bindings where to load the native libraries from, so it is set
            // before avdevice_register_all, which needs them loaded.
            if (!string.IsNullOrEmpty(FFmpegOptions.LibDirPath))
                ffmpeg.RootPath = FFmpegOptions.LibDirPath;
            // Registers device formats such as dshow, pulse, alsa and avfoundation so that
            // av_find_input_format can find them by name.
            ffmpeg.avdevice_register_all();
        }
        catch (Exception)
        {
            throw;
        }
    }

    private static unsafe List<AudioDevice> GetWindowsAudioDevices(bool inputDevices)
    {
        var devices = new List<AudioDevice>();

        try
        {
            // A null format means this FFmpeg build has no DirectShow input, so the generic list
            // is returned.
            var format = ffmpeg.av_find_input_format("dshow");
            if (format == null)
            {
                return GetFallbackDevices(inputDevices);
            }

            // Only input lists are enumerated here; an output request arrives at the empty-list
            // check and gets the single Windows default speaker entry.
            if (inputDevices)
            {
                devices.AddRange(GetDevicesUsingAvdeviceAPI(format, null));
            }

            if (devices.Count == 0)
            {
                devices.AddRange(GetWindowsFallbackDevices(inputDevices));
            }

            // Probing opens the device once per candidate format, so this loop costs up to six
            // opens per device, and it replaces whatever format list the device carried before.
            foreach (var device in devices)
            {
                device.AvailableFormats = ProbeDeviceFormats(device, "dshow");
            }
        }
        catch (Exception)
        {
            return GetFallbackDevices(inputDevices);
        }

        return devices;
    }

    private static List<AudioDevice> GetWindowsFallbackDevices(bool inputDevices)
    {
        var devices = new List<AudioDevice>();

        if (inputDevices)
        {
            // The path uses the same audio= prefix that CreateDeviceFromInfo gives to enumerated
            // Windows devices.
            devices.Add(new AudioDevice
            {
                Name = "Default Microphone",
                Path = "audio=default",
                IsInput = true,
                AvailableFormats = GetCommonAudioFormats()
            });
        }
        else
        {
            devices.Add(new AudioDevice
            {
                Name = "Default Speakers",
                Path = "audio=default",
                IsInput = false,
                AvailableFormats = GetCommonAudioFormats()
            });
        }

        return devices;
    }

    private static List<AudioDevice> GetLinuxAudioDevices(bool inputDevices)
    {
        var devices = new List<AudioDevice>();

        try
        {
            // Pulse sources are added before ALSA sources so that the grouping below keeps the
            // pulse entry when both backends report the same name.
            var pulseDevices = GetLinuxDevicesForFormat("pulse", inputDevices);
            devices.AddRange(pulseDevices);

            var alsaDevices = GetLinuxDevicesForFormat("alsa", inputDevices);
            devices.AddRange(alsaDevices);

            // Deduplicates by Name, ignoring case, and keeps the first entry of each group; for
            // example, pulse 'Built-in Audio' and alsa 'built-in audio' collapse to the pulse
            // entry, while entries with different names both stay.
            devices = devices.GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                            .Select(g => g.First())
                            .ToList();

            if (devices.Count == 0)
            {
                devices.AddRange(GetLinuxFallbackDevices(inputDevices));
            }
        }
        catch (Exception)
        {
            return GetFallbackDevices(inputDevices);
        }

        return devices;
    }

    /// <summary>
    /// Returns an empty list instead of throwing when the format is missing or any step fails, so
    /// one missing backend does not hide the other.
    /// </summary>
    private static unsafe List<AudioDevice> GetLinuxDevicesForFormat(string formatName, bool inputDevices)
    {
        var devices = new List<AudioDevice>();

        try
        {
            var format = ffmpeg.av_find_input_format(formatName);
            if (format == null)
            {
                return devices;
            }

            var nativeDevices = GetDevicesUsingAvdeviceAPI(format, null);
            devices.AddRange(nativeDevices);

            foreach (var device in devices)
            {
                if (formatName == "alsa")
                {
                    // ALSA paths get the hw: prefix, which IsDeviceAvailable reads to open them
                    // through ALSA.
                    if (!device.Path.StartsWith("hw:"))
                    {
                        device.Path = "hw:" + device.Path;
                    }
                }

                // Runs after the hw: prefix is added, so each probe opens the same path the device
                // will carry.
                device.AvailableFormats = ProbeDeviceFormats(device, formatName);
            }
        }
        catch (Exception)
        {
        }

        return devices;
    }

    /// <summary>
    /// Offers one pulse entry and one ALSA entry for each direction; the hw:0 path makes
    /// IsDeviceAvailable test the ALSA entry through alsa.
    /// </summary>
    private static List<AudioDevice> GetLinuxFallbackDevices(bool inputDevices)
    {
        var devices = new List<AudioDevice>();

        if (inputDevices)
        {
            devices.Add(new AudioDevice
            {
                Name = "PulseAudio Default",
                Path = "default",
                IsInput = true,
                AvailableFormats = GetCommonAudioFormats()
            });

            devices.Add(new AudioDevice
            {
                Name = "ALSA Default",
                Path = "hw:0",
                IsInput = true,
                AvailableFormats = GetCommonAudioFormats()
            });
        }
        else
        {
            devices.Add(new AudioDevice
            {
                Name = "PulseAudio Default",
                Path = "default",
                IsInput = false,
                AvailableFormats = GetCommonAudioFormats()
            });

            devices.Add(new AudioDevice
            {
                Name = "ALSA Default",
                Path = "hw:0",
                IsInput = false,
                AvailableFormats = GetCommonAudioFormats()
            });
        }

        return devices;
    }

    private static unsafe List<AudioDevice> GetMacOSAudioDevices(bool inputDevices)
    {
        var devices = new List<AudioDevice>();

        try
        {
            // A null format means this FFmpeg build has no AVFoundation input.
            var format = ffmpeg.av_find_input_format("avfoundation");
            if (format == null)
            {
                return GetFallbackDevices(inputDevices);
            }

            // Both input and output requests list avfoundation input sources here.
            devices.AddRange(GetDevicesUsingAvdeviceAPI(format, null));

            if (devices.Count == 0)
            {
                devices.AddRange(GetMacOSFallbackDevices(inputDevices));
            }

            foreach (var device in devices)
            {
                device.AvailableFormats = ProbeDeviceFormats(device, "avfoundation");
            }
        }
        catch (Exception)
        {
            return GetFallbackDevices(inputDevices);
        }

        return devices;
    }

    private static List<AudioDevice> GetMacOSFallbackDevices(bool inputDevices)
    {
        var devices = new List<AudioDevice>();

        if (inputDevices)
        {
            // The ':0' path uses avfoundation's video:audio form and selects audio device index 0
            // with no video.
            devices.Add(new AudioDevice
            {
                Name = "Default Microphone",
                Path = ":0",
                IsInput = true,
                AvailableFormats = GetCommonAudioFormats()
            });
        }
        else
        {
            devices.Add(new AudioDevice
            {
                Name = "Default Speakers",
                Path = ":0",
                IsInput = false,
                AvailableFormats = GetCommonAudioFormats()
            });
        }

        return devices;
    }

    /// <summary>
    /// Asks the device format for its sources through avdevice_list_input_sources; a negative
    /// return or a null list gives an empty result, and every caller passes deviceName as null.
    /// </summary>
    private static unsafe List<AudioDevice> GetDevicesUsingAvdeviceAPI(AVInputFormat* inputFormat, string deviceName)
    {
        var devices = new List<AudioDevice>();

        try
        {
            AVDeviceInfoList* deviceList = null;
            AVDictionary* options = null;

            int ret = ffmpeg.avdevice_list_input_sources(inputFormat, deviceName, options, &deviceList);

            if (ret >= 0 && deviceList != null)
            {
                // Entries that are null, not audio, or fail to convert are skipped; the native
                // list is freed only after every entry has been read into managed strings.
                for (int i = 0; i < deviceList->nb_devices; i++)
                {
                    var deviceInfo = deviceList->devices[i];
                    if (deviceInfo != null)
                    {
                        // Every entry is marked as input, whichever direction the caller asked
                        // for.
                        var device = CreateDeviceFromInfo(deviceInfo, isInput: true);
                        if (device != null)
                        {
                            devices.Add(device);
                        }
                    }
                }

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

        return devices;
    }

    /// <summary>
    /// Name prefers the description, then the raw device name, then 'Unknown Device'. On Windows
    /// the path wraps the name for dshow, so 'Microphone (USB)' becomes audio="Microphone (USB)".
    /// Returns null for non-audio entries or on any error.
    /// </summary>
    private static unsafe AudioDevice CreateDeviceFromInfo(AVDeviceInfo* deviceInfo, bool isInput)
    {
        try
        {
            if (deviceInfo == null)
                return null;

            var devicePath = deviceInfo->device_name != null
                ? Marshal.PtrToStringUTF8((IntPtr)deviceInfo->device_name) ?? "Unknown Device"
                : "Unknown Device";

            var description = deviceInfo->device_description != null
                ? Marshal.PtrToStringUTF8((IntPtr)deviceInfo->device_description) ?? devicePath
                : devicePath;

            if (!IsAudioDevice(deviceInfo))
                return null;

            return new AudioDevice
            {
                Name = !string.IsNullOrEmpty(description) ? description : devicePath,
                Path = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? $"audio=\"{devicePath}\"" : devicePath,
                IsInput = isInput,
                AvailableFormats = new List<AudioFormat>()
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Treats a missing media type list as audio, so backends that report no types keep all their
    /// entries; an entry whose types include no audio returns false.
    /// </summary>
    private static unsafe bool IsAudioDevice(AVDeviceInfo* deviceInfo)
    {
        if (deviceInfo == null || deviceInfo->media_types == null)
            return true;

        try
        {
            for (int i = 0; i < deviceInfo->nb_media_types; i++)
            {
                if (deviceInfo->media_types[i] == AVMediaType.AVMEDIA_TYPE_AUDIO)
                {
                    return true;
                }
            }
        }
        catch (Exception)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tries six fixed rate, channel and sample-format combinations and keeps the ones that open;
    /// when none open or the format is missing, the full common list is returned instead, so the
    /// result is never empty.
    /// </summary>
    private static unsafe List<AudioFormat> ProbeDeviceFormats(AudioDevice device, string inputFormatName)
    {
        var formats = new List<AudioFormat>();

        try
        {
            var inputFormat = ffmpeg.av_find_input_format(inputFormatName);
            if (inputFormat == null)
            {
                return GetCommonAudioFormats();
            }

            // Same six entries, in the same order, as GetCommonAudioFormats.
            var commonFormats = new[]
            {
                (Rate: 44100, Channels: 1, Format: AVSampleFormat.AV_SAMPLE_FMT_S16),
                (Rate: 44100, Channels: 2, Format: AVSampleFormat.AV_SAMPLE_FMT_S16),
                (Rate: 48000, Channels: 1, Format: AVSampleFormat.AV_SAMPLE_FMT_S16),
                (Rate: 48000, Channels: 2, Format: AVSampleFormat.AV_SAMPLE_FMT_S16),
                (Rate: 44100, Channels: 1, Format: AVSampleFormat.AV_SAMPLE_FMT_FLT),
                (Rate: 44100, Channels: 2, Format: AVSampleFormat.AV_SAMPLE_FMT_FLT),
            };

            foreach (var format in commonFormats)
            {
                if (TestDeviceFormat(device, inputFormat, format.Rate, format.Channels, format.Format))
                {
                    formats.Add(new AudioFormat
                    {
                        SampleRate = format.Rate,
                        Channels = format.Channels,
                        SampleFormat = format.Format
                    });
                }
            }
        }
        catch (Exception)
        {
        }

        return formats.Count > 0 ? formats : GetCommonAudioFormats();
    }

    /// <summary>
    /// Opens the device with sample_rate and channels options and reports whether the open
    /// succeeded; the context is closed right away, so true means only that the device accepted the
    /// open.
    /// </summary>
    private static unsafe bool TestDeviceFormat(AudioDevice device, AVInputFormat* inputFormat,
                                              int sampleRate, int channels, AVSampleFormat sampleFormat)
    {
        try
        {
            var formatContext = ffmpeg.avformat_alloc_context();
            if (formatContext == null)
                return false;

            AVDictionary* options = null;

            ffmpeg.av_dict_set(&options, "sample_rate", sampleRate.ToString(), 0);
            ffmpeg.av_dict_set(&options, "channels", channels.ToString(), 0);

            var previousLevel = ffmpeg.av_log_get_level();
            // Logging is silenced only around the open, because failed probes of unsupported
            // settings would otherwise print errors; the previous level is restored straight
            // after.
            ffmpeg.av_log_set_level(ffmpeg.AV_LOG_QUIET);

            // On failure avformat_open_input frees the context and sets the pointer to null, so
            // the close below runs only after a successful open.
            int ret = ffmpeg.avformat_open_input(&formatContext, device.Path, inputFormat, &options);

            ffmpeg.av_log_set_level(previousLevel);

            bool result = (ret >= 0);

            if (formatContext != null)
            {
                ffmpeg.avformat_close_input(&formatContext);
            }

            // Options the demuxer did not consume stay in the dictionary and are freed here.
            if (options != null)
            {
                ffmpeg.av_dict_free(&options);
            }

            return result;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a new list on every call, so no two devices share a list instance.
    /// </summary>
    private static List<AudioFormat> GetCommonAudioFormats()
    {
        return new List<AudioFormat>
        {
            new AudioFormat { SampleRate = 44100, Channels = 1, SampleFormat = AVSampleFormat.AV_SAMPLE_FMT_S16 },
            new AudioFormat { SampleRate = 44100, Channels = 2, SampleFormat = AVSampleFormat.AV_SAMPLE_FMT_S16 },
            new AudioFormat { SampleRate = 48000, Channels = 1, SampleFormat = AVSampleFormat.AV_SAMPLE_FMT_S16 },
            new AudioFormat { SampleRate = 48000, Channels = 2, SampleFormat = AVSampleFormat.AV_SAMPLE_FMT_S16 },
            new AudioFormat { SampleRate = 44100, Channels = 1, SampleFormat = AVSampleFormat.AV_SAMPLE_FMT_FLT },
            new AudioFormat { SampleRate = 44100, Channels = 2, SampleFormat = AVSampleFormat.AV_SAMPLE_FMT_FLT },
        };
    }

    /// <summary>
    /// Generic last-resort entry with path 'default', used when a backend is missing or enumeration
    /// throws.
    /// </summary>
    private static List<AudioDevice> GetFallbackDevices(bool inputDevices)
    {
        var devices = new List<AudioDevice>();

        if (inputDevices)
        {
            devices.Add(new AudioDevice
            {
                Name = "Default Microphone",
                Path = "default",
                IsInput = true,
                AvailableFormats = GetCommonAudioFormats()
            });
        }
        else
        {
            devices.Add(new AudioDevice
            {
                Name = "Default Speakers",
                Path = "default",
                IsInput = false,
                AvailableFormats = GetCommonAudioFormats()
            });
        }

        return devices;
    }

    /// <summary>
    /// Runs a full enumeration, format probes included, on every call and matches Path ignoring
    /// case, returning null when nothing matches; Windows paths carry the audio="..." wrapper, so
    /// the path passed in must carry it too.
    /// </summary>
    public static AudioDevice GetAudioDeviceByPath(string path, bool inputDevice = true)
    {
        var devices = GetAudioDevices(inputDevice);
        return devices?.FirstOrDefault(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Probes with a fixed 44100 Hz stereo S16 request through the platform's backend.
    /// </summary>
    public static unsafe bool IsDeviceAvailable(AudioDevice device)
    {
        if (device == null) return false;

        try
        {
            // Linux checks go through pulse, except for ALSA devices, whose paths start with hw:.
            var formatName = GetInputFormatForCurrentPlatform();
            if (formatName == "pulse" && device.Path != null && device.Path.StartsWith("hw:"))
                formatName = "alsa";
            var inputFormat = ffmpeg.av_find_input_format(formatName);
            if (inputFormat == null) return false;

            return TestDeviceFormat(device, inputFormat, 44100, 2, AVSampleFormat.AV_SAMPLE_FMT_S16);
        }
        catch
        {
            // Any failure, including an unsupported platform reported by
            // GetInputFormatForCurrentPlatform, marks the device unavailable.
            return false;
        }
    }

    /// <summary>
    /// Linux maps to pulse here; IsDeviceAvailable switches hw: paths to alsa on its own.
    /// </summary>
    private static string GetInputFormatForCurrentPlatform()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return "dshow";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return "pulse";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return "avfoundation";

        throw new PlatformNotSupportedException();
    }
}
