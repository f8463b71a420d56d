/*
 * Adapts the shared AppSettings to the audio mixer store interface: Current returns its AudioMixer
 * section, and Save persists all settings.
 */
using System.Text.Json;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Services;

public sealed class AppSettingsAudioMixerStore : IAudioMixerSettingsStore
{
    private readonly AppSettings _settings;

    public AppSettingsAudioMixerStore(AppSettings settings)
    {
        _settings = settings;
    }

    public AudioMixerSettings Current => _settings.AudioMixer;

    public void Save() => _settings.Save();
}
