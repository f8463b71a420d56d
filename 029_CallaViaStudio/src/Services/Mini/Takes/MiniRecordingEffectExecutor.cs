/*
 * Carries out Mini runtime effects for one take, keyed by session generation and take id:
 * countdowns, recording start and stop, and rejection of a published take, with each result
 * reported to the outcome sink. State shared under _gate tracks live countdowns, cancellations
 * that arrived early, running recording operations and stops in progress. A started recording is
 * finished by whichever of two paths claims it first: an explicit stop effect, or a background
 * monitor that waits for the operation to end on its own. CompletePublication settles the race by
 * instance identity, so each operation is published at most once.
 */
using System.IO;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Services.Mini.Runtime;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services.Mini.Takes;

/// <summary>Implements Mini timing and recording completions without exposing recorder engines.</summary>
internal sealed class MiniRecordingEffectExecutor : IMiniTakeEffectExecutor
{
    private readonly IMiniRecordingOutputGateway _recording;
    private readonly MiniPublishedTakeRegistry _registry;
    private readonly MiniTakeArtifactDisposition _disposition;
    private readonly TimeProvider _timeProvider;
    private readonly Func<int, CancellationToken, Task>? _reportCountdown;
    private readonly Lock _gate = new();
    /// <summary>
    /// Running recording operations per take. The monitor and CompletePublication remove an entry
    /// only after checking it is still the same operation instance, so a newer operation under the
    /// same key is left alone.
    /// </summary>
    private readonly Dictionary<(long Generation, MiniTakeId TakeId), RecordingOutputOperation> _operations = [];
    /// <summary>
    /// Keys whose stop effect is in flight, which tells the monitor to leave publication to
    /// StopRecordingAsync.
    /// </summary>
    private readonly HashSet<(long Generation, MiniTakeId TakeId)> _stopRequested = [];
    private readonly Dictionary<(long Generation, MiniTakeId TakeId), CancellationTokenSource> _countdowns = [];
    /// <summary>
    /// Records a countdown cancelled before it was registered, so a later BeginCountdown for that
    /// key returns without running.
    /// </summary>
    private readonly HashSet<(long Generation, MiniTakeId TakeId)> _cancelledCountdowns = [];

    /// <summary>
    /// Creates the effect adapter over the existing recording semantic boundary.
    /// </summary>
    internal MiniRecordingEffectExecutor(
        IMiniRecordingOutputGateway recording,
        MiniPublishedTakeRegistry registry,
        MiniTakeArtifactDisposition disposition,
        TimeProvider timeProvider,
        Func<int, CancellationToken, Task>? reportCountdown = null)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(disposition);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _recording = recording;
        _registry = registry;
        _disposition = disposition;
        _timeProvider = timeProvider;
        _reportCountdown = reportCountdown;
    }

    /// <inheritdoc />
    public ValueTask ExecuteAsync(MiniScenarioRuntimeEffectEnvelope effect, IMiniTakeOutcomeSink outcomes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(effect);
        ArgumentNullException.ThrowIfNull(outcomes);
        // ResetScroll needs no work here and completes at once. An unknown kind comes back as a
        // faulted ValueTask rather than a synchronous throw.
        return effect.Effect.Kind switch
        {
            MiniScenarioRuntimeEffectKind.ResetScroll => ValueTask.CompletedTask,
            MiniScenarioRuntimeEffectKind.BeginCountdown => RunCountdownAsync(effect, outcomes, cancellationToken),
            MiniScenarioRuntimeEffectKind.StartRecording => StartRecordingAsync(effect, outcomes, cancellationToken),
            MiniScenarioRuntimeEffectKind.StopRecording => StopRecordingAsync(effect, outcomes, cancellationToken),
            MiniScenarioRuntimeEffectKind.RejectPublishedTake => RejectPublishedTakeAsync(effect, outcomes, cancellationToken),
            _ => ValueTask.FromException(new ArgumentOutOfRangeException(nameof(effect), effect.Effect.Kind, "Mini runtime effect kind is not defined.")),
        };
    }

    /// <summary>Cancels a Mini-owned countdown.</summary>
    public void CancelCountdown(long sessionGeneration, MiniTakeId takeId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sessionGeneration);
        ArgumentNullException.ThrowIfNull(takeId);
        CancellationTokenSource? source = null;
        lock (_gate)
        {
            var key = (sessionGeneration, takeId);
            // A running countdown is removed and cancelled; otherwise the cancellation is
            // remembered for RunCountdownAsync to consume. Both branches run under the gate, so a
            // cancel cannot slip between the tombstone check and the registration.
            if (_countdowns.Remove(key, out source))
            {
                source.Cancel();
            }
            else
            {
                _cancelledCountdowns.Add(key);
            }
        }
        source?.Dispose();
    }

    private async ValueTask RunCountdownAsync(
        MiniScenarioRuntimeEffectEnvelope effect,
        IMiniTakeOutcomeSink outcomes,
        CancellationToken cancellationToken)
    {
        if (effect.Effect.CountdownSeconds is not { } seconds)
        {
            throw new InvalidOperationException("Countdown effect has no duration.");
        }

        // Linked to the caller's token, so either the caller or CancelCountdown can end the wait.
        using var countdown = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var key = (effect.SessionGeneration, effect.TakeId);
        lock (_gate)
        {
            // A cancel that arrived first consumes its tombstone here, and the countdown neither
            // starts nor reports.
            if (_cancelledCountdowns.Remove(key))
            {
                return;
            }

            if (!_countdowns.TryAdd(key, countdown))
            {
                throw new InvalidOperationException("A countdown already exists for the Mini take identity.");
            }
        }

        // Cancellation is swallowed only when this countdown's own token fired. Any other
        // exception propagates, and CountdownElapsed is then not reported.
        try
        {
            await RecordingStartCountdown.RunAsync(seconds, _timeProvider, _reportCountdown, countdown.Token).ConfigureAwait(false);
            outcomes.CountdownElapsed(effect.SessionGeneration, effect.TakeId);
        }
        catch (OperationCanceledException) when (countdown.IsCancellationRequested)
        {
        }
        finally
        {
            // Removes the entry only if it still holds this source. CancelCountdown may already
            // have removed it, and a countdown registered afterwards for the same key must
            // survive.
            lock (_gate)
            {
                if (_countdowns.TryGetValue(key, out var current) && ReferenceEquals(current, countdown))
                {
                    _countdowns.Remove(key);
                }
            }
        }
    }

    private async ValueTask StartRecordingAsync(
        MiniScenarioRuntimeEffectEnvelope effect,
        IMiniTakeOutcomeSink outcomes,
        CancellationToken cancellationToken)
    {
        var operation = await _recording.StartAsync(effect.SessionGeneration, effect.TakeId, cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            if (!_operations.TryAdd((effect.SessionGeneration, effect.TakeId), operation))
            {
                throw new InvalidOperationException("A recording operation already exists for the Mini take identity.");
            }
        }

        outcomes.RecordingStarted(effect.SessionGeneration, effect.TakeId);
        // Not awaited: if the operation ends without a stop effect, the monitor publishes the take
        // or reports a failure.
        _ = MonitorRecordingFailureAsync(effect, operation, outcomes);
    }

    private async ValueTask StopRecordingAsync(
        MiniScenarioRuntimeEffectEnvelope effect,
        IMiniTakeOutcomeSink outcomes,
        CancellationToken cancellationToken)
    {
        RecordingOutputOperation operation;
        lock (_gate)
        {
            var key = (effect.SessionGeneration, effect.TakeId);
            if (!_operations.TryGetValue(key, out operation!))
            {
                throw new InvalidOperationException("The Mini take has no exact recording operation to stop.");
            }

            // Set before awaiting StopAsync, so the monitor, woken by the same termination, defers
            // to this path.
            _stopRequested.Add(key);
        }

        try
        {
            var bundle = await _recording.StopAsync(operation, cancellationToken).ConfigureAwait(false);
            // Publishes only while this operation is still registered, so a take already published
            // by the monitor is not published again.
            CompletePublication(effect, operation, bundle, outcomes);
        }
        finally
        {
            // Runs even when StopAsync or publication throws, which frees the key for a later
            // take.
            lock (_gate)
            {
                var key = (effect.SessionGeneration, effect.TakeId);
                _operations.Remove(key);
                _stopRequested.Remove(key);
            }
        }
    }

    private async ValueTask RejectPublishedTakeAsync(
        MiniScenarioRuntimeEffectEnvelope effect,
        IMiniTakeOutcomeSink outcomes,
        CancellationToken cancellationToken)
    {
        var result = await _disposition.DiscardAsync(effect.SessionGeneration, effect.TakeId, cancellationToken).ConfigureAwait(false);
        if (!result.IsCommitted)
        {
            // A disposition that did not commit surfaces as an IOException carrying the failure
            // code, and no rejection outcome is reported.
            throw new IOException($"Mini take disposition failed with code {result.Failure}.");
        }

        outcomes.RejectionSucceeded(effect.SessionGeneration, effect.TakeId);
    }

    private async Task MonitorRecordingFailureAsync(
        MiniScenarioRuntimeEffectEnvelope effect,
        RecordingOutputOperation operation,
        IMiniTakeOutcomeSink outcomes)
    {
        try
        {
            // A faulted or cancelled Terminal throws here and lands in the catch below.
            var settled = await operation.Terminal.ConfigureAwait(false);
            lock (_gate)
            {
                // A pending stop owns the result, so the monitor exits without publishing.
                if (_stopRequested.Contains((effect.SessionGeneration, effect.TakeId)))
                {
                    return;
                }
            }

            CompletePublication(effect, operation, settled.Artifacts, outcomes);
        }
        catch (Exception exception)
        {
            // Nothing awaits this task, so failures from the engine or from publication are
            // reported as a recording engine failure instead of being thrown.
            outcomes.Failed(effect, MiniTakeFailureCode.RecordingEngine, exception);
        }
        finally
        {
            // After success, publication or the stop path has already handled the entry. Only a
            // faulted or cancelled operation needs this cleanup, and only while the same instance
            // is registered.
            if (operation.Terminal.IsFaulted || operation.Terminal.IsCanceled)
            {
                lock (_gate)
                {
                    var key = (effect.SessionGeneration, effect.TakeId);
                    if (_operations.TryGetValue(key, out var current) && ReferenceEquals(current, operation))
                    {
                        _operations.Remove(key);
                    }
                }
            }
        }
    }

    private void CompletePublication(
        MiniScenarioRuntimeEffectEnvelope effect,
        RecordingOutputOperation operation,
        global::CallaVia.Studio.Engine.Output.RecordingArtifactBundle bundle,
        IMiniTakeOutcomeSink outcomes)
    {
        bool owned;
        lock (_gate)
        {
            var key = (effect.SessionGeneration, effect.TakeId);
            // The first of the stop path and the monitor to get here finds its own instance,
            // removes it and publishes. The other finds it gone and returns, which covers the case
            // where the monitor checked _stopRequested just before the stop path set it.
            owned = _operations.TryGetValue(key, out var current) && ReferenceEquals(current, operation);
            if (owned)
            {
                _operations.Remove(key);
                _stopRequested.Remove(key);
            }
        }

        if (!owned)
        {
            return;
        }

        var take = new MiniPublishedTake(effect.SessionGeneration, effect.TakeId, operation.EngineId, bundle);
        _registry.TryAdd(take);
        outcomes.PublicationSucceeded(effect.SessionGeneration, effect.TakeId);
    }
}
