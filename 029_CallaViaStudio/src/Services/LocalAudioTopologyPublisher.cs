/*
 * Keeps the scene's local audio endpoints current. The constructor subscribes to device and
 * monitoring-device changes and publishes once, and each event recomputes both endpoints from the
 * current default output and monitoring selection.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Services;

/// <summary>Keeps local endpoint policy derived from audio services.</summary>
public sealed class LocalAudioTopologyPublisher : IDisposable
{
    private readonly IAudioDeviceService _devices;
    private readonly IAudioMixerService _mixer;
    private readonly RecordingScene _scene;
    private bool _disposed;

    public LocalAudioTopologyPublisher(
        IAudioDeviceService devices, IAudioMixerService mixer, RecordingScene scene)
    {
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _mixer = mixer ?? throw new ArgumentNullException(nameof(mixer));
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _devices.DevicesChanged += Publish;
        _mixer.MonitoringDeviceChanged += Publish;
        Publish();
    }

    internal static LocalAudioEndpoints Compute(
        string? defaultOutputId, string? monitoringDeviceId)
    {
        var output = string.IsNullOrWhiteSpace(defaultOutputId)
            ? null : defaultOutputId;
        // A blank monitoring id falls back to the output: output "A" with monitoring " " yields
        // ("A", "A"), and a blank output with monitoring "B" yields (null, "B").
        var monitoring = string.IsNullOrWhiteSpace(monitoringDeviceId)
            ? output : monitoringDeviceId;
        return new LocalAudioEndpoints(output, monitoring);
    }

    private void Publish()
    {
        // Guards against events that arrive after Dispose has unsubscribed.
        if (_disposed) return;
        _scene.LocalAudioEndpoints = Compute(
            _devices.DefaultOutput?.Path, _mixer.MonitoringDeviceId);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _devices.DevicesChanged -= Publish;
        _mixer.MonitoringDeviceChanged -= Publish;
    }
}
