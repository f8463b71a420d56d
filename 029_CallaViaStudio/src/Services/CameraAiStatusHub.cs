using CallaVia.Studio.Effects.Abstractions;

namespace CallaVia.Studio.Services;

/// <summary>What one AI camera effect of a device reports: the provider it runs, its state and detail.</summary>
public readonly record struct CameraAiRuntimeStatus(string? ProviderId, CameraEffectStatus Status, string? Detail)
{
    public static CameraAiRuntimeStatus Idle => new(null, CameraEffectStatus.NotAttempted, null);
}

/// <summary>
/// Latest AI effect status per device and channel. The processor that registered a device's
/// channel owns its entry; when it binds a stage, only that stage's status is written. A failing
/// observer is isolated from the others.
/// </summary>
public sealed class CameraAiStatusHub
{
    private sealed class Entry(object owner)
    {
        public object Owner { get; } = owner;
        public object? Stage { get; set; }
        public CameraAiRuntimeStatus Status { get; set; } = CameraAiRuntimeStatus.Idle;
    }

    private readonly Lock _gate = new();
    private readonly Dictionary<(string DeviceId, CameraAiEffectChannel Channel), Entry> _entries = [];

    /// <summary>Raised with the device id after any of its channels changed.</summary>
    public event Action<string>? StatusChanged;

    public CameraAiRuntimeStatus Get(string deviceId, CameraAiEffectChannel channel)
    {
        ArgumentNullException.ThrowIfNull(deviceId);
        using var _ = _gate.EnterScope();
        return _entries.TryGetValue((deviceId, channel), out var entry) ? entry.Status : CameraAiRuntimeStatus.Idle;
    }

    /// <summary>Makes <paramref name="owner"/> the writer of the device's channel, replacing any earlier one.</summary>
    internal void Register(string deviceId, object owner, CameraAiEffectChannel channel)
    {
        ArgumentNullException.ThrowIfNull(deviceId);
        ArgumentNullException.ThrowIfNull(owner);
        using (_gate.EnterScope()) _entries[(deviceId, channel)] = new Entry(owner);
        Raise(deviceId);
    }

    /// <summary>Binds the stage whose status the owner forwards; statuses from other stages are then dropped.</summary>
    internal void BindStage(string deviceId, object owner, object stage, CameraAiEffectChannel channel)
    {
        ArgumentNullException.ThrowIfNull(stage);
        using var _ = _gate.EnterScope();
        if (_entries.TryGetValue((deviceId, channel), out var entry) && ReferenceEquals(entry.Owner, owner))
            entry.Stage = stage;
    }

    internal void Publish(
        string deviceId,
        object owner,
        CameraAiRuntimeStatus status,
        object? stage = null,
        CameraAiEffectChannel channel = CameraAiEffectChannel.BackgroundMask)
    {
        ArgumentNullException.ThrowIfNull(deviceId);
        ArgumentNullException.ThrowIfNull(owner);
        using (_gate.EnterScope())
        {
            if (!_entries.TryGetValue((deviceId, channel), out var entry) || !ReferenceEquals(entry.Owner, owner))
                return;
            if (stage is not null && entry.Stage is not null && !ReferenceEquals(entry.Stage, stage))
                return;
            if (entry.Status == status) return;
            entry.Status = status;
        }
        Raise(deviceId);
    }

    /// <summary>Only the registered owner may remove its entry; observers then read Idle.</summary>
    internal void Remove(string deviceId, object owner, CameraAiEffectChannel channel)
    {
        ArgumentNullException.ThrowIfNull(deviceId);
        using (_gate.EnterScope())
        {
            if (!_entries.TryGetValue((deviceId, channel), out var entry) || !ReferenceEquals(entry.Owner, owner))
                return;
            _entries.Remove((deviceId, channel));
        }
        Raise(deviceId);
    }

    private void Raise(string deviceId)
    {
        var observers = StatusChanged;
        if (observers is null) return;
        foreach (var observer in observers.GetInvocationList().Cast<Action<string>>())
        {
            try { observer(deviceId); }
            catch (Exception ex)
            {
                Engine.Diagnostics.DiagnosticsLogger.Error(
                    nameof(CameraAiStatusHub), $"StatusChanged observer failed, device={deviceId}: {ex}");
            }
        }
    }
}
