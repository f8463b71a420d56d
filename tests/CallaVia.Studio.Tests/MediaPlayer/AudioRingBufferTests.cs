/*
 * Checks AudioRingBuffer with four mono frames. Writes accept only the free space, reads keep the
 * order across the wrap, and short reads pad with zeros.
 */
using CallaVia.Studio.MediaPlayer;
using Xunit;

namespace CallaVia.Studio.Tests.MediaPlayer;

public class AudioRingBufferTests
{
    [Fact]
    public void WrapsInOrderTakesOnlyFreeSpaceAndPadsWithSilence()
    {
        var ring = new AudioRingBuffer(capacityFrames: 4, channels: 1);

        Assert.Equal(4, ring.Write([1f, 2f, 3f, 4f, 5f, 6f]));
        var head = new float[3];
        Assert.Equal(3, ring.Read(head));
        Assert.Equal(3, ring.Write([7f, 8f, 9f]));

        var rest = new float[5];
        // Four buffered samples fill five slots, the last padded with zero, and the running total
        // is 3 + 4 = 7 real samples read.
        Assert.Equal(4, ring.Read(rest));
        Assert.Equal(new[] { 1f, 2f, 3f }, head);
        Assert.Equal(new[] { 4f, 7f, 8f, 9f, 0f }, rest);
        Assert.Equal(7, ring.TotalSamplesRead);
    }
}
