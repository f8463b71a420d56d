/*
 * Builds the engine's audio objects. Playback devices are always opened through WASAPI on the
 * given endpoint, with the fixed arguments 48000, 2 and 50. Capture handles are WASAPI-based on
 * Windows and PCM-based elsewhere, and both use the injected source registry. SupportsCaptureKind
 * lets a caller check a capture kind before asking for a handle.
 */
using System;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Components.Audio;
using OS = System.OperatingSystem;

namespace CallaVia.Studio.Services;

public sealed class DefaultAudioPlaybackDeviceFactory : CallaVia.Studio.Engine.Interfaces.IAudioPlaybackDeviceFactory
{
    public CallaVia.Studio.Engine.Interfaces.IAudioPlaybackDevice Create(string endpointId)
        => CallaVia.Studio.Engine.Windows.Components.Audio.WasapiAudioPlayback.CreateForOutputDevice(
            endpointId, 48000, 2, 50);
}

public sealed class DefaultAudioProviderFactory : IAudioProviderFactory
{
    private readonly IAudioSourceRegistry _registry;

    public DefaultAudioProviderFactory(IAudioSourceRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public IAudioCaptureHandle CreateCaptureProvider(AudioEndpointIdentity identity)
    {
        // The handle type is picked on each call from the running OS.
        return OS.IsWindows()
            ? new CallaVia.Studio.Engine.Windows.Components.Audio.WasapiCaptureHandle(_registry, identity)
            : new PcmCaptureHandle(_registry, identity);
    }

    /// <summary>
    /// Microphone and system loopback are accepted on every OS. Process loopback and composite need
    /// Windows 10 build 19041 or later, so they report false on other systems. Any other kind is
    /// false.
    /// </summary>
    public bool SupportsCaptureKind(AudioEndpointCaptureKind captureKind) => captureKind switch
    {
        AudioEndpointCaptureKind.Microphone or AudioEndpointCaptureKind.SystemLoopback => true,
        AudioEndpointCaptureKind.ProcessLoopback or AudioEndpointCaptureKind.Composite =>
            OS.IsWindowsVersionAtLeast(10, 0, ProcessLoopbackMinimumWindowsBuild),
        _ => false
    };

    internal const int ProcessLoopbackMinimumWindowsBuild = 19041;
}
