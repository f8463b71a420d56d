/*
 * Drives AliceDialogClient against a hub that the tests play by hand: LoopbackHub runs an
 * HttpListener on a free loopback port, each client's hub URL getter points at it, and each test
 * writes and reads the server's JSON messages itself. AcceptSyncedAsync accepts the upgrade and
 * answers the clock ping the client sends first, while AcceptAsync stops before that answer, which
 * the stale-command test relies on. Each wait is bounded by LoopbackHub.Timeout, so a client that
 * stays silent fails the test instead of hanging it.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CallaVia.Studio.Alice;
using Xunit;

namespace CallaVia.Studio.Tests.Alice;

public sealed class AliceDialogClientTests
{
    [Fact]
    public async Task Command_ReachesItsHandler_AndTheResultGoesBack()
    {
        // await using disposes in reverse order, so the client is disposed before the hub's
        // listener closes.
        await using var hub = LoopbackHub.Start();
        var handler = new EchoHandler();
        await using var client = hub.CreateClient(handler);
        // Start has to return before any connection exists, because the hub only accepts
        // afterwards; the accept then waits up to Timeout for the client's request.
        client.Start();
        var ws = await hub.AcceptSyncedAsync();

        // The expiry is five seconds past now in server time, and the pong just sent gave now as
        // the server time, so the command arrives well within its expiry.
        await LoopbackHub.SendAsync(ws, new
        {
            type = "command",
            reqId = "r1",
            intent = "test.echo",
            slots = new { text = "hello" },
            expiresAtServerUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 5000,
        });
        var reply = await LoopbackHub.ReceiveAsync(ws);

        Assert.Equal("commandResult", reply.GetProperty("type").GetString());
        Assert.Equal("r1", reply.GetProperty("reqId").GetString());
        Assert.True(reply.GetProperty("ok").GetBoolean());
        // message is the handler's result text: "echo " plus the text slot.
        Assert.Equal("echo hello", reply.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Command_BeforeTheClockReply_FailsAsStale()
    {
        await using var hub = LoopbackHub.Start();
        var handler = new EchoHandler();
        await using var client = hub.CreateClient(handler);
        client.Start();
        // Plain AcceptAsync is used here, so the clockPing read below is never answered and the
        // client never learns the server time.
        var ws = await hub.AcceptAsync();
        await LoopbackHub.ReceiveAsync(ws); // clockPing, left unanswered

        await LoopbackHub.SendAsync(ws, new
        {
            type = "command",
            reqId = "r2",
            intent = "test.echo",
            expiresAtServerUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 5000,
        });
        var reply = await LoopbackHub.ReceiveAsync(ws);

        Assert.False(reply.GetProperty("ok").GetBoolean());
        // The expiry is five seconds ahead, yet without a pong the command is still refused with
        // TIMEOUT, and Calls staying at 0 shows that the handler never ran.
        Assert.Equal("TIMEOUT", reply.GetProperty("errorCode").GetString());
        Assert.Equal(0, handler.Calls);
    }

    [Fact]
    public async Task PairingCodeAndState_RaiseTheirEvents()
    {
        await using var hub = LoopbackHub.Start();
        await using var client = hub.CreateClient(new EchoHandler());
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises the client's event.
        var code = new TaskCompletionSource<(string, DateTimeOffset)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var state = new TaskCompletionSource<(int, IReadOnlyList<AliceBoundDevice>)>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.PairingCodeReceived += (c, expires) => code.TrySetResult((c, expires));
        client.PairingStateChanged += (count, devices) => state.TrySetResult((count, devices));
        // The handlers are attached before Start, so neither event can fire unobserved.
        client.Start();
        var ws = await hub.AcceptSyncedAsync();

        await LoopbackHub.SendAsync(ws, new { type = "pairingCode", code = "482913", expiresAtUnixMs = 1_900_000_000_000L });
        await LoopbackHub.SendAsync(ws, new
        {
            type = "pairingState",
            count = 1,
            devices = new[] { new { id = "b1", identifier = "speaker-7", boundAtUnixMs = 1_800_000_000_000L } },
        });

        var (received, expiry) = await code.Task.WaitAsync(LoopbackHub.Timeout);
        Assert.Equal("482913", received);
        // The event turns expiresAtUnixMs into a DateTimeOffset, and the expected value is built
        // from the same milliseconds.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1_900_000_000_000L), expiry);
        var (count, devices) = await state.Task.WaitAsync(LoopbackHub.Timeout);
        Assert.Equal(1, count);
        // Assert.Single also fails unless exactly one device arrived.
        Assert.Equal(new AliceBoundDevice("b1", "speaker-7", DateTimeOffset.FromUnixTimeMilliseconds(1_800_000_000_000L)), Assert.Single(devices));
    }

    [Fact]
    public async Task UnbindDevices_ReturnsTheCountTheServerReports()
    {
        await using var hub = LoopbackHub.Start();
        await using var client = hub.CreateClient(new EchoHandler());
        client.Start();
        var ws = await hub.AcceptSyncedAsync();

        // This is not awaited yet, because the task can only finish after the hub below reads the
        // request and answers it.
        var unbind = client.UnbindDevicesAsync();
        var request = await LoopbackHub.ReceiveAsync(ws);
        Assert.Equal("unbindDevicesRequest", request.GetProperty("type").GetString());
        // The result echoes the request's reqId and carries count 2, which the awaited task must
        // return.
        await LoopbackHub.SendAsync(ws, new { type = "unbindDevicesResult", reqId = request.GetProperty("reqId").GetString(), count = 2 });

        Assert.Equal(2, await unbind.WaitAsync(LoopbackHub.Timeout));
    }

    [Fact]
    public async Task RevokedSession_IsClearedAndReportedAsNotAuthenticated()
    {
        await using var hub = LoopbackHub.Start();
        var cleared = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var notAuthenticated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The second argument becomes authenticationRejectedHandler; it only completes cleared and
        // returns a finished task.
        await using var client = hub.CreateClient(new EchoHandler(), _ => { cleared.TrySetResult(); return Task.CompletedTask; });
        client.StateChanged += s => { if (s == AliceConnectionState.NotAuthenticated) notAuthenticated.TrySetResult(); };
        client.Start();

        // The hub answers the upgrade request with 401 and a session_revoked Bearer challenge
        // instead of a WebSocket, and the test then expects both the rejection handler to run and
        // the NotAuthenticated state.
        await hub.RejectAsync("Bearer error=\"session_revoked\"");

        await cleared.Task.WaitAsync(LoopbackHub.Timeout);
        await notAuthenticated.Task.WaitAsync(LoopbackHub.Timeout);
    }

    private sealed class EchoHandler : IAliceCommandHandler
    {
        /// <summary>
        /// Calls is a public field so that Interlocked.Increment can take it by ref, since the
        /// handler may run on a client thread rather than the test's.
        /// </summary>
        public int Calls;
        public string Intent => "test.echo";

        public Task<AliceCommandResult> ExecuteAsync(JsonElement slots, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            // A command without a text slot would throw here; the stale test sends none, which
            // works only because the handler must not run in that test.
            return Task.FromResult(AliceCommandResult.Success("echo " + slots.GetProperty("text").GetString()));
        }
    }

    /// <summary>A bridge hub on 127.0.0.1 and a free port, reached through the client's hub URL setting.</summary>
    private sealed class LoopbackHub : IAsyncDisposable
    {
        /// <summary>
        /// Bounds every accept, send, receive and event wait below.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly HttpListener _listener = new();
        private readonly string _url;

        private LoopbackHub(int port)
        {
            // HttpListener prefixes must end with a slash; this prefix covers every path on the
            // port, including /alice in the ws URL below.
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _url = $"ws://127.0.0.1:{port}/alice";
        }

        public static LoopbackHub Start()
        {
            // Binding port 0 lets the system pick a free port, and the probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new LoopbackHub(port);
        }

        /// <summary>
        /// The token getter ignores its argument and always gives test-bearer, which AcceptAsync
        /// expects in the Authorization header; instance-1 and Test Studio are fixed values for the
        /// other getters.
        /// </summary>
        public AliceDialogClient CreateClient(IAliceCommandHandler handler, Func<CancellationToken, Task>? rejected = null) =>
            new(new AliceCommandRegistry([handler]),
                _ => Task.FromResult<string?>("test-bearer"),
                () => _url,
                () => "instance-1",
                () => "Test Studio",
                authenticationRejectedHandler: rejected);

        public async Task<WebSocket> AcceptAsync()
        {
            var context = await _listener.GetContextAsync().WaitAsync(Timeout);
            Assert.Equal("Bearer test-bearer", context.Request.Headers["Authorization"]);
            // Passing null accepts the socket without a subprotocol.
            return (await context.AcceptWebSocketAsync(null)).WebSocket;
        }

        /// <summary>Accepts the client and answers its clock ping, as the hub does on every connection.</summary>
        public async Task<WebSocket> AcceptSyncedAsync()
        {
            var ws = await AcceptAsync();
            var ping = await ReceiveAsync(ws);
            Assert.Equal("clockPing", ping.GetProperty("type").GetString());
            // clientUnixMs is echoed unchanged from the ping, and serverUnixMs is the hub's
            // current time.
            await SendAsync(ws, new
            {
                type = "clockPong",
                clientUnixMs = ping.GetProperty("clientUnixMs").GetInt64(),
                serverUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            return ws;
        }

        public async Task RejectAsync(string authenticate)
        {
            var context = await _listener.GetContextAsync().WaitAsync(Timeout);
            context.Response.StatusCode = 401;
            context.Response.Headers["WWW-Authenticate"] = authenticate;
            // Closing the response sends the 401 and ends the request without any upgrade.
            context.Response.Close();
        }

        /// <summary>
        /// Each message goes out as one complete text frame of UTF-8 JSON, with property names
        /// spelled as the anonymous type spells them.
        /// </summary>
        public static Task SendAsync(WebSocket ws, object message) =>
            ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None)
                .WaitAsync(Timeout);

        public static async Task<JsonElement> ReceiveAsync(WebSocket ws)
        {
            // A message is gathered across frames until EndOfMessage, so it must fit in these 16
            // KiB.
            var buffer = new byte[16 * 1024];
            var length = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer.AsMemory(length), CancellationToken.None).AsTask().WaitAsync(Timeout);
                length += result.Count;
            } while (!result.EndOfMessage);
            // Clone gives an element that no longer depends on the parsed document.
            return JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, length)).RootElement.Clone();
        }

        public ValueTask DisposeAsync()
        {
            // Closing the listener also ends any GetContextAsync that is still waiting.
            _listener.Close();
            return ValueTask.CompletedTask;
        }
    }
}
