/*
 * Stops the standalone projection output in stages. First, a held program video-sink lease is
 * detached under the pipeline lock and drained through the compositor service. Then the primary
 * projection instance is removed from the registry, and its pipeline is stopped and disposed. If
 * no instance is registered, or removal yields none, the method instead waits for stop work
 * already under way. Cleanup failures after removal are collected rather than thrown at once, so
 * each step still runs, and the stop transaction is completed with the combined outcome before
 * anything is rethrown.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Bridge;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Compositor;



namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    private enum AudioDemandKind
    {
        Recording,
        Streaming,
        Live
    }

    private enum NdiOutputState
    {
        Stopped,
        Starting,
        Running,
        Stopping,
        Faulted,
        /// <summary>
        /// Idle shares the underlying value of Stopped, so the two names compare equal.
        /// </summary>
        Idle = Stopped
    }

    private enum OutputLifecycleOperation
    {
        Start,
        Stop
    }

    private async Task StopStandaloneProjectionPipelineAsync()
    {
        OutputSinkLease<IGpuOutputSink>? programLease;
        lock (_pipelineLock)
        {
            // The lease is taken only when projection is off or engine disposal was requested.
            // Nulling the field under the lock means only one caller gets to stop it.
            programLease = !_projecting || _engineDisposeRequested ? _projectionProgramLease : null;
            if (programLease is not null)
            {
                _projectionProgramLease = null;
            }
        }

        if (programLease is not null)
        {
            try
            {
                _compositorService!.StopVideoSink(programLease, TimeSpan.Zero);
                // A zero timeout is passed to StopVideoSink, and the actual wait happens by
                // awaiting the lease's drain completion.
                await programLease.DrainCompletion.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RecordGpuRecoveryCleanupFailure(ex, programLease);
                // The failure is recorded and rethrown, so instance removal below does not run on
                // this path.
                throw;
            }
        }

        int? projectionId;
        lock (_pipelineLock)
        {
            projectionId = _registry.FindPrimary(OutputKind.Projection)?.Id;
        }

        if (projectionId is null)
        {
            // With no registered primary, stops already in flight are still awaited, so callers
            // return only after they settle.
            await WaitForStopTransactionsAsync(OutputKind.Projection).ConfigureAwait(false);
            return;
        }

        // Removal waits for any pending start to settle. A null instance with a pending stop means
        // another stop owns the teardown, so this call just awaits it.
        var (outputInstance, pendingStop) = await RemoveInstanceAfterStartSettlesAsync(
            projectionId.Value, OutputKind.Projection).ConfigureAwait(false);
        if (outputInstance is null)
        {
            if (pendingStop is not null)
            {
                await pendingStop.ConfigureAwait(false);
            }
            return;
        }

        List<Exception>? cleanupFailures = null;
        try
        {
            await StopAndDisposePipelineAsync(outputInstance).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            (cleanupFailures ??= []).Add(ex);
        }

        try
        {
            // Queued projection disposals are flushed on the renderer only when there is no
            // compositor service.
            if (_compositorService is null)
            {
                (_gpuRenderer as D3D11SceneGraphRenderer)?.FlushPendingProjectionDisposals();
            }
        }
        catch (Exception ex)
        {
            (cleanupFailures ??= []).Add(ex);
        }

        // One failure is rethrown as is; two or more are wrapped in a single AggregateException.
        Exception? failure = cleanupFailures is null
            ? null
            : cleanupFailures.Count == 1
                ? cleanupFailures[0]
                : new AggregateException("Projection terminal cleanup failed.", cleanupFailures);
        // The transaction is completed before throwing, so its waiters observe the same failure.
        CompleteStopTransaction(outputInstance, failure);
        if (failure is not null)
        {
            // Capture and Throw keep the original stack trace of the failure.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
