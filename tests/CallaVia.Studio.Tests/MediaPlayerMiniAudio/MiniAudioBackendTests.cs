/*
 * Expects a machine with no playback device. GetOrCreate must throw InvalidOperationException
 * naming the missing device, and a later call with arguments 44100 and 1 must throw again.
 */
using CallaVia.Studio.MediaPlayer.MiniAudio;
using Xunit;

namespace CallaVia.Studio.Tests.MediaPlayerMiniAudio;

public class MiniAudioBackendTests
{
    [Fact]
    public void BackendReportsNoDeviceAndRetriesOnTheNextCall()
    {
        var first = Assert.Throws<InvalidOperationException>(() => MiniAudioBackend.GetOrCreate());
        Assert.Contains("No audio playback device", first.Message);

        // A failed start leaves no half-initialised singleton behind.
        Assert.Throws<InvalidOperationException>(() => MiniAudioBackend.GetOrCreate(44100, 1));
    }
}
