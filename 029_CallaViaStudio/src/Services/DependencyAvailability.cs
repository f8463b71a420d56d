/*
 * Checks whether three optional dependencies can be used: Afx, RNNoise and a downloaded TTS model.
 * The results are published as properties of the shared Instance, and any probe that throws counts
 * as unavailable. AnyAudioAvailable combines the two audio probes.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using OS = System.OperatingSystem;
using CallaVia.Studio.Audio.Denoise;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>Process-lifetime cache of optional dependency availability; the probes touch disk and native libraries.</summary>
public sealed class DependencyAvailability : BaseViewModel
{
    private Task? _refresh;

    public static DependencyAvailability Instance { get; } = new();

    public bool AfxAvailable { get; private set; }
    public bool RnnoiseAvailable { get; private set; }
    public bool TtsAvailable { get; private set; }

    public bool AnyAudioAvailable => AfxAvailable || RnnoiseAvailable;

    /// <summary>Runs the probes on a worker thread and marshals the result back; concurrent callers join one pass.</summary>
    public Task RefreshAsync() => _refresh is { IsCompleted: false } refresh ? refresh : _refresh = RefreshCoreAsync();

    private async Task RefreshCoreAsync()
    {
        var probed = await Task.Run(() =>
            (SafeProbe(ProbeAfx), SafeProbe(ProbeRnnoise), SafeProbe(() => new Engine.Tts.TtsModelStore().IsDownloaded(Engine.Tts.TtsModelRegistry.Supertonic3))));
        (AfxAvailable, RnnoiseAvailable, TtsAvailable) = probed;
        // An empty property name signals that every property may have changed, so bindings reread
        // all flags, including AnyAudioAvailable.
        OnPropertyChanged(string.Empty);
    }

    private static bool SafeProbe(Func<bool> probe)
    {
        try { return probe(); }
        catch (Exception) { return false; }
    }

    public static bool ProbeAfx()
    {
        // Availability means CheckInstallation returned without throwing. Any failure reaches
        // SafeProbe as an exception and becomes false.
        Effects.Maxine.Audio.MaxineAudioInstaller.CheckInstallation();
        return true;
    }

    public static bool ProbeRnnoise()
    {
        // Creating and configuring a backend exercises the native library. The backend is disposed
        // as soon as the probe ends.
        using var backend = new RnnoiseBackend();
        backend.Configure(1);
        return true;
    }
}
