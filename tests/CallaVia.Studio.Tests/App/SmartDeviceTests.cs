/*
 * These tests drive the wake-on-LAN and Shelly light services against loopback only. The
 * wake-on-LAN service takes two delegates, one that resolves an address and one that sends a
 * packet. One test keeps the real packet sender but aims it at a local UDP receiver to inspect the
 * datagram, and another only counts sends to prove that bad targets never reach the network. The
 * light tests run a small HttpListener that answers like a Gen2 or Gen1 relay and records every
 * request path, so the asserts can check the exact commands and their order.
 */
using System.Net;
using System.Net.Sockets;
using CallaVia.Studio.Services.LightControl;
using CallaVia.Studio.Services.WakeOnLan;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class SmartDeviceTests
{
    [Fact]
    public async Task WakeOnLanSendsTheMagicPacketForTheMac()
    {
        // Binding to port 0 lets the system choose a free port, which the next line reads back.
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)receiver.Client.LocalEndPoint!).Port;
        // The resolve delegate always answers null, and the send delegate uses the real
        // SendPacketAsync but targets the receiver's port.
        var service = new WakeOnLanService((_, _) => Task.FromResult<string?>(null),
            (address, packet, token) => WakeOnLanService.SendPacketAsync(address, packet, port, token));

        // The MAC is given with dashes and lower-case hex digits.
        var results = await service.SendAsync([new WakeOnLanRequest("127.0.0.1", "01-23-45-67-89-ab")], TestContext.Current.CancellationToken);

        var result = Assert.Single(results);
        Assert.True(result.Sent);
        // The reported MAC comes back normalised to colons and upper case.
        Assert.Equal("01:23:45:67:89:AB", result.MacAddress);
        var datagram = await receiver.ReceiveAsync(TestContext.Current.CancellationToken).AsTask().WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken);
        // A magic packet is six 0xFF bytes followed by the 6-byte MAC repeated 16 times, so 6 + 16
        // × 6 = 102 bytes.
        Assert.Equal(102, datagram.Buffer.Length);
        Assert.All(datagram.Buffer[..6], value => Assert.Equal(0xFF, value));
        // Repeat r spans bytes 6 + 6r up to 12 + 6r, so r = 15 covers 96..102, the end of the
        // packet.
        for (int repeat = 0; repeat < 16; repeat++)
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB }, datagram.Buffer[(6 + repeat * 6)..(12 + repeat * 6)]);
    }

    [Fact]
    public async Task WakeOnLanReportsEachBadTargetWithoutSending()
    {
        int sends = 0;
        // The send delegate only counts its calls, and the test expects it never to run.
        var service = new WakeOnLanService((_, _) => Task.FromResult<string?>(null), (_, _, _) => { Interlocked.Increment(ref sends); return Task.CompletedTask; });

        // An octet of 300 is not a valid IPv4 address, and the third target has a valid address
        // but no MAC, which the null-returning resolver cannot supply.
        var results = await service.SendAsync(
            [new WakeOnLanRequest("300.1.1.1", ""), new WakeOnLanRequest("", "00:00:00:00:00:00"), new WakeOnLanRequest("10.0.0.9", "")],
            TestContext.Current.CancellationToken);

        // Results come back in request order, one error code each.
        Assert.Equal(["Wol_InvalidIp", "Wol_InvalidMac", "Wol_MacNotFound"], results.Select(result => result.Error));
        Assert.All(results, result => Assert.False(result.Sent));
        Assert.Equal(0, sends);
    }

    [Fact]
    public async Task ShellyCommandReachesTheDevice()
    {
        // The await using stops the listener and waits for its serving loop to end.
        await using var device = ShellyServer.Start(gen2: true);
        // The credential vault gets a fresh temp path for each test.
        var service = new LightControlService(new ShellyCredentialVault(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        var light = new LightDevice("Key light", $"127.0.0.1:{device.Port}");

        Assert.True(await service.TurnOnAsync(light, TestContext.Current.CancellationToken));
        Assert.True(await service.GetStateAsync(light));

        // A Gen2 relay answers the RPC paths directly, so only two requests are made.
        Assert.Equal(["/rpc/Switch.Set?id=0&on=true", "/rpc/Switch.GetStatus?id=0"], device.Requests);
    }

    [Fact]
    public async Task ShellyFirstGenerationGetsTheRelayCommand()
    {
        await using var device = ShellyServer.Start(gen2: false);
        var service = new LightControlService(new ShellyCredentialVault(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        var light = new LightDevice("Back light", $"127.0.0.1:{device.Port}");

        Assert.True(await service.TurnOffAsync(light, TestContext.Current.CancellationToken));
        Assert.False(await service.GetStateAsync(light));

        // A Gen1 relay answers 404 on each RPC path, so each RPC request is followed by its
        // /relay/0 form: the set by turn=off, and the status query by plain /relay/0.
        Assert.Equal(["/rpc/Switch.Set?id=0&on=false", "/relay/0?turn=off", "/rpc/Switch.GetStatus?id=0", "/relay/0"], device.Requests);
    }

    /// <summary>
    /// A relay on loopback: Gen2 answers the RPC paths, Gen1 answers 404 there and serves /relay/0.
    /// </summary>
    private sealed class ShellyServer : IAsyncDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _loop;
        /// <summary>
        /// This holds the simulated relay state, and only the serving loop reads and writes it, one
        /// request at a time.
        /// </summary>
        private bool _on;

        private ShellyServer(bool gen2)
        {
            Port = FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            // Serving runs on the thread pool so construction returns at once, and DisposeAsync
            // awaits the loop.
            _loop = Task.Run(() => ServeAsync(gen2));
        }

        public int Port { get; }
        /// <summary>
        /// The list is filled from the serving loop under a lock on the list itself.
        /// </summary>
        public List<string> Requests { get; } = [];

        public static ShellyServer Start(bool gen2) => new(gen2);

        private async Task ServeAsync(bool gen2)
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Stopping and closing the listener makes the pending GetContextAsync throw one of
                // these, and returning here ends the loop so DisposeAsync can finish.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
                // RawUrl keeps the query string, which the request asserts compare.
                string path = context.Request.RawUrl ?? "";
                lock (Requests) Requests.Add(path);
                string? body = null;
                // For Gen2 Switch.Set, the new state is whether the path ends in on=true, and the
                // reply body is fixed.
                if (gen2 && path.StartsWith("/rpc/Switch.Set", StringComparison.Ordinal)) { _on = path.EndsWith("on=true", StringComparison.Ordinal); body = "{\"was_on\":false}"; }
                else if (gen2 && path.StartsWith("/rpc/Switch.GetStatus", StringComparison.Ordinal)) body = $"{{\"id\":0,\"output\":{(_on ? "true" : "false")}}}";
                else if (!gen2 && path.StartsWith("/relay/0", StringComparison.Ordinal))
                {
                    // A /relay/0 path with turn= switches the relay, while a bare /relay/0 only
                    // reports the state.
                    if (path.Contains("turn=", StringComparison.Ordinal)) _on = path.EndsWith("turn=on", StringComparison.Ordinal);
                    body = $"{{\"ison\":{(_on ? "true" : "false")}}}";
                }
                // A missing body means this generation does not serve the path, so the reply is a
                // 404 with an empty body.
                context.Response.StatusCode = body is null ? 404 : 200;
                var bytes = System.Text.Encoding.UTF8.GetBytes(body ?? "");
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        /// <summary>
        /// A TcpListener on port 0 gets a free port from the system and releases it on dispose,
        /// before HttpListener binds that port.
        /// </summary>
        private static int FreePort()
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        /// <summary>
        /// Stop and Close end the pending GetContextAsync, so awaiting the loop does not hang.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _listener.Stop();
            _listener.Close();
            await _loop;
        }
    }
}
