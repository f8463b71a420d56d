namespace CallaVia.Studio.Audio;

/// <summary>Wraps FFmpeg device enumeration behind the audio device enumerator contract.</summary>
internal sealed class FFmpegAudioDeviceEnumerator : IAudioDeviceEnumerator
{
    /// <summary>Snapshot of FFmpeg input-capable audio devices.</summary>
    public IReadOnlyList<AudioDevice> EnumerateInput() => PureFFmpegAudioDeviceManager.GetInputAudioDevices();

    /// <summary>Snapshot of FFmpeg output-capable audio devices.</summary>
    public IReadOnlyList<AudioDevice> EnumerateOutput() => PureFFmpegAudioDeviceManager.GetOutputAudioDevices();
}
