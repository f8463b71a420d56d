/*
 * Exercises RemoteClient over a LoopbackPeer acting as the device: the peer completes the connect
 * handshake, pushes remote messages and reads what the client writes. The tests cover feature
 * negotiation, how commands are framed, how device pushes build the snapshot, and the ways a
 * session ends or fails to start. Where a test waits for the end of a session, EndOf is attached
 * before ConnectAsync so the Disconnected event cannot fire unobserved.
 */
using System.Security.Authentication;
using BelreLio.Protocol;
using BelreLio.Protocol.Remote;

using Xunit;

namespace CallaVia.Studio.Tests.BelreLioProtocol;

public class RemoteClientTests
{
    /// <summary>
    /// An upper limit on each single wait, so that a stuck client fails the test instead of hanging
    /// the run.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// Turns the Disconnected event into a task completed with the exception the event passes.
    /// TrySetResult keeps only the first firing. Asynchronous continuations keep the awaiting test
    /// from running on the thread that raises the event.
    /// </summary>
    private static Task<Exception?> EndOf(RemoteClient client)
    {
        var ended = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Disconnected += ex => ended.TrySetResult(ex);
        return ended.Task;
    }

    [Fact]
    public async Task Connect_NegotiatesFeaturesAndAnswersSetActive()
    {
        await using var peer = LoopbackPeer.Start();
        // The client offers Key, Volume and Ping.
        await using var client = peer.CreateClient(RemoteFeature.Key | RemoteFeature.Volume | RemoteFeature.Ping);

        // The device offers Key, Ime and Volume, so the agreed set is the intersection of the two:
        // Key and Volume.
        var reply = await peer.ConnectAsync(client, (int)(RemoteFeature.Key | RemoteFeature.Ime | RemoteFeature.Volume));

        Assert.Equal((int)(RemoteFeature.Key | RemoteFeature.Volume), reply.RemoteConfigure.Code1);
        Assert.Equal("atvremote", reply.RemoteConfigure.DeviceInfo.PackageName);
        Assert.True(client.IsConnected);

        await peer.SendAsync(new RemoteMessage { RemoteSetActive = new RemoteSetActive() });
        // The client answers the device's SetActive with the negotiated set as its Active value,
        // not with the set it first offered.
        Assert.Equal((int)(RemoteFeature.Key | RemoteFeature.Volume), (await peer.ReadAsync()).RemoteSetActive.Active);
    }

    [Fact]
    public async Task Commands_ArriveAsFramedMessages()
    {
        await using var peer = LoopbackPeer.Start();
        await using var client = peer.CreateClient();
        await peer.ConnectAsync(client, (int)RemoteFeature.Default);

        // The spoken-style key name is mapped to KeycodeDpadCenter, and the direction passes
        // through unchanged.
        await client.SendKeyAsync("dpad center", KeyDirection.StartLong, Ct);
        var key = (await peer.ReadAsync()).RemoteKeyInject;
        Assert.Equal(RemoteKeyCode.KeycodeDpadCenter, key.KeyCode);
        Assert.Equal(RemoteDirection.StartLong, key.Direction);

        // Text edits carry back the counters of the device's last batch edit.
        await peer.SendAsync(new RemoteMessage { RemoteImeBatchEdit = new RemoteImeBatchEdit { ImeCounter = 7, FieldCounter = 3 } });
        // The barrier sits between the device's batch edit and the text send, because the outgoing
        // edit must echo counters that the client has already taken in.
        await peer.BarrierAsync();
        await client.SendTextAsync("hello");
        var edit = (await peer.ReadAsync()).RemoteImeBatchEdit;
        Assert.Equal((7, 3), (edit.ImeCounter, edit.FieldCounter));
        var field = Assert.Single(edit.EditInfo).TextFieldStatus;
        // The field carries the whole text, with start and end both at 4 for the five-character
        // "hello".
        Assert.Equal(("hello", 4, 4), (field.Value, field.Start, field.End));

        await client.LaunchAppAsync("https://www.example.com/watch");
        Assert.Equal("https://www.example.com/watch", (await peer.ReadAsync()).RemoteAppLinkLaunchRequest.AppLink);
    }

    [Fact]
    public async Task Snapshot_FollowsDevicePushes()
    {
        await using var peer = LoopbackPeer.Start();
        await using var client = peer.CreateClient();
        await peer.ConnectAsync(client, (int)RemoteFeature.Default);

        var before = client.Snapshot();
        // Before any push, power, app and volume are null, meaning unknown rather than off or
        // zero.
        Assert.Equal((null, null, null), (before.IsOn, before.CurrentApp, before.Volume));
        // The device details are present right after ConnectAsync, before any push has been sent.
        Assert.Equal(new DeviceDetails("Acme", "Box 4", "5.1"), before.Device);
        // Without a RemoteStart the opening burst never counts as settled.
        Assert.False(await client.WaitForInitialStateAsync(TimeSpan.FromMilliseconds(300), Ct));

        await peer.SendAsync(new RemoteMessage { RemoteStart = new RemoteStart { Started = true } });
        await peer.SendAsync(new RemoteMessage
        {
            RemoteSetVolumeLevel = new RemoteSetVolumeLevel { VolumeLevel = 12, VolumeMax = 100, VolumeMuted = true },
        });
        await peer.SendAsync(new RemoteMessage
        {
            RemoteImeKeyInject = new RemoteImeKeyInject { AppInfo = new RemoteAppInfo { AppPackage = "com.example.tv" } },
        });
        // After the start, volume and app pushes, the wait settles within the bound, in contrast
        // to the earlier false result.
        Assert.True(await client.WaitForInitialStateAsync(Bound, Ct));
        // The barrier follows the wait so that the snapshot assertions do not depend on which push
        // the wait settled on.
        await peer.BarrierAsync();

        var snapshot = client.Snapshot();
        Assert.True(snapshot.IsConnected);
        Assert.True(snapshot.IsOn);
        // The current app comes from the AppInfo of an IME key-inject push.
        Assert.Equal("com.example.tv", snapshot.CurrentApp);
        Assert.Equal(new VolumeState(12, 100, true), snapshot.Volume);

        await peer.SendAsync(new RemoteMessage { RemoteStart = new RemoteStart { Started = false } });
        await peer.BarrierAsync();
        // A later RemoteStart with Started false turns IsOn to false, not back to null.
        Assert.False(client.Snapshot().IsOn);
    }

    [Fact]
    public async Task PeerClose_EndsTheClient()
    {
        await using var peer = LoopbackPeer.Start();
        await using var client = peer.CreateClient();
        // The event task is attached before connecting, so that no end of session can pass
        // unobserved.
        var ended = EndOf(client);
        await peer.ConnectAsync(client, (int)RemoteFeature.Default);

        // Closing the socket reaches Disconnected as an EndOfStreamException. Both IsConnected and
        // the snapshot then report disconnected.
        peer.Close();

        Assert.IsType<EndOfStreamException>(await ended.WaitAsync(Bound, Ct));
        Assert.False(client.IsConnected);
        Assert.False(client.Snapshot().IsConnected);
    }

    [Fact]
    public async Task DeviceError_EndsTheSessionWithTheFault()
    {
        await using var peer = LoopbackPeer.Start();
        await using var client = peer.CreateClient();
        var ended = EndOf(client);
        await peer.ConnectAsync(client, (int)RemoteFeature.Default);

        // A RemoteError push with Value true ends the session, and Disconnected receives an
        // InvalidOperationException.
        await peer.SendAsync(new RemoteMessage { RemoteError = new RemoteError { Value = true } });

        Assert.IsType<InvalidOperationException>(await ended.WaitAsync(Bound, Ct));
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task Connect_FailsWhenThePeerClosesBeforeConfigure()
    {
        await using var peer = LoopbackPeer.Start();
        await using var client = peer.CreateClient();

        // ConnectAsync is started first, because the client dials and the peer only accepts.
        var connect = client.ConnectAsync(Bound, Ct);
        await peer.AcceptAsync();
        peer.Close();

        // A close before the configure exchange surfaces as OperationCanceledException or a type
        // derived from it, hence ThrowsAnyAsync.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => connect.WaitAsync(Bound, Ct));
    }

    [Fact]
    public async Task Connect_RejectsAPeerWithAnotherFingerprint()
    {
        await using var peer = LoopbackPeer.Start();
        // The client is pinned to a fingerprint that differs from the loopback certificate's.
        await using var client = peer.CreateClient(fingerprint: new string('0', 64));

        var connect = client.ConnectAsync(Bound, Ct);
        // The accept is not awaited, because the refusal happens in the client's TLS check and the
        // peer side may fault.
        _ = peer.AcceptAsync();

        await Assert.ThrowsAsync<AuthenticationException>(() => connect.WaitAsync(Bound, Ct));
    }
}
