/*
 * Forwards each receiver operation directly to the matching NDIlib native function and returns its
 * result unchanged. Every struct is passed by ref, so the library fills it or frees it in place.
 * Callers use the one shared Instance. They pass in the handle that Create returned until Destroy
 * ends it. Frames filled by Capture go back through the matching Free method on the same handle.
 */
using System;
using NewTek;
using static NewTek.NDIlib;

namespace CallaVia.Studio.Ndi;

/// <summary>
/// Реальная реализация <see cref="INdiReceiverBackend"/>: прямые вызовы NewTek.NDIlib.
/// </summary>
internal sealed class NativeNdiReceiverBackend : INdiReceiverBackend
{
    /// <summary>
    /// One stateless object is shared by every caller, because the methods only forward calls.
    /// </summary>
    internal static NativeNdiReceiverBackend Instance { get; } = new();

    private NativeNdiReceiverBackend() { }

    public IntPtr Create(ref recv_create_v3_t settings) => NDIlib.recv_create_v3(ref settings);

    /// <summary>
    /// The returned frame_type_e tells which of the three structs was filled. Capture waits at most
    /// timeoutMilliseconds for a frame.
    /// </summary>
    public frame_type_e Capture(IntPtr instance, ref video_frame_v2_t video,
        ref audio_frame_v2_t audio, ref metadata_frame_t metadata, uint timeoutMilliseconds)
        => NDIlib.recv_capture_v2(instance, ref video, ref audio, ref metadata, timeoutMilliseconds);

    public void FreeVideo(IntPtr instance, ref video_frame_v2_t video)
        => NDIlib.recv_free_video_v2(instance, ref video);

    public void FreeAudio(IntPtr instance, ref audio_frame_v2_t audio)
        => NDIlib.recv_free_audio_v2(instance, ref audio);

    public void FreeMetadata(IntPtr instance, ref metadata_frame_t metadata)
        => NDIlib.recv_free_metadata(instance, ref metadata);

    public int GetConnectionCount(IntPtr instance) => NDIlib.recv_get_no_connections(instance);

    public void GetPerformance(IntPtr instance, ref recv_performance_t total, ref recv_performance_t dropped)
        => NDIlib.recv_get_performance(instance, ref total, ref dropped);

    public void GetQueue(IntPtr instance, ref recv_queue_t queue)
        => NDIlib.recv_get_queue(instance, ref queue);

    public void Destroy(IntPtr instance) => NDIlib.recv_destroy(instance);
}
