using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class SceneAudioMixDriverTests
{
    private sealed class CountingSink(bool fail = false) : IAudioOutputSink, IAudioOutputTerminalSink
    {
        public int Emits;
        public readonly SemaphoreSlim Emitted = new(0);
        public Exception? Terminal;

        public void Emit(AudioMixer mixer, long outputTimestampNs)
        {
            Interlocked.Increment(ref Emits);
            Emitted.Release();
            if (fail) throw new InvalidOperationException("sink broke");
        }

        public void ReportTerminalFailure(Exception failure) => Terminal = failure;
    }

    [Fact]
    public async Task EverySinkHearsEachTickUntilItIsStopped()
    {
        using var driver = new SceneAudioMixDriver(new RecordingScene(), sourceSubmix: false);
        var first = new CountingSink();
        var second = new CountingSink();
        var leases = driver.RegisterAudioSinks([new AudioSinkRegistration(first), new AudioSinkRegistration(second, "b")]);

        for (var i = 0; i < 3; i++)
        {
            Assert.True(await first.Emitted.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.True(await second.Emitted.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        Assert.Equal(OutputSinkLeaseStopResult.Drained, driver.StopAudioSink(leases[0], TimeSpan.FromSeconds(2)));
        driver.DrainInFlightTicks();
        var stoppedAt = Volatile.Read(ref first.Emits);
        Assert.True(await second.Emitted.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(await second.Emitted.WaitAsync(TimeSpan.FromSeconds(5)));

        Assert.Equal(stoppedAt, Volatile.Read(ref first.Emits));
        driver.StopAudioSink(leases[1], TimeSpan.FromSeconds(2));
        Assert.False(driver.IsRunning);
    }

    [Fact]
    public async Task FailingSinkIsStoppedAloneAndToldWhy()
    {
        using var driver = new SceneAudioMixDriver(new RecordingScene(), sourceSubmix: false);
        var broken = new CountingSink(fail: true);
        var healthy = new CountingSink();
        var brokenLease = driver.RegisterAudioSink(broken);
        driver.RegisterAudioSink(healthy);

        Assert.True(await broken.Emitted.WaitAsync(TimeSpan.FromSeconds(5)));
        for (var i = 0; i < 3; i++) Assert.True(await healthy.Emitted.WaitAsync(TimeSpan.FromSeconds(5)));

        Assert.Equal(1, Volatile.Read(ref broken.Emits));
        Assert.IsType<InvalidOperationException>(broken.Terminal);
        Assert.False(brokenLease.IsCallbackAdmissionOpen);
    }
}
