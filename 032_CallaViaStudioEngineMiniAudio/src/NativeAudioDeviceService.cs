using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.MiniAudio;

/// <summary>
/// The device service on Linux and macOS: lists endpoints through miniaudio and re-reads them when
/// PulseAudio or Core Audio report a catalog change.
/// </summary>
public sealed class NativeAudioDeviceService : PollingAudioDeviceService
{
    private readonly NativeAudioDeviceNotifications? _notifications;

    public NativeAudioDeviceService() : base(new NativeAudioDeviceEnumerator())
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS()) return;
        _notifications = new NativeAudioDeviceNotifications(Refresh,
            OperatingSystem.IsLinux() ? PulseAudioCatalogWatcher.Run : CoreAudioDeviceWatcher.Run);
    }

    public override void Dispose()
    {
        _notifications?.Dispose();
        base.Dispose();
    }

    private sealed class NativeAudioDeviceEnumerator : IAudioDeviceEnumerator
    {
        public IReadOnlyList<AudioDevice> EnumerateInput() => NativeAudioContext.EnumerateDevices().Inputs;
        public IReadOnlyList<AudioDevice> EnumerateOutput() => NativeAudioContext.EnumerateDevices().Outputs;
    }
}
