/*
 * Runs GPU factory recovery and asynchronous shutdown for the compositor. Recovery yields first
 * and marks its async flow with a terminal-execution scope. It then takes the renderer ownership
 * lease and detaches the preview through the canvas callback. Next it closes the factory and
 * begins recovery on the graphics owner thread, then drains and releases the admission payload.
 * Failures at any step are merged rather than thrown, and the canvas receipt is completed with the
 * combined failure. DisposeAsync closes the calibration preview, runs synchronous Dispose on the
 * thread pool, joins any started disposal and rethrows what it collected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Engine.Windows;

namespace CallaVia.Studio.Services;

public sealed partial class SceneCompositorService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
#pragma warning disable VL001
    /// <summary>Detaches the preview, closes the factory for GPU recovery, releases the recovery payload and completes the canvas receipt.</summary>
    private async Task RebuildGpuFactoryAsync(GpuRecoveryAdmission admission, Func<Task> detachPreview, TaskCompletionSource receipt)
    {
        // ForceYielding makes this await always yield, so the caller gets the task back before the
        // lease wait or any callback runs.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        Exception? terminalFailure = null;
        var leaseHeld = false;
        // The previous async-local value is saved so the finally block can restore it, keeping the
        // new scope confined to this recovery flow.
        var previousExecution = s_gpuRecoveryExecution.Value;
        var execution = new TerminalExecutionScope(this, previousExecution);
        s_gpuRecoveryExecution.Value = execution;
        try
        {
            await _rendererOwnership.WaitAsync().ConfigureAwait(false);
            // Set only after the wait succeeds, so the finally block releases the lease only if it
            // was acquired.
            leaseHeld = true;
            await InvokeCanvasCallbackAsync(detachPreview).ConfigureAwait(false);
            // An invalid cast here is caught by the outer catch and becomes part of the terminal
            // failure.
            var factory = (D3D11SceneRendererFactory)_factory;
            try
            {
                // The close and BeginRecovery run together on the graphics owner thread; if the
                // close throws, BeginRecovery is skipped. A scheduling failure is recorded instead
                // of thrown, so payload release is still attempted.
                await _graphicsOwner.Value.ScheduleAsync(() =>
                {
                    factory.CloseForTerminalTransition();
                    admission.BeginRecovery();
                }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception scheduleFailure)
            {
                terminalFailure = scheduleFailure;
            }
            // The payload is read after recovery begins; a null payload skips draining and native
            // release entirely.
            var payload = admission.Payload;
            if (payload is not null)
            {
                try
                {
                    // The registry is drained before the native release, which is scheduled onto
                    // the graphics owner thread.
                    await payload.DrainRegistryAsync().ConfigureAwait(false);
                    await _graphicsOwner.Value.ScheduleAsync(payload.ReleaseNative, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception nativeReleaseFailure)
                {
                    terminalFailure = MergeTerminalFailure(terminalFailure, nativeReleaseFailure);
                    // The merged failure is handed to the payload so its release is retained as
                    // unconfirmed.
                    admission.Payload?.RetainUnconfirmedRelease(terminalFailure);
                }
            }
        }
        catch (Exception recoveryFailure)
        {
            // Covers the lease wait, the preview detach and the factory cast.
            terminalFailure = MergeTerminalFailure(terminalFailure, recoveryFailure);
            admission.Payload?.RetainUnconfirmedRelease(terminalFailure);
        }
        finally
        {
            if (leaseHeld) _rendererOwnership.Release();
            // Clearing Active makes the scope inactive to any flow that still holds it, before the
            // async-local is restored.
            Volatile.Write(ref execution.Active, 0);
            s_gpuRecoveryExecution.Value = previousExecution;
        }
        // The receipt is completed only after the lease is released and the scope restored;
        // terminalFailure stays null when every step succeeded.
        CompleteGpuRecoveryCanvasReceipt(admission, receipt, terminalFailure);
    }
#pragma warning restore VL001

    /// <summary>Closes the active canvas and its preview owners before shutdown can attempt UI callbacks.</summary>
    public async ValueTask DisposeAsync()
    {
        // Throws before any shutdown work if the caller is not allowed to dispose asynchronously.
        ValidateAsyncDisposalCaller();
        Exception? terminalFailure = null;
        try
        {
            await CloseCalibrationPreviewForShutdownAsync().ConfigureAwait(false);
        }
        catch (Exception previewFailure)
        {
            terminalFailure = MergeTerminalFailure(terminalFailure, previewFailure);
            // A logging failure is merged too, so neither the preview failure nor the logging
            // failure is lost.
            try { Engine.Diagnostics.DiagnosticsLogger.Error(nameof(SceneCompositorService), previewFailure); }
            catch (Exception retentionFailure)
            {
                terminalFailure = MergeTerminalFailure(terminalFailure, retentionFailure);
            }
        }
        try
        {
            // A caller may reclaim the compositor after the async close. Blocking Dispose before the owner-thread
            // fence would let that reclamation re-enter its own synchronous close and produce a spurious owner fault.
            await Task.Run(Dispose).ConfigureAwait(false);
        }
        catch (Exception disposeFailure)
        {
            terminalFailure = MergeTerminalFailure(terminalFailure, disposeFailure);
        }
        // If synchronous disposal has started, its completion is awaited so this method returns
        // only after that disposal finishes.
        if (Volatile.Read(in _disposeStarted) != 0)
        {
            try { await _disposeCompletion.Task.ConfigureAwait(false); }
            catch (Exception joinFailure)
            {
                terminalFailure = MergeTerminalFailure(terminalFailure, joinFailure);
            }
        }
        // Rethrows through ExceptionDispatchInfo so the merged failure keeps its original stack
        // trace.
        if (terminalFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(terminalFailure).Throw();
    }

    /// <summary>
    /// Drains the primary factory owner's registry and then releases its drained native resources,
    /// returning at once when no owner exists.
    /// </summary>
    private async Task DrainLocalFactoryBeforeTerminalTransitionAsync()
    {
        var owner = _primaryFactoryOwner;
        if (owner is null) return;
        // DrainRegistryAsync reports its failure as a returned exception, which seeds the failure
        // that is thrown at the end.
        Exception? terminalFailure = await owner.DrainRegistryAsync().ConfigureAwait(false);
        try
        {
            // When the lazy graphics owner was never created, the release runs inline rather than
            // starting a worker thread just for it.
            if (_graphicsOwner.IsValueCreated)
                await _graphicsOwner.Value.ScheduleAsync(owner.ReleaseDrainedNative, CancellationToken.None).ConfigureAwait(false);
            else owner.ReleaseDrainedNative();
        }
        catch (Exception nativeReleaseFailure)
        {
            // The exception returned by RetainUnconfirmedNativeRelease is merged, not the raw
            // release exception.
            terminalFailure = MergeTerminalFailure(terminalFailure, owner.RetainUnconfirmedNativeRelease(nativeReleaseFailure));
        }
        if (terminalFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(terminalFailure).Throw();
    }
}
