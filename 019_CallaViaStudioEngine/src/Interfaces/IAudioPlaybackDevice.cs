namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Low-latency playback device abstraction for the preview audio monitor path —
/// pull-model contract: the device's own streaming
/// thread drives an <c>AudioPlaybackMonitor</c>-bound callback that pulls
/// exactly the frames the device requests, so steady-state drain is
/// device-clocked and queue depth converges to the packet-capacity floor.
/// </summary>
public interface IAudioPlaybackDevice : IDisposable
{
    /// <summary>
    /// Start and Stop drive the device's own streaming thread, which pulls frames through the bound
    /// callback.
    /// </summary>
    void Start();
    void Stop();

    /// <summary>
    /// Offline/test helper only: pushes interleaved float32 samples through a
    /// bounded ring for a PULL-mode device (the live callback drains it). NOT
    /// part of the monitor path — the monitor pulls straight from the
    /// playback-endpoint mixer.
    /// </summary>
    void WriteSamples(ReadOnlySpan<float> samples);

    /// <summary>True while the device is streaming and bound.</summary>
    bool IsActive { get; }
}

/// <summary>
/// Creates a playback device for an endpoint; a null id leaves the endpoint choice to the
/// implementation.
/// </summary>
public interface IAudioPlaybackDeviceFactory
{
    IAudioPlaybackDevice Create(string? endpointId);
}
