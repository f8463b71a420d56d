namespace CallaVia.Studio.Ndi;

/// <summary>
/// Минимальная конфигурация NDI-receiver.
/// </summary>
public sealed class NdiReceiverConfig
{
    /// <summary>
    /// Полоса передачи приёмника в <c>recv_create_v3_t.bandwidth</c>:
    /// <see cref="NdiBandwidth.Highest"/> — high-bandwidth (полный кадр),
    /// <see cref="NdiBandwidth.Lowest"/> — low-bandwidth proxy/optimized-playback path.
    /// </summary>
    public NdiBandwidth Bandwidth { get; init; }

    /// <summary>
    /// Включить <c>recv_create_v3_t.allow_video_fields</c>.
    /// </summary>
    public bool AllowVideoFields { get; init; } = true;
}
