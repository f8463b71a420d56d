// Part of the MiniAudioEx stand-in: the pulseaudio backend's device list, read from PulseAudio's own
// client library; without the library or a running server the list is empty.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace MiniAudioEx.Native;

internal static unsafe class PulseDeviceList
{
    private const string Library = "libpulse.so.0";
    private const int ContextReady = 4, OperationRunning = 0, NoAutoSpawn = 1;

    [DllImport(Library)] private static extern nint pa_mainloop_new();
    [DllImport(Library)] private static extern nint pa_mainloop_get_api(nint mainloop);
    [DllImport(Library)] private static extern int pa_mainloop_iterate(nint mainloop, int block, nint retval);
    [DllImport(Library)] private static extern void pa_mainloop_free(nint mainloop);
    [DllImport(Library)] private static extern nint pa_context_new(nint api, byte* name);
    [DllImport(Library)] private static extern int pa_context_connect(nint context, nint server, int flags, nint spawnApi);
    [DllImport(Library)] private static extern int pa_context_get_state(nint context);
    [DllImport(Library)] private static extern void pa_context_disconnect(nint context);
    [DllImport(Library)] private static extern void pa_context_unref(nint context);
    [DllImport(Library)] private static extern nint pa_context_get_sink_info_list(nint context, delegate* unmanaged[Cdecl]<nint, nint, int, nint, void> callback, nint userData);
    [DllImport(Library)] private static extern nint pa_context_get_source_info_list(nint context, delegate* unmanaged[Cdecl]<nint, nint, int, nint, void> callback, nint userData);
    [DllImport(Library)] private static extern int pa_operation_get_state(nint operation);
    [DllImport(Library)] private static extern void pa_operation_unref(nint operation);

    /// <summary>The sinks (playback) and sources (capture, monitors included) of the running server.</summary>
    internal static (ma_device_info[] Sinks, ma_device_info[] Sources) List()
    {
        if (!OperatingSystem.IsLinux()) return ([], []);
        var sinks = new List<ma_device_info>();
        var sources = new List<ma_device_info>();
        nint mainloop = 0, context = 0;
        try
        {
            mainloop = pa_mainloop_new();
            fixed (byte* name = "MiniAudioEx"u8) context = pa_context_new(pa_mainloop_get_api(mainloop), name);
            if (pa_context_connect(context, 0, NoAutoSpawn, 0) < 0) return ([], []);
            int state;
            while ((state = pa_context_get_state(context)) < ContextReady) pa_mainloop_iterate(mainloop, 1, 0);
            if (state != ContextReady) return ([], []);
            Collect(mainloop, pa_context_get_sink_info_list(context, &OnInfo, GCHandle.ToIntPtr(GCHandle.Alloc(sinks))));
            Collect(mainloop, pa_context_get_source_info_list(context, &OnInfo, GCHandle.ToIntPtr(GCHandle.Alloc(sources))));
            return ([.. sinks], [.. sources]);
        }
        catch (DllNotFoundException)
        {
            return ([], []);
        }
        finally
        {
            if (context != 0) { pa_context_disconnect(context); pa_context_unref(context); }
            if (mainloop != 0) pa_mainloop_free(mainloop);
        }
    }

    private static void Collect(nint mainloop, nint operation)
    {
        while (pa_operation_get_state(operation) == OperationRunning) pa_mainloop_iterate(mainloop, 1, 0);
        pa_operation_unref(operation);
    }

    // Both info records open with the name (a pointer), the index and the description (a pointer at 16).
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnInfo(nint context, nint info, int endOfList, nint userData)
    {
        var handle = GCHandle.FromIntPtr(userData);
        if (endOfList != 0) { handle.Free(); return; }
        var device = new ma_device_info();
        Copy(Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(info)), device.id.pulse);
        Copy(Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(info, 16)), device.name);
        ((List<ma_device_info>)handle.Target!).Add(device);
    }

    private static void Copy(string? text, byte* target)
    {
        var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        var length = Math.Min(bytes.Length, 255);
        bytes.AsSpan(0, length).CopyTo(new Span<byte>(target, 256));
        target[length] = 0;
    }
}
