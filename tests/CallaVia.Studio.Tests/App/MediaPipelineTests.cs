/*
 * Unit tests for output bookkeeping and the camera device worker. NewPipeline builds a small
 * 64x36, 30 fps output pipeline over a new RecordingScene, and the OutputInstance objects in a
 * test share it. The tests cover how OutputRegistry assigns ids and answers kind queries, and how
 * an OutputInstance commits running and keeps its failures. They also cover how
 * OutputTerminalRouteGate holds a failure until an id is published, and how CameraDeviceWorker
 * orders, coalesces and drains queued work.
 */
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Services.CameraSources;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class MediaPipelineTests
{
    private static OutputPipeline NewPipeline() =>
        new(new RecordingScene(), new CompositorConfig { Width = 64, Height = 36, Fps = 30 });

    [Fact]
    public void RegistryAdmitsStartsAndStopsAnOutput()
    {
        var registry = new OutputRegistry();
        using var pipeline = NewPipeline();
        var recording = new OutputInstance(OutputKind.Recording, pipeline);

        // Add assigns ids starting at 1.
        registry.Add(recording);
        Assert.Equal(1, recording.Id);
        Assert.Same(recording, registry.FindById(1));
        Assert.True(registry.ContainsKind(OutputKind.Recording));
        Assert.False(registry.ContainsRunningKind(OutputKind.Recording));

        // CommitRunning hands a publish action to the callback; once it is invoked, the registry
        // counts the output as running.
        recording.CommitRunning(static publish => publish());
        Assert.True(registry.ContainsRunningKind(OutputKind.Recording));
        // With only this recording running, the snapshot's first count is 1 and the others are 0.
        Assert.Equal(new OutputActivitySnapshot(1, 0, 0, 0), registry.GetRunningActivitySnapshot());

        Assert.True(registry.Remove(recording.Id, out var removed));
        Assert.Same(recording, removed);
        Assert.Equal(0, registry.Count);
        // Removing the same id a second time reports false.
        Assert.False(registry.Remove(recording.Id, out _));
    }

    [Fact]
    public void RegistryNeverReusesIdsAndKeepsTheEarliestAsPrimary()
    {
        var registry = new OutputRegistry();
        using var pipeline = NewPipeline();
        var first = new OutputInstance(OutputKind.Streaming, pipeline);
        var second = new OutputInstance(OutputKind.Streaming, pipeline);
        registry.Add(first);
        registry.Add(second);
        Assert.Same(first, registry.FindPrimary(OutputKind.Streaming));

        registry.Remove(first.Id, out _);
        var third = new OutputInstance(OutputKind.Streaming, pipeline);
        registry.Add(third);

        // Ids keep increasing after a removal: the third instance gets 3, not the freed 1.
        Assert.Equal([2, 3], registry.SnapshotIds());
        // With the first removed, the earliest remaining instance of the kind becomes primary.
        Assert.Same(second, registry.FindPrimary(OutputKind.Streaming));
        // Adding an instance that is already registered throws.
        Assert.Throws<InvalidOperationException>(() => registry.Add(third));
    }

    [Fact]
    public void OutputPublishesRunningOnceAndKeepsItsFirstTerminalFailure()
    {
        using var pipeline = NewPipeline();
        var output = new OutputInstance(OutputKind.VCam, pipeline);
        output.CommitRunning(static publish => publish());
        // Running can be committed only once; a second commit throws.
        Assert.Throws<InvalidOperationException>(() => output.CommitRunning(static publish => publish()));

        var first = new IOException("disk full");
        Assert.True(output.TryMarkTerminalFailure(first));
        // Only the first terminal failure is kept, and later ones are rejected.
        Assert.False(output.TryMarkTerminalFailure(new TimeoutException()));
        Assert.Same(first, output.TerminalFailure);
    }

    [Fact]
    public void TerminalGateHoldsAnEarlyFailureUntilPublishAndDropsAfterAbandon()
    {
        var routed = new List<(int Id, Exception Failure)>();
        var gate = new OutputTerminalRouteGate((id, failure) => routed.Add((id, failure)));
        var early = new InvalidOperationException("encoder died");
        // Before Publish, the gate holds only the first observed failure and routes nothing.
        gate.Observe(early);
        gate.Observe(new TimeoutException());
        Assert.Empty(routed);

        gate.Publish(7);
        // After Publish, the held failure is routed once with the published id; failures observed
        // later are not routed.
        gate.Observe(new TimeoutException());
        Assert.Equal([(7, (Exception)early)], routed);

        var abandoned = new OutputTerminalRouteGate((id, failure) => routed.Add((id, failure)));
        abandoned.Observe(early);
        // Abandon discards the held failure, so a later Publish routes nothing.
        abandoned.Abandon();
        abandoned.Publish(8);
        Assert.Single(routed);
    }

    [Fact]
    public void CameraWorkerRunsInOrderKeepsTheLatestReconfigureAndDrainsOnDispose()
    {
        var ran = new List<string>();
        using var gate = new ManualResetEventSlim(false);
        var worker = new CameraDeviceWorker("cam-test");
        var key = new object();
        // The first job blocks on the gate, so every later job is queued before any of them runs.
        worker.Enqueue(() => { gate.Wait(); ran.Add("open"); });
        worker.EnqueueLatest(key, () => ran.Add("reconfigure 1"));
        // EnqueueLatest with the same key replaces the pending job, so only reconfigure 2 runs.
        worker.EnqueueLatest(key, () => ran.Add("reconfigure 2"));
        // The throwing job is recorded as TerminalFailure, yet the close job after it still runs.
        worker.Enqueue(() => throw new InvalidOperationException("device lost"));
        worker.Enqueue(() => ran.Add("close"));
        // Dispose is called while work is still queued; the queued jobs still run once the gate
        // opens, and Enqueue afterwards throws ObjectDisposedException.
        worker.Dispose();
        gate.Set();

        Assert.True(worker.WaitForExit(5000));
        Assert.Equal(["open", "reconfigure 2", "close"], ran);
        Assert.IsType<InvalidOperationException>(worker.TerminalFailure);
        Assert.Throws<ObjectDisposedException>(() => worker.Enqueue(() => { }));
    }
}
