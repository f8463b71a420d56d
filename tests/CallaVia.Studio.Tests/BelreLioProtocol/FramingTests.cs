/*
 * Tests the length-prefixed framing of remote messages. FrameReader has to rebuild frames from a
 * stream that gives back one byte per read. It must treat a zero-length frame as a message and
 * report a clean close as null. It must also refuse frames that are cut short and frames whose
 * declared size is larger than Framing.MaxMessageBytes.
 */
using BelreLio.Protocol;
using BelreLio.Protocol.Remote;

using Xunit;

namespace CallaVia.Studio.Tests.BelreLioProtocol;

public class FramingTests
{
    private static RemoteMessage Link(string link) =>
        new() { RemoteAppLinkLaunchRequest = new RemoteAppLinkLaunchRequest { AppLink = link } };

    [Fact]
    public async Task Reader_SplitsFramesAndReportsCleanClose()
    {
        // A 300-character link makes the encoded message longer than 127 bytes, so its varint
        // length prefix needs two bytes. Splitting a multi-byte header across reads is covered as
        // well.
        var longLink = new string('a', 300);
        var bytes = Framing.Encode(Link("x")).Concat(Framing.Encode(new RemoteMessage()))
            .Concat(Framing.Encode(Link(longLink))).ToArray();
        var reader = new FrameReader(new TrickleStream(bytes));

        Assert.Equal("x", RemoteMessage.Parser.ParseFrom(await reader.ReadAsync(TestContext.Current.CancellationToken)).RemoteAppLinkLaunchRequest.AppLink);
        // An all-default message is an empty frame, not the end of the stream.
        Assert.Equal(new RemoteMessage(), RemoteMessage.Parser.ParseFrom(await reader.ReadAsync(TestContext.Current.CancellationToken)));
        Assert.Equal(longLink, RemoteMessage.Parser.ParseFrom(await reader.ReadAsync(TestContext.Current.CancellationToken)).RemoteAppLinkLaunchRequest.AppLink);
        // Once the last frame is read, the end of the stream is reported as null, not as an
        // exception.
        Assert.Null(await reader.ReadAsync(TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task Reader_RefusesTruncatedAndOversizedFrames()
    {
        var frame = Framing.Encode(Link("truncated"));
        // Dropping the last two bytes leaves a header that promises more body than there is, which
        // raises EndOfStreamException.
        var truncated = new FrameReader(new MemoryStream(frame[..^2]));
        await Assert.ThrowsAsync<EndOfStreamException>(async () => await truncated.ReadAsync(TestContext.Current.CancellationToken));

        // Five bytes are enough for any 32-bit varint, which carries 7 bits per byte.
        var header = new byte[5];
        var position = 0;
        Framing.WriteVarint(header, ref position, Framing.MaxMessageBytes + 1);
        // Only the header is in the stream. The oversized length has to be refused from the header
        // alone, before any body bytes are read.
        var oversized = new FrameReader(new MemoryStream(header[..position]));
        await Assert.ThrowsAsync<InvalidDataException>(async () => await oversized.ReadAsync(TestContext.Current.CancellationToken));
    }

    /// <summary>Hands out one byte per read, so headers and bodies arrive split.</summary>
    private sealed class TrickleStream(byte[] data) : MemoryStream(data)
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            base.ReadAsync(buffer[..Math.Min(1, buffer.Length)], cancellationToken);
    }
}
