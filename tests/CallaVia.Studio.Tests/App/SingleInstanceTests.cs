/*
 * These tests check that a named lease lets only one holder be primary at a time, and that a
 * second launch can hand its startup file to the primary through a named-pipe relay. They also
 * check that a request received before any handler attaches is kept and delivered when one
 * attaches. Each test builds its lease and pipe names from a fresh GUID, so concurrent runs and
 * leftover processes cannot share them.
 */
using CallaVia.Studio.Startup;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class SingleInstanceTests
{
    [Fact]
    public async Task SecondLaunchHandsItsFileToThePrimaryInstance()
    {
        var name = "CallaVia.Test.Instance." + Guid.NewGuid().ToString("N");
        var pipe = "CallaVia.Test.FileOpen." + Guid.NewGuid().ToString("N");
        using var primary = SingleInstanceLease.TryAcquire(name);
        using var relay = SingleInstanceFileOpenRelay.StartServer(pipe);
        Assert.True(primary.IsPrimary);

        // The second lease is disposed when this statement ends, before the send, while the
        // primary lease stays held.
        using (var second = SingleInstanceLease.TryAcquire(name))
            Assert.False(second.IsPrimary);

        var file = Path.Combine(Path.GetTempPath(), "second-launch.vlsp");
        var sent = await SingleInstanceFileOpenRelay.TrySendAsync(
            new SingleInstanceLaunchRequest(file), TimeSpan.FromSeconds(5), pipe);
        Assert.True(sent);

        // The request arrived before the main window attached; it is delivered on attach.
        var received = new TaskCompletionSource<SingleInstanceLaunchRequest>();
        relay.Attach(request => received.TrySetResult(request));
        var delivered = await received.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken);
        Assert.Equal(file, delivered.StartupFilePath);
    }

    [Fact]
    public async Task SendingWithoutARunningInstanceReportsFailure()
    {
        // With a pipe name no server uses, the send is expected to report false rather than throw,
        // and the short timeout keeps the test quick.
        var sent = await SingleInstanceFileOpenRelay.TrySendAsync(
            new SingleInstanceLaunchRequest(null), TimeSpan.FromMilliseconds(300), "CallaVia.Test.Absent." + Guid.NewGuid().ToString("N"));

        Assert.False(sent);
    }

    [Fact]
    public void ReleasedLeaseLetsTheNextLaunchBecomePrimary()
    {
        var name = "CallaVia.Test.Instance." + Guid.NewGuid().ToString("N");
        // The first lease is disposed when this statement ends, and that release is what lets the
        // next acquire become primary.
        using (var first = SingleInstanceLease.TryAcquire(name))
            Assert.True(first.IsPrimary);

        using var next = SingleInstanceLease.TryAcquire(name);
        Assert.True(next.IsPrimary);
    }
}
