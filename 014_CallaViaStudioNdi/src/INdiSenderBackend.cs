using NewTek;

namespace CallaVia.Studio.Ndi;

/// <summary>Native NDI sender operations consumed by <see cref="NdiSender"/>.</summary>
internal interface INdiSenderBackend
{
    nint Create(ref NDIlib.send_create_t description);

    /// <summary>
    /// A throw means the SDK's ownership of submitted buffers is unknown.
    /// </summary>
    void Destroy(nint sender);

    // The frame's native buffer must stay valid until the next video submission or Destroy.
    void SendVideoAsync(nint sender, ref NDIlib.video_frame_v2_t frame);

    /// <summary>
    /// NdiSender assumes the frame data is used only during the call.
    /// </summary>
    void SendAudio(nint sender, ref NDIlib.audio_frame_v2_t frame);

    int GetConnectionCount(nint sender, uint timeoutMilliseconds);
}
