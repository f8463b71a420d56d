/*
 * Drives the GPU recovery coordinator with minimal parts: the factory records each generation it
 * is asked for, the probe accepts every candidate, and the clock returns at once. A recovery
 * therefore completes immediately, starting from the generation-0 candidate given to the
 * coordinator.
 */
using CallaVia.Studio.Engine.Windows.Components;
using Xunit;

namespace CallaVia.Studio.Tests.EngineWindows;

public class GpuDeviceRecoveryTests
{
    private sealed class NativeOwner : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class CandidateFactory : IGpuRecoveryCandidateFactory<object>
    {
        /// <summary>
        /// Holds each generation CreateAsync was asked to build, in call order.
        /// </summary>
        public List<long> Generations { get; } = [];

        public Task<GpuRecoveryCandidate<object>> CreateAsync(long generation, int attempt, CancellationToken cancellationToken)
        {
            Generations.Add(generation);
            return Task.FromResult(new GpuRecoveryCandidate<object>(generation, "adapter", new object(), new NativeOwner()));
        }
    }

    private sealed class Probe : IGpuRecoveryProbe<object>
    {
        public Task ProbeAsync(GpuRecoveryBuildContext<object> context, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>
    /// Retry delays complete at once.
    /// </summary>
    private sealed class Clock : IGpuRecoveryRetryClock
    {
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private static GpuDeviceRecoveryCoordinator<object> Create(CandidateFactory factory) =>
        new([], new GpuRecoveryCandidate<object>(0, "adapter", new object(), new NativeOwner()),
            factory, new Probe(), new Clock());

    [Fact]
    public async Task A_removed_device_is_rebuilt_at_the_next_generation_and_late_reports_are_stale()
    {
        var factory = new CandidateFactory();
        await using var coordinator = Create(factory);
        var removed = GpuFaultClassifier.Classify(GpuFaultOperation.Present, unchecked((int)0x887A0005), null);

        // A device-loss report against the current generation 0 builds exactly one candidate, for
        // generation 1.
        var outcome = await coordinator.ReportFaultAsync(0, removed, "present");
        Assert.Equal(GpuRecoveryDisposition.Recovered, outcome.Disposition);
        Assert.Equal(1, outcome.NewGeneration);
        Assert.Equal([1L], factory.Generations);

        // A second report about the replaced generation does not rebuild again.
        var late = await coordinator.ReportFaultAsync(0, removed, "encoder");
        Assert.Equal(GpuRecoveryDisposition.StaleIgnored, late.Disposition);
        Assert.Single(factory.Generations);
    }

    [Fact]
    public async Task A_failure_without_device_loss_evidence_starts_no_recovery()
    {
        var factory = new CandidateFactory();
        await using var coordinator = Create(factory);
        // This failure on a texture create is not classified as device loss.
        var plain = GpuFaultClassifier.Classify(GpuFaultOperation.Texture2DCreate, unchecked((int)0x80004005), null);

        var outcome = await coordinator.ReportFaultAsync(0, plain, "upload");
        Assert.Equal(GpuRecoveryDisposition.NotDeviceLossIgnored, outcome.Disposition);
        // The generation stays at 0 and the factory is never called.
        Assert.Equal(0, outcome.NewGeneration);
        Assert.Empty(factory.Generations);
    }
}
