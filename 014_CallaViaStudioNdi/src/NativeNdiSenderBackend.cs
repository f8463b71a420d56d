using System;
using System.Diagnostics;
using NewTek;
using static NewTek.NDIlib;

namespace CallaVia.Studio.Ndi;

/// <summary>
/// Bridge от платформенного <see cref="NdiSender"/> к static API
/// класса <c>NewTek.NDIlib</c>.
/// </summary>
internal sealed class NativeNdiSenderBackend : INdiSenderBackend
{
    internal static NativeNdiSenderBackend Instance { get; } = new();

    private NativeNdiSenderBackend()
    {
    }

    public IntPtr Create(ref send_create_t description)
    {
        WriteVerbose($"Backend.Create name='{description.p_ndi_name}' clockVideo={description.clock_video} clockAudio={description.clock_audio}");
        var instance = NDIlib.send_create(ref description);
        WriteVerbose($"Backend.Create result instance={instance}");
        return instance;
    }

    public void Destroy(IntPtr sender)
    {
        WriteVerbose($"Backend.Destroy sender={sender}");
        NDIlib.send_destroy(sender);
    }

    public void SendVideoAsync(IntPtr sender, ref video_frame_v2_t frame)
    {
        WriteVerbose($"Backend.SendVideoAsync sender={sender} {frame.xres}x{frame.yres} size={frame.data_size}");
        NDIlib.send_send_video_async_v2(sender, ref frame);
    }

    public void SendAudio(IntPtr sender, ref audio_frame_v2_t frame)
        => NDIlib.send_send_audio_v2(sender, ref frame);

    public int GetConnectionCount(IntPtr sender, uint timeoutMilliseconds)
    {
        return NDIlib.send_get_no_connections(sender, timeoutMilliseconds);
    }

    [Conditional("DEBUG_VERBOSE")]
    private static void WriteVerbose(string message)
    {
#if DEBUG_VERBOSE
        AppDebug.WriteLine(message);
#endif
    }
}
