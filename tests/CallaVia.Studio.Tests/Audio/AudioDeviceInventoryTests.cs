/*
 * Checks that the polling device service offers one default input and one default output when
 * native device enumeration yields nothing. The default input must be the same object as the
 * listed input, and it must carry at least one format.
 */
using CallaVia.Studio.Audio;
using Xunit;

namespace CallaVia.Studio.Tests.Audio;

public sealed class AudioDeviceInventoryTests
{
    [Fact]
    public void WithoutFFmpegDevices_TheInventoryListsTheFallbackDefaults()
    {
        // No FFmpeg 7 libraries are on this machine, so the native enumeration fails.
        using var service = new PollingAudioDeviceService();

        var input = Assert.Single(service.InputDevices);
        var output = Assert.Single(service.OutputDevices);
        Assert.Equal(("default", true), (input.Path, input.IsInput));
        Assert.Equal(("default", false), (output.Path, output.IsInput));
        Assert.Same(input, service.DefaultInput);
        Assert.NotEmpty(input.AvailableFormats);
    }
}
