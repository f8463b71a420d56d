namespace CallaVia.Studio.Services.CameraSources;

using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.Abstractions;

/// <summary>Latest camera backend/settings per live source device. A failing
/// observer is isolated, so it cannot keep the other observers from being notified.</summary>
public sealed class CameraCaptureStatusHub
{
    /// <summary>
    /// Guards _devices; observers run after the lock is released.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, (object Owner, CameraCaptureStatus Status)> _devices = new(StringComparer.Ordinal);

    public event Action<string, CameraCaptureStatus>? StatusChanged;

    public CameraCaptureStatus Get(string deviceId)
    {
        ArgumentNullException.ThrowIfNull(deviceId);
        using var _ = _gate.EnterScope();
        return _devices.TryGetValue(deviceId, out var entry) ? entry.Status : CameraCaptureStatus.Idle;
    }

    /// <summary>Identical status from the same owner is ignored, so repeated
    /// publishing costs a comparison, not an event.</summary>
    internal void Publish(string deviceId, object owner, CameraCaptureStatus status)
    {
        ArgumentNullException.ThrowIfNull(deviceId);
        ArgumentNullException.ThrowIfNull(owner);
        using (_gate.EnterScope())
        {
            // Equality needs both the status and the same owner object (reference), so a new owner
            // republishing an identical status still raises the event.
            if (_devices.TryGetValue(deviceId, out var current) && current.Status == status && current.Owner == owner) return;
            _devices[deviceId] = (owner, status);
        }
        Raise(deviceId, status);
    }

    /// <summary>Only the owner that published the current status may remove it,
    /// so a stale Remove cannot erase a successor's entry.</summary>
    internal void Remove(string deviceId, object owner)
    {
        ArgumentNullException.ThrowIfNull(deviceId);
        ArgumentNullException.ThrowIfNull(owner);
        using (_gate.EnterScope())
        {
            if (!_devices.TryGetValue(deviceId, out var current) || current.Owner != owner) return;
            _devices.Remove(deviceId);
        }
        // Observers see a removal as an Idle status.
        Raise(deviceId, CameraCaptureStatus.Idle);
    }

    private void Raise(string deviceId, CameraCaptureStatus status)
    {
        // Copied to a local first, so a concurrent subscribe or unsubscribe cannot null the list
        // mid-raise.
        var observers = StatusChanged;
        if (observers is null) return;
        foreach (var observer in observers.GetInvocationList().Cast<Action<string, CameraCaptureStatus>>())
        {
            try { observer(deviceId, status); }
            catch (Exception ex)
            {
                CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error(
                    "CameraCaptureStatusHub", $"StatusChanged observer failed, device={deviceId}: {ex}");
            }
        }
    }
}

/// <summary>What a live camera source actually delivers right now.
/// <paramref name="FailedOverFrom"/> reports the starting backend when capture fell
/// back to <paramref name="Backend"/>.</summary>
public readonly record struct CameraCaptureStatus(
    CameraCaptureBackend Backend,
    CameraCaptureSettings SupportedSettings,
    CameraFrameIngest Ingest = default,
    CameraCaptureBackend FailedOverFrom = CameraCaptureBackend.Unknown)
{
    /// <summary>
    /// Idle reports an unknown backend with the settings any backend supports.
    /// </summary>
    public static CameraCaptureStatus Idle => new(
        CameraCaptureBackend.Unknown, CameraSourceRegistry.SupportedSettingsOfAnyBackend);
}
