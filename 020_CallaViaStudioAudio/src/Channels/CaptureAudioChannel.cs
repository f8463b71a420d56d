/*
 * Shared base for endpoint capture sources whose capture handle can change at runtime.
 * Availability follows the handle: with a null handle the channel is unavailable, and
 * PublishStartedHandle accepts only a handle that is already running. Each recording provider
 * wraps a new consumer, optionally remapped by a subclass, in a filter chain that owns it. The
 * newest chain is published with a volatile write so meter reads see it.
 */
using CallaVia.Studio.Audio.Filters;

namespace CallaVia.Studio.Audio.Channels;

/// <summary>
/// Promotes the common lock-free lifecycle into the capture-channel contract.
/// Loopback and microphone channels are constructed as
/// <see cref="DesktopAudioChannel"/> and <see cref="MicrophoneAudioChannel"/>.
/// </summary>
public abstract class CaptureAudioChannel : AudioChannelBase
{
    private FilterChainAudioProvider _chain;

    protected CaptureAudioChannel(
        string id, string name, AudioDevice device, IAudioCaptureHandle handle,
        string persistentDeviceId = null)
        : base(id, name, device, persistentDeviceId)
    {
        Handle = handle;
        IsAvailable = handle is not null;
    }

    internal IAudioCaptureHandle Handle { get; set; }

    internal abstract AudioEndpointIdentity? CaptureIdentity { get; }

    public override bool IsRemovable => true;

    internal void PublishUnavailableGeneration()
    {
        // SetField raises nothing when IsAvailable is already false, so the event is raised by
        // hand to announce each new unavailable generation.
        var alreadyUnavailable = !IsAvailable;
        IsAvailable = false;
        if (alreadyUnavailable) RaisePropertyChanged(nameof(IsAvailable));
    }

    public override SourcePeakLevel CurrentLevel => Volatile.Read(ref _chain)?.OutputLevel ?? default;

    public override IAudioProvider CreateRecordingProvider(string consumerName)
    {
        var raw = Handle?.CreateConsumer(consumerName);
        // With no handle, callers get null instead of an exception.
        if (raw is null) return null;
        Sidechain.SourceMuted = Muted;
        var chain = new FilterChainAudioProvider(MapConsumer(raw), Filters, Sidechain, ownsRaw: true);
        Volatile.Write(ref _chain, chain);
        return chain;
    }

    protected virtual IAudioProvider MapConsumer(IAudioProvider raw) => raw;

    internal void PublishStartedHandle(IAudioCaptureHandle handle)
    {
        if (handle is null) { Handle = null; IsAvailable = false; return; }
        if (!handle.IsRunning)
            throw new InvalidOperationException(
                $"Capture handle for channel '{Id}' must be running before publication.");
        Handle = handle;
        IsAvailable = true;
    }
}
