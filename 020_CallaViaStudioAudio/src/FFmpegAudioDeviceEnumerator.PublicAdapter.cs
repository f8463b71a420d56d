/*
 * Implements IAudioDeviceEnumerator by handing each request straight to the static
 * PureFFmpegAudioDeviceManager input or output lookup and returning its list unchanged.
 */
using System.Collections.Generic;
using FFmpeg.AutoGen;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Audio;

public class FFmpegAudioDeviceEnumerator : IAudioDeviceEnumerator
{
    public IReadOnlyList<AudioDevice> EnumerateInput()
    {
        return PureFFmpegAudioDeviceManager.GetInputAudioDevices();
    }

    public IReadOnlyList<AudioDevice> EnumerateOutput()
    {
        return PureFFmpegAudioDeviceManager.GetOutputAudioDevices();
    }
}
