// Stand-in for the MiniAudioEx native binding (not served here): the context lists PulseAudio's devices
// (PulseDeviceList) and opens none.
using System.Runtime.InteropServices;

namespace MiniAudioEx.Native;

public readonly unsafe struct NativeArray<T>(IntPtr pointer, int length) where T : unmanaged
{
    public IntPtr Pointer { get; } = pointer;
    public int Length { get; } = length;

    public T this[int index]
    {
        get => ((T*)Pointer)[(uint)index < (uint)Length ? index : throw new IndexOutOfRangeException()];
        set => ((T*)Pointer)[(uint)index < (uint)Length ? index : throw new IndexOutOfRangeException()] = value;
    }
}

public enum ma_result
{
    success = 0,
    error,
    invalid_args,
    no_backend,
    no_device,
    failed_to_init_backend,
    failed_to_open_backend_device,
    failed_to_start_backend_device,
    connection_refused,
    not_connected,
    connection_reset,
}

public enum ma_backend
{
    pulseaudio,
    coreaudio,
}

public enum ma_allocation_type
{
    Context,
    Device,
    DeviceId,
    DeviceInfo,
}

[StructLayout(LayoutKind.Explicit)]
public unsafe struct ma_device_id
{
    [FieldOffset(0)] public fixed byte pulse[256];
    [FieldOffset(0)] public fixed byte coreaudio[256];
}

public unsafe struct ma_device_info
{
    public ma_device_id id;
    public fixed byte name[256];
    public uint isDefault;

    public string GetName()
    {
        fixed (byte* pointer = name) return Marshal.PtrToStringUTF8((IntPtr)pointer) ?? string.Empty;
    }
}

public struct ma_context_ptr
{
    public IntPtr pointer;

    public ma_context_ptr(bool allocate) => pointer = allocate ? Marshal.AllocHGlobal(sizeof(long)) : IntPtr.Zero;

    public void Free()
    {
        if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
        pointer = IntPtr.Zero;
    }
}

public struct ma_device_ptr
{
    public IntPtr pointer;

    public ma_device_ptr(bool allocate) => pointer = allocate ? Marshal.AllocHGlobal(sizeof(long)) : IntPtr.Zero;

    public void Free()
    {
        if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
        pointer = IntPtr.Zero;
    }
}

public unsafe struct ma_device_id_ptr
{
    public IntPtr pointer;

    public ma_device_id_ptr(bool allocate) => pointer = allocate ? Marshal.AllocHGlobal(sizeof(ma_device_id)) : IntPtr.Zero;

    public void Free()
    {
        if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
        pointer = IntPtr.Zero;
    }
}

public delegate void ma_device_data_proc(ma_device_ptr device, IntPtr output, IntPtr input, uint frameCount);
public delegate void ma_stop_proc(ma_device_ptr device);

public enum ma_device_type
{
    playback = 1,
    capture = 2,
}

public struct ma_device_config
{
    public ma_device_type deviceType;
    public uint sampleRate;
    public uint channels;
    public uint periodSizeInFrames;
    public ma_device_id_ptr deviceId;
    public ma_device_data_proc? dataCallback;
    public ma_stop_proc? stopCallback;
    public IntPtr userData;
}

public static unsafe class MiniAudioNative
{
    /// <summary>
    /// Context and Device report only the size of a long here, matching what ma_context_ptr and
    /// ma_device_ptr allocate, since no native state sits behind them; miniaudio's real structures
    /// are far larger.
    /// </summary>
    public static ulong ma_get_size_of_type(ma_allocation_type type) => type switch
    {
        ma_allocation_type.DeviceId => (ulong)sizeof(ma_device_id),
        ma_allocation_type.DeviceInfo => (ulong)sizeof(ma_device_info),
        _ => (ulong)sizeof(long),
    };

    /// <summary>
    /// This succeeds for any allocated context and non-empty backend list without starting any
    /// backend, whereas miniaudio initialises the first backend that works.
    /// </summary>
    public static ma_result ma_context_init(ma_backend[] backends, ma_context_ptr context) =>
        context.pointer == IntPtr.Zero || backends.Length == 0 ? ma_result.invalid_args : ma_result.success;

    /// <summary>The running PulseAudio server's sinks and sources; none without one.</summary>
    public static ma_result ma_context_get_devices(ma_context_ptr context, out ma_device_info[] playbackDevices, out ma_device_info[] captureDevices)
    {
        (playbackDevices, captureDevices) = context.pointer == IntPtr.Zero ? ([], []) : PulseDeviceList.List();
        return context.pointer == IntPtr.Zero ? ma_result.invalid_args : ma_result.success;
    }

    public static ma_result ma_context_uninit(ma_context_ptr context) =>
        context.pointer == IntPtr.Zero ? ma_result.invalid_args : ma_result.success;

    /// <summary>There is no audio hardware to open.</summary>
    public static ma_result ma_device_init(ma_context_ptr context, ma_device_config config, ma_device_ptr device) =>
        context.pointer == IntPtr.Zero || device.pointer == IntPtr.Zero ? ma_result.invalid_args : ma_result.no_device;

    /// <summary>
    /// This returns no_device for any allocated device because ma_device_init never succeeds here;
    /// miniaudio would start the device's audio stream.
    /// </summary>
    public static ma_result ma_device_start(ma_device_ptr device) =>
        device.pointer == IntPtr.Zero ? ma_result.invalid_args : ma_result.no_device;

    public static void ma_device_uninit(ma_device_ptr device) { }
}
