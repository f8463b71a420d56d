/*
 * Tests the receiver's published BGRA frame, its session deadline and its transport routing.
 * ReadFrame copies the latest frame while holding a read lease. The tests cover the placeholder
 * before media, a deadline that expires, the rules for setting a deadline, direct video and audio
 * followed by fallback to the relay, and the error when the hybrid connect cannot load its
 * library.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using CallaVia.Studio.WebRtc;
using Xunit;

namespace CallaVia.Studio.Tests.WebRtc;

public class WebRtcReceiverTests
{
    private static byte[] Bgra(int width, int height, byte value) => Enumerable.Repeat(value, width * height * 4).ToArray();

    /// <summary>
    /// The lease is released in finally, so a failed assertion cannot leave the read open. The
    /// stride must equal width×4, so rows are packed.
    /// </summary>
    private static byte[] ReadFrame(WebRtcReceiver receiver)
    {
        Assert.True(receiver.TryEnterLatestBgraRead(out var data, out var width, out var height, out var stride, out _, out var lease));
        try
        {
            var pixels = new byte[stride * height];
            Marshal.Copy(data, pixels, 0, pixels.Length);
            Assert.Equal(width * 4, stride);
            return pixels;
        }
        finally { receiver.ExitLatestBgraRead(lease); }
    }

    [Fact]
    public async Task Without_a_peer_the_qr_placeholder_shows_until_the_session_deadline_ends_the_session()
    {
        var placeholder = WebRtcQrPlaceholder.Create("https://pair.example/s/abc", 1920, 1080);
        using var receiver = new WebRtcReceiver();
        var messages = new ConcurrentQueue<string>();
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.StateChanged += (state, message) =>
        {
            messages.Enqueue(message);
            if (message == "session-ended") ended.TrySetResult();
        };

        receiver.SetPlaceholderFrame(placeholder.Pixels, placeholder.Width, placeholder.Height, placeholder.Stride);
        receiver.ConfigureSessionDeadline(new WebRtcSessionDeadline(TimeSpan.FromMilliseconds(200)));
        // Before any video arrives, readers get the placeholder frame exactly as it was set.
        Assert.Equal(placeholder.Pixels, ReadFrame(receiver));
        // A 4×2 frame with a 16-byte stride replaces the placeholder.
        receiver.PublishVideoForTests(Bgra(4, 2, 0x33), 4, 2, 16);
        Assert.Equal(Bgra(4, 2, 0x33), ReadFrame(receiver));

        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);

        Assert.True(receiver.IsSessionEnded);
        // When the 200 ms deadline expires, exactly two state messages are raised, first
        // media-stopped and then session-ended.
        Assert.Equal(["media-stopped", "session-ended"], messages);
        // Ending the session restores the placeholder, and FrameVersion stays non-zero.
        Assert.Equal(placeholder.Pixels, ReadFrame(receiver));
        Assert.NotEqual(0, receiver.FrameVersion);
        // Once ended, the receiver refuses new connections and throws with this exact message.
        var refused = Assert.Throws<InvalidOperationException>(() => receiver.Connect(new Uri("wss://relay.invalid/rtc"), "t"));
        Assert.Equal("WebRTC session has ended.", refused.Message);
    }

    [Fact]
    public void A_session_deadline_is_set_once_and_can_only_be_narrowed()
    {
        using var receiver = new WebRtcReceiver();
        receiver.ConfigureSessionDeadline(new WebRtcSessionDeadline(TimeSpan.FromHours(1)));
        // A second Configure throws even when the new deadline is later.
        Assert.Throws<InvalidOperationException>(() => receiver.ConfigureSessionDeadline(new WebRtcSessionDeadline(TimeSpan.FromHours(2))));

        // Restricting to a later deadline (3 h against 1 h) leaves the session running.
        receiver.RestrictSessionDeadline(new WebRtcSessionDeadline(TimeSpan.FromHours(3)));
        Assert.False(receiver.IsSessionEnded);
        // A zero deadline ends the session before RestrictSessionDeadline returns.
        receiver.RestrictSessionDeadline(new WebRtcSessionDeadline(TimeSpan.Zero));
        Assert.True(receiver.IsSessionEnded);
    }

    [Fact]
    public void Direct_frames_and_audio_reach_readers_and_a_direct_failure_falls_back_to_the_relay()
    {
        using var receiver = new WebRtcReceiver();
        // The sink is a second receiver that the direct transport publishes decoded media into.
        // The outer receiver then reads from it.
        var sink = new WebRtcReceiver();
        var routes = new List<WebRtcTransportRoute>();
        var diagnostics = new ConcurrentQueue<string>();
        receiver.TransportChanged += routes.Add;
        receiver.DirectTransportDiagnostic += diagnostics.Enqueue;
        receiver.AttachDirectTransport(new P2pWebRtcReceiver(sink), sink);

        sink.PublishDecodedVideo(Bgra(4, 2, 0x11), 4, 2, 16);
        receiver.PublishDirectVideoForTests();
        Assert.Equal(Bgra(4, 2, 0x11), ReadFrame(receiver));
        sink.PublishDecodedAudio([0.25f, -0.25f, 0.5f, -0.5f]);
        var audio = new float[8];
        // ReadAudio returns the number of samples copied, 4 here, even though the buffer holds 8.
        Assert.Equal(4, receiver.ReadAudio(audio));
        Assert.Equal([0.25f, -0.25f, 0.5f, -0.5f], audio[..4]);
        Assert.True(receiver.IsAudioActive);

        // A direct failure must request the relay fallback and report that the relay signal was
        // dropped, before relay video is published.
        receiver.PublishDirectFailureForTests();
        Assert.Contains("livekit-fallback-requested", diagnostics);
        Assert.Contains("signal-dropped: relay", diagnostics);
        receiver.PublishLiveKitVideoForTests(Bgra(4, 2, 0x22), 4, 2, 16);

        // TransportChanged fired once for each route, Direct first and then Relay.
        Assert.Equal([WebRtcTransportRoute.Direct, WebRtcTransportRoute.Relay], routes);
        Assert.Equal(Bgra(4, 2, 0x22), ReadFrame(receiver));
    }

    [Fact]
    public async Task Hybrid_connect_reports_the_missing_relay_library_to_its_caller()
    {
        using var receiver = new WebRtcReceiver();
        // The DllNotFoundException reaches the caller of ConnectHybridAsync, and the session is
        // not marked as ended, so Connect would not fail with the ended message.
        await Assert.ThrowsAsync<DllNotFoundException>(() => receiver.ConnectHybridAsync(
            new Uri("wss://relay.invalid/rtc"), new Uri("ws://127.0.0.1:9/api/v1/signal"), "t",
            TestContext.Current.CancellationToken));
        Assert.False(receiver.IsSessionEnded);
    }
}
