/*
 * Tests the direct receiver's signalling over a real loopback WebSocket served by HttpListener. In
 * the first test, the server checks the bearer token, sends an SDP offer and expects a failure
 * report, because no peer connection can be created. It then checks the relay request envelope,
 * and expects SessionEnded once the server closes. The second test checks that a refused HTTP
 * upgrade makes ConnectAsync throw.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CallaVia.Studio.WebRtc;
using Xunit;

namespace CallaVia.Studio.Tests.WebRtc;

public class P2pWebRtcReceiverTests
{
    /// <summary>
    /// Binding a TcpListener to port 0 makes the OS choose a free port. The probe is stopped so
    /// that HttpListener can bind that port. The prefix is the root, so any path, including
    /// /api/v1/signal, reaches the listener.
    /// </summary>
    private static HttpListener StartSignalServer(out Uri signalUrl)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        signalUrl = new Uri($"ws://127.0.0.1:{port}/api/v1/signal");
        return listener;
    }

    /// <summary>
    /// Deserializes only the bytes delivered by one ReceiveAsync into a 4096-byte buffer.
    /// </summary>
    private static async Task<SignalEnvelope?> ReceiveEnvelopeAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        var result = await socket.ReceiveAsync(buffer, cancellationToken);
        return JsonSerializer.Deserialize(buffer.AsSpan(0, result.Count), SignalJsonContext.Default.SignalEnvelope);
    }

    [Fact]
    public async Task An_offer_over_loopback_signaling_reaches_the_peer_connection_stand_in_and_its_failure_is_reported()
    {
        // Linking to the test's cancellation token and adding a 20-second cap keeps each await
        // below from hanging if an event never fires.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var listener = StartSignalServer(out var signalUrl);
        using var sink = new WebRtcReceiver();
        await using var p2p = new P2pWebRtcReceiver(sink);
        // RunContinuationsAsynchronously stops the receiver's event handlers from running the
        // test's continuations inline on the thread that raises them.
        var peerAvailable = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sessionEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        p2p.PeerAvailable += () => peerAvailable.TrySetResult();
        p2p.StateChanged += (state, message) => { if (state == WebRtcConnectionState.Failed) failed.TrySetResult(message); };
        p2p.SessionEnded += () => sessionEnded.TrySetResult();

        // Accepting starts before ConnectAsync, so the server is already waiting when the client
        // upgrades.
        var accepted = AcceptAsync(listener);
        await p2p.ConnectAsync(signalUrl, "token-1", timeout.Token, null);
        var (socket, authorization) = await accepted.WaitAsync(timeout.Token);
        Assert.Equal("Bearer token-1", authorization);

        var offer = new SignalEnvelope("offer", new SignalPayload("offer", "v=0\r\n", null, null, null), null);
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(offer, SignalJsonContext.Default.SignalEnvelope),
            WebSocketMessageType.Text, true, timeout.Token);

        // The offer's SDP is only "v=0", and the expected failure message names the
        // peer-connection library that could not be used. PeerAvailable must already have fired by
        // the time the failure arrives.
        var failure = await failed.Task.WaitAsync(timeout.Token);
        Assert.True(peerAvailable.Task.IsCompleted);
        Assert.StartsWith("peer-connection-unavailable: ", failure);
        Assert.Contains("libdatachannel", failure);

        // After the direct attempt fails, the relay request is sent over the same socket as a
        // "relay" envelope that carries the connect token.
        p2p.RequestRelay();
        var relay = await ReceiveEnvelopeAsync(socket, timeout.Token);
        Assert.Equal(("relay", "token-1"), (relay?.Type, relay?.Token));

        // Closing the server's output half is what the receiver has to treat as the end of the
        // session.
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "session-ended", timeout.Token);
        await sessionEnded.Task.WaitAsync(timeout.Token);

        static async Task<(WebSocket, string?)> AcceptAsync(HttpListener listener)
        {
            var context = await listener.GetContextAsync();
            return ((await context.AcceptWebSocketAsync(null)).WebSocket, context.Request.Headers["Authorization"]);
        }
    }

    [Fact]
    public async Task A_signal_server_that_refuses_the_upgrade_fails_the_connect()
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var listener = StartSignalServer(out var signalUrl);
        using var sink = new WebRtcReceiver();
        await using var p2p = new P2pWebRtcReceiver(sink);

        var refused = RefuseAsync(listener);
        // The 401 response ends the upgrade handshake, which the client sees as a
        // WebSocketException.
        await Assert.ThrowsAsync<WebSocketException>(() => p2p.ConnectAsync(signalUrl, "token-1", timeout.Token, null));
        // Awaiting the server task makes sure it finished handling the request before the listener
        // is disposed.
        await refused.WaitAsync(timeout.Token);

        static async Task RefuseAsync(HttpListener listener)
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = 401;
            context.Response.Close();
        }
    }
}
