/*
 * Wraps the native NDI receiver calls behind an interface. A receiver can create an instance,
 * capture video, audio or metadata frames with a timeout, release each frame kind with its own
 * free call, read connection, performance and queue statistics, and destroy the instance.
 */
using NewTek;

namespace CallaVia.Studio.Ndi;

/// <summary>Native NDI receiver operations.</summary>
internal interface INdiReceiverBackend
{
    nint Create(ref NDIlib.recv_create_v3_t settings);

    NDIlib.frame_type_e Capture(nint instance, ref NDIlib.video_frame_v2_t video, ref NDIlib.audio_frame_v2_t audio,
        ref NDIlib.metadata_frame_t metadata, uint timeoutMilliseconds);

    void FreeVideo(nint instance, ref NDIlib.video_frame_v2_t video);

    void FreeAudio(nint instance, ref NDIlib.audio_frame_v2_t audio);

    void FreeMetadata(nint instance, ref NDIlib.metadata_frame_t metadata);

    int GetConnectionCount(nint instance);

    void GetPerformance(nint instance, ref NDIlib.recv_performance_t total, ref NDIlib.recv_performance_t dropped);

    void GetQueue(nint instance, ref NDIlib.recv_queue_t queue);

    void Destroy(nint instance);
}
