/*
 * Sits between the recording service and a private operation controller that holds state per
 * generation and engine pair. Starting is handed to an injected start function after checks on the
 * arguments, remux availability and the path. StopAsync accepts only operations this instance
 * registered. It asks the injected stop function to end the engine, confirms cleanup, awaits the
 * terminal result and then tries to forget the entry. Engine completions and failures are routed
 * only for pairs registered here. When a remux is pending, the engine completion is held back, and
 * CompleteRemuxIfOwned supplies the remuxed one later.
 */
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Services.Recording;

internal sealed class RecordingServiceOutputCoordinator
{
    /// <summary>
    /// The start function receives the settings, configuration, validated path, display name,
    /// token, origin and document validator, and returns the started operation.
    /// </summary>
    private readonly Func<RecorderSettings, RecorderConfiguration, string, string,
        CancellationToken, RecordedTakeOrigin?, Func<CancellationToken, Task>?, Task<RecordingOutputOperation>> _start;
    private readonly Func<long, int, Task> _stop;
    private readonly bool _remuxAvailable;
    private readonly RecordingOutputOperationController _operations = new();

    internal RecordingServiceOutputCoordinator(
        Func<RecorderSettings, RecorderConfiguration, string, string, CancellationToken, RecordedTakeOrigin?,
            Func<CancellationToken, Task>?, Task<RecordingOutputOperation>> start,
        Func<long, int, Task> stop,
        bool remuxAvailable)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(stop);
        _start = start; _stop = stop; _remuxAvailable = remuxAvailable;
    }

    internal Task<RecordingOutputOperation> StartAsync(
        RecorderSettings settings,
        RecorderConfiguration mainVideoConfiguration,
        string outputPath,
        string displayName,
        CancellationToken cancellationToken,
        RecordedTakeOrigin? origin = null,
        Func<CancellationToken, Task>? validateDocument = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(mainVideoConfiguration);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        // This runs before path validation and before the start function, so anything it throws
        // leaves nothing started.
        RecordingService.EnsurePostRecordingRemuxAvailable(settings, _remuxAvailable);
        var validatedPath = RecordingOutputPathPolicy.EnsureSupported(outputPath);
        return _start(
            settings,
            mainVideoConfiguration,
            validatedPath,
            displayName,
            cancellationToken,
            origin,
            validateDocument);
    }

    internal async Task<RecordingOutputCompletion> StopAsync(
        RecordingOutputOperation operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        cancellationToken.ThrowIfCancellationRequested();
        // Owns compares references, so an operation from another coordinator, or one already
        // forgotten, is rejected.
        if (!_operations.Owns(operation))
            throw new InvalidOperationException(
                "The recording operation is not owned by this publication audience.");
        // The Forget in the finally block runs on every path. It removes the entry only when the
        // outcome is set and cleanup is confirmed.
        try
        {
            try
            {
                // If the outcome is already set, stop is skipped and the stored result is
                // returned.
                if (!operation.Terminal.IsCompleted)
                {
                    await _stop(operation.RecorderGeneration, operation.EngineId).ConfigureAwait(false);
                    // Cleanup is confirmed only after stop returns without throwing, and this is
                    // what lets the final Forget succeed.
                    _operations.ConfirmCleanup(operation);
                }
            }
            catch (Exception failure)
            {
                // A stop failure becomes the outcome unless one is already set. Cleanup stays
                // unconfirmed, so the entry survives the Forget.
                _operations.Fail(operation.RecorderGeneration, operation.EngineId, failure);
                throw;
            }

            return await operation.Terminal.ConfigureAwait(false);
        }
        finally { _operations.Forget(operation.RecorderGeneration, operation.EngineId); }
    }

    internal RecordingOutputOperation Register(
        long recorderGeneration, int engineId, IDisposable? generationLease = null,
        Task<RecordingOutputStartSettlement>? startSettlement = null) =>
        _operations.Register(recorderGeneration, engineId, generationLease, startSettlement);

    internal Task<RecordingOutputStartSettlement> GetStartSettlement(long recorderGeneration, int engineId) =>
        _operations.GetStartSettlement(recorderGeneration, engineId);

    internal bool IsAudience(long recorderGeneration, int engineId) =>
        _operations.IsRegistered(recorderGeneration, engineId);

    internal bool TryCompleteEngine(
        long recorderGeneration, RecordingOutputCompletion completion, string? pendingRemuxPath)
    {
        ArgumentNullException.ThrowIfNull(completion);
        // A completion for a pair not registered here returns false and changes no state.
        if (!IsAudience(recorderGeneration, completion.OutputId)) return false;
        // With a remux pending, the outcome stays open until CompleteRemuxIfOwned sets it, but the
        // method still returns true.
        if (pendingRemuxPath is null)
            _operations.Complete(recorderGeneration, completion.OutputId, completion);
        return true;
    }

    internal RecordingOutputCompletion? CompleteRemuxIfOwned(
        long recorderGeneration, RecordingOutputCompletion sourceCompletion,
        string sourcePath, string targetPath)
    {
        ArgumentNullException.ThrowIfNull(sourceCompletion);
        if (!IsAudience(recorderGeneration, sourceCompletion.OutputId)) return null;
        var completion = RecordingCompletionPublisher.BindRemuxCompletion(
            sourceCompletion, sourcePath, targetPath);
        _operations.Complete(recorderGeneration, sourceCompletion.OutputId, completion);
        return completion;
    }

    internal bool TryFail(long recorderGeneration, int engineId, Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        if (!IsAudience(recorderGeneration, engineId)) return false;
        // Failures reported through this path are recorded as having confirmed cleanup, so a later
        // Forget can remove the entry.
        _operations.Fail(recorderGeneration, engineId, failure, cleanupConfirmed: true);
        return true;
    }

    internal void FailAndForget(
        RecordingOutputOperation operation,
        Exception failure,
        bool cleanupConfirmed)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(failure);
        _operations.Fail(operation.RecorderGeneration, operation.EngineId, failure, cleanupConfirmed);
        // Forget succeeds only if cleanup was confirmed now or earlier; otherwise the entry
        // remains.
        _operations.Forget(operation.RecorderGeneration, operation.EngineId);
    }

    internal bool TryFailAfterCleanup(
        long recorderGeneration,
        int engineId,
        Exception failure,
        Task<bool> cleanup)
    {
        ArgumentNullException.ThrowIfNull(failure);
        ArgumentNullException.ThrowIfNull(cleanup);
        if (!IsAudience(recorderGeneration, engineId)) return false;
        // The task is not awaited: the failure is recorded when cleanup finishes, and cleanup
        // exceptions are caught inside FailAfterCleanupAsync.
        _ = _operations.FailAfterCleanupAsync(recorderGeneration, engineId, failure, cleanup);
        return true;
    }
}
