/*
 * Wraps a miniaudio context bound to one backend chosen from the running platform: PulseAudio on
 * Linux, or CoreAudio on macOS 14+ on Arm64. The constructor first checks the managed device ID
 * and device info struct sizes against the native library, then allocates and initializes the
 * context, freeing the allocation if init fails. Enumeration reads each native ID as a strict
 * UTF-8 string and tags it with the backend name to form endpoint paths. Resolve maps such a path,
 * or null for the default, back to exactly one native device ID. On PulseAudio the context may
 * also own one PulseAudioStream, which Dispose releases before uninitializing and freeing the
 * context.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Audio;
using static MiniAudioEx.Native.MiniAudioNative;

namespace CallaVia.Studio.Engine.MiniAudio;

internal sealed class NativeAudioContext : IDisposable
{
    /// <summary>
    /// Native context allocation; freed by a failed constructor or by Dispose.
    /// </summary>
    private MiniAudioEx.Native.ma_context_ptr _context;
    /// <summary>
    /// True only between a successful ma_context_init and ma_context_uninit; Enumerate and
    /// StartPulseStream treat false as disposed, and Dispose uses it so uninit runs once.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// At most one stream per context: set by StartPulseStream, released and cleared by Dispose.
    /// </summary>
    private PulseAudioStream? _stream;

    internal NativeAudioContext()
    {
        Backend = GetBackend();
        // Fields of these structs are read directly, so a size mismatch with the native library
        // fails here with InvalidDataException before anything is allocated.
        VerifySize<MiniAudioEx.Native.ma_device_id>(MiniAudioEx.Native.ma_allocation_type.DeviceId);
        VerifySize<MiniAudioEx.Native.ma_device_info>(MiniAudioEx.Native.ma_allocation_type.DeviceInfo);
        _context = new MiniAudioEx.Native.ma_context_ptr(true);
        if (_context.pointer == IntPtr.Zero) throw new OutOfMemoryException("Native audio context allocation failed.");
        try
        {
            Check(ma_context_init([Backend], _context), "ma_context_init");
            _initialized = true;
        }
        catch
        {
            // Init failed, so _initialized stays false and Dispose will not call ma_context_uninit
            // on this allocation.
            _context.Free();
            throw;
        }
    }

    internal MiniAudioEx.Native.ma_backend Backend { get; }
    internal MiniAudioEx.Native.ma_context_ptr Pointer => _context;
    /// <summary>
    /// Only two backends reach this point because GetBackend throws for all others; the name is
    /// passed with every raw ID to NativeAudioEndpointId Encode and Decode.
    /// </summary>
    private string BackendName => Backend == MiniAudioEx.Native.ma_backend.pulseaudio ? "pulseaudio" : "coreaudio";

    internal static MiniAudioEx.Native.ma_backend GetBackend()
    {
        // Linux is accepted on any architecture; macOS also needs Arm64.
        if (OperatingSystem.IsLinux()) return MiniAudioEx.Native.ma_backend.pulseaudio;
        if (OperatingSystem.IsMacOSVersionAtLeast(14, 0)
            && RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            return MiniAudioEx.Native.ma_backend.coreaudio;
        throw new PlatformNotSupportedException("Native portable audio requires Linux with PulseAudio/pipewire-pulse or macOS 14+ on Apple Silicon.");
    }

    internal static (IReadOnlyList<AudioDevice> Inputs, IReadOnlyList<AudioDevice> Outputs) EnumerateDevices()
    {
        // A short-lived context is used just for the listing and is disposed on return.
        using var context = new NativeAudioContext();
        context.Enumerate(out var outputs, out var inputs);
        return (context.ToDevices(inputs, true), context.ToDevices(outputs, false));
    }

    internal MiniAudioEx.Native.ma_device_id Resolve(string? endpointId, AudioEndpointCaptureKind? captureKind)
    {
        // These capture kinds are rejected before any enumeration happens.
        if (captureKind is AudioEndpointCaptureKind.Application or AudioEndpointCaptureKind.ProcessTree)
            throw new PlatformNotSupportedException("Process-specific audio capture requires Windows process loopback; miniaudio endpoints do not provide it.");
        Enumerate(out var outputs, out var inputs);
        // A null endpoint ID selects the default device instead of an exact match.
        string? rawId = endpointId == null ? null : NativeAudioEndpointId.Decode(BackendName, endpointId);
        // Only Microphone searches capture devices; null (playback) and SystemOutput both search
        // playback devices.
        var selected = Find(captureKind == AudioEndpointCaptureKind.Microphone ? inputs : outputs, rawId);
        if (captureKind != AudioEndpointCaptureKind.SystemOutput) return selected.id;
        if (Backend != MiniAudioEx.Native.ma_backend.pulseaudio) throw new PlatformNotSupportedException("macOS system audio requires ScreenCaptureKit; an output endpoint cannot be opened as a microphone.");
        // For system output on PulseAudio, the chosen sink's raw ID is turned into a monitor name,
        // and that name must equal exactly one capture device's raw ID.
        var monitorName = PulseAudioMonitorResolver.Resolve(ReadId(selected.id));
        return Find(inputs, monitorName).id;
    }

    /// <summary>
    /// Counts every match over the whole list: a null rawId matches devices flagged default,
    /// otherwise an ordinal ID comparison is used. Zero matches throw
    /// NativeAudioUnavailableException and two or more throw InvalidOperationException; for
    /// example, two devices both flagged default report "found 2".
    /// </summary>
    private MiniAudioEx.Native.ma_device_info Find(MiniAudioEx.Native.ma_device_info[] devices, string? rawId)
    {
        var match = default(MiniAudioEx.Native.ma_device_info);
        int count = 0;
        foreach (var device in devices)
        {
            bool matches = rawId == null
                ? device.isDefault != 0
                : string.Equals(rawId, ReadId(device.id), StringComparison.Ordinal);
            if (!matches) continue;
            match = device;
            count++;
        }
        if (count != 1)
        {
            var message = $"Expected one {(rawId == null ? "default" : "exact")} audio endpoint; found {count}. No fallback is allowed.";
            throw count == 0 ? new NativeAudioUnavailableException(message) : new InvalidOperationException(message);
        }
        return match;
    }

    private void Enumerate(
        out MiniAudioEx.Native.ma_device_info[] outputs,
        out MiniAudioEx.Native.ma_device_info[] inputs)
    {
        ObjectDisposedException.ThrowIf(!_initialized, this);
        Check(ma_context_get_devices(_context, out outputs, out inputs), "ma_context_get_devices");
        // Null arrays become empty so callers can iterate without checks.
        outputs ??= [];
        inputs ??= [];
    }

    private AudioDevice[] ToDevices(MiniAudioEx.Native.ma_device_info[] devices, bool input)
    {
        var result = new AudioDevice[devices.Length];
        for (int i = 0; i < devices.Length; i++)
        {
            var native = devices[i];
            // Path is the backend-tagged encoded raw ID that Resolve later decodes with the same
            // BackendName.
            result[i] = new AudioDevice
            {
                Name = native.GetName(),
                Path = NativeAudioEndpointId.Encode(BackendName, ReadId(native.id)),
                IsDefault = native.isDefault != 0,
                IsInput = input,
            };
        }
        return result;
    }

    private unsafe string ReadId(MiniAudioEx.Native.ma_device_id id)
    {
        // Reads the ID field that matches the active backend; the span length is the full
        // ma_device_id size.
        byte* pointer = Backend == MiniAudioEx.Native.ma_backend.pulseaudio
            ? id.pulse
            : id.coreaudio;
        var bytes = new ReadOnlySpan<byte>(pointer, sizeof(MiniAudioEx.Native.ma_device_id));
        int zero = bytes.IndexOf((byte)0);
        // -1 means no terminator in the span and 0 means an empty ID, so both are rejected. For
        // bytes "abc\0…", zero is 3 and the result is "abc".
        if (zero <= 0) throw new InvalidDataException("Native audio endpoint ID is empty or not terminated.");
        return StrictUtf8.GetString(bytes[..zero]);
    }

    /// <summary>
    /// Throwing on invalid bytes keeps malformed IDs from becoming replacement characters, which
    /// could make different IDs compare equal.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    private static unsafe void VerifySize<T>(MiniAudioEx.Native.ma_allocation_type type) where T : unmanaged
    {
        if ((long)ma_get_size_of_type(type) != sizeof(T))
            throw new InvalidDataException("Native audio ABI mismatch for " + typeof(T).Name + ".");
    }

    /// <summary>
    /// Non-success results are split: backend, device and connection failures become
    /// NativeAudioUnavailableException carrying the result, and all others become
    /// InvalidOperationException. Each message holds both the enum name and its numeric value.
    /// </summary>
    internal static void Check(MiniAudioEx.Native.ma_result result, string operation)
    {
        if (result == MiniAudioEx.Native.ma_result.success) return;
        var message = $"{operation} failed: {result} ({(int)result}).";
        if (result is MiniAudioEx.Native.ma_result.failed_to_start_backend_device
            or MiniAudioEx.Native.ma_result.failed_to_open_backend_device
            or MiniAudioEx.Native.ma_result.failed_to_init_backend
            or MiniAudioEx.Native.ma_result.no_device
            or MiniAudioEx.Native.ma_result.connection_refused
            or MiniAudioEx.Native.ma_result.not_connected
            or MiniAudioEx.Native.ma_result.connection_reset)
            throw new NativeAudioUnavailableException(message, result);
        throw new InvalidOperationException(message);
    }

    internal void StartPulseStream(
        MiniAudioEx.Native.ma_device_id id,
        bool capture,
        Action<IntPtr, IntPtr, uint> process,
        Func<bool> active,
        Action<Exception> failed)
    {
        ObjectDisposedException.ThrowIf(!_initialized, this);
        // Streams are created only on PulseAudio and only once per context.
        if (Backend != MiniAudioEx.Native.ma_backend.pulseaudio || _stream != null)
            throw new InvalidOperationException("A Pulse context owns exactly one stream generation.");
        // The stream is opened from the raw ID string read out of the native device ID.
        _stream = new PulseAudioStream(ReadId(id), capture, process, active, failed);
        _stream.Start();
    }

    public void Dispose()
    {
        // The stream is released before the context it was created from.
        _stream?.Dispose();
        _stream = null;
        if (_initialized)
        {
            Check(ma_context_uninit(_context), "ma_context_uninit");
            _initialized = false;
        }
        _context.Free();
    }
}
