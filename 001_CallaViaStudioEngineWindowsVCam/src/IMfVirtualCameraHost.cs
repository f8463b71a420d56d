namespace CallaVia.Studio.Engine.Windows.VCam;

/// <summary>
/// Lifecycle for the Windows Media Foundation software virtual camera (MFSensorGroup).
/// </summary>
public interface IMfVirtualCameraHost : IDisposable
{
    /// <summary>
    /// Callers should check this before Start.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Registers and starts the virtual camera. No-op if already running.
    /// </summary>
    void Start(string displayName);

    /// <summary>
    /// Stop is part of the start and stop contract; Dispose is inherited separately.
    /// </summary>
    void Stop();
}
