/*
 * Feeds each non-empty program buffer from the mixer, with its channel count, to the shared
 * spectrum analyzer, ignoring the output timestamp.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Output;

public sealed class SpectrumTapSink : IAudioOutputSink
{
    public void Emit(AudioMixer mixer, long outputTimestampNs)
    {
        var buf = mixer.GetProgramBuffer();
        if (buf.Length > 0) AudioSpectrumAnalyzer.Instance.Feed(buf, mixer.Channels);
    }
}
