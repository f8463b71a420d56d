/*
 * Runs take effect batches on a single background consumer, in the order they were enqueued, and
 * counts outstanding batches so callers can await a drain. The count and the drain completion are
 * guarded by _gate. The first pending batch creates the completion, and the consumer completes it
 * when the count returns to zero. A failing effect is mapped to a failure code and reported to the
 * sink, and exceptions from the sink are logged. Disposal completes the writer and returns the
 * consumer task, which ends after the batches already queued.
 */
using System.Collections.Immutable;
using System.Threading.Channels;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.Mini.Runtime;

namespace CallaVia.Studio.Services.Mini.Takes;

internal sealed class MiniTakeEffectQueue : IAsyncDisposable
{
    private readonly Channel<ImmutableArray<MiniScenarioRuntimeEffectEnvelope>> _channel;
    private readonly IMiniTakeEffectExecutor _executor;
    private readonly IMiniTakeOutcomeSink _outcomes;
    private readonly Task _consumer;
    private readonly Lock _gate = new();
    /// <summary>
    /// Non-null exactly while _pendingBatches is above zero.
    /// </summary>
    private TaskCompletionSource? _drainCompletion;
    private Task? _disposeTask;
    /// <summary>
    /// Batches written but not yet finished. For example, two enqueues and one completed batch
    /// leave 1, and the drain stays pending.
    /// </summary>
    private int _pendingBatches;

    internal MiniTakeEffectQueue(IMiniTakeEffectExecutor executor, IMiniTakeOutcomeSink outcomes)
    {
        ArgumentNullException.ThrowIfNull(executor);
        ArgumentNullException.ThrowIfNull(outcomes);
        _executor = executor;
        _outcomes = outcomes;
        // Synchronous continuations are off, so a writer holding locks never runs the consumer
        // inline. SingleReader matches the one RunAsync loop.
        _channel = Channel.CreateUnbounded<ImmutableArray<MiniScenarioRuntimeEffectEnvelope>>(
            new UnboundedChannelOptions
            {
                AllowSynchronousContinuations = false,
                SingleReader = true,
                SingleWriter = false
            });
        _consumer = Task.Run(RunAsync);
    }

    internal void Enqueue(ImmutableArray<MiniScenarioRuntimeEffectEnvelope> effects)
    {
        if (effects.IsDefault)
        {
            // A default array is rejected because enumerating it in the consumer would throw.
            throw new ArgumentException("Effect envelopes must be initialized.", nameof(effects));
        }
        if (effects.IsEmpty)
        {
            // Empty batches are ignored and leave the drain state untouched.
            return;
        }

        TaskCompletionSource? removedDrain = null;
        bool written;
        using (var scope = _gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposeTask is not null, this);
            // The first pending batch opens a fresh drain completion.
            if (_pendingBatches == 0)
            {
                _drainCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            _pendingBatches++;
            written = _channel.Writer.TryWrite(effects);
            // On this unbounded channel, TryWrite fails only after the writer has completed. The
            // count is rolled back, and the drain is released if this batch opened it.
            if (!written)
            {
                _pendingBatches--;
                if (_pendingBatches == 0)
                {
                    removedDrain = _drainCompletion;
                    _drainCompletion = null;
                }
            }
        }

        if (!written)
        {
            // Completed outside the lock so waiters' continuations do not run under _gate.
            removedDrain?.TrySetResult();
            throw new ObjectDisposedException(nameof(MiniTakeEffectQueue));
        }
    }

    internal Task WaitForDrainAsync(CancellationToken cancellationToken)
    {
        Task current;
        using (var scope = _gate.EnterScope())
        {
            current = _drainCompletion?.Task ?? Task.CompletedTask;
        }

        // Cancellation abandons only this wait. The batches keep running.
        return current.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Runs on the caller's thread rather than as a queued batch, so it is not held behind batches
    /// still in the channel.
    /// </summary>
    internal void CancelCountdown(long sessionGeneration, MiniTakeId takeId) =>
        _executor.CancelCountdown(sessionGeneration, takeId);

    public ValueTask DisposeAsync()
    {
        Task current;
        using (var scope = _gate.EnterScope())
        {
            if (_disposeTask is null)
            {
                // Completing the writer lets ReadAllAsync finish once the remaining batches are
                // consumed. Later Enqueue calls throw.
                _channel.Writer.TryComplete();
                _disposeTask = _consumer;
            }

            current = _disposeTask;
        }

        return new ValueTask(current);
    }

    private async Task RunAsync()
    {
        await foreach (var batch in _channel.Reader.ReadAllAsync())
        {
            try
            {
                // Effects in a batch run one after another. A failing effect is reported and the
                // rest still run.
                foreach (var effect in batch)
                {
                    try
                    {
                        // Effects get CancellationToken.None, so disposal waits for them instead
                        // of cancelling them.
                        await _executor.ExecuteAsync(effect, _outcomes, CancellationToken.None);
                    }
                    catch (Exception exception)
                    {
                        ReportFailure(effect, exception);
                    }
                }
            }
            finally
            {
                // The drain accounting is updated even if an exception escapes the batch.
                CompleteBatch();
            }
        }
    }

    private void CompleteBatch()
    {
        TaskCompletionSource? completion = null;
        using (var scope = _gate.EnterScope())
        {
            if (_pendingBatches <= 0)
            {
                // A completion with no pending batch means the count has gone out of step.
                throw new InvalidOperationException("The Mini effect queue completed a batch that was not pending.");
            }

            _pendingBatches--;
            if (_pendingBatches == 0)
            {
                completion = _drainCompletion;
                _drainCompletion = null;
            }
        }

        // The completion is set outside the lock, mirroring Enqueue.
        completion?.TrySetResult();
    }

    private void ReportFailure(MiniScenarioRuntimeEffectEnvelope effect, Exception exception)
    {
        try
        {
            _outcomes.Failed(effect, MapFailure(effect.Effect.Kind), exception);
        }
        catch (Exception reportingException)
        {
            DiagnosticsLogger.Error(nameof(MiniTakeEffectQueue), reportingException);
        }
    }

    /// <summary>
    /// Start-side effects map to StartRejected. An undefined kind throws here, and that exception
    /// is caught and logged by ReportFailure.
    /// </summary>
    private static MiniTakeFailureCode MapFailure(MiniScenarioRuntimeEffectKind effectKind) =>
        effectKind switch
        {
            MiniScenarioRuntimeEffectKind.BeginCountdown or
            MiniScenarioRuntimeEffectKind.StartRecording or
            MiniScenarioRuntimeEffectKind.ResetScroll => MiniTakeFailureCode.StartRejected,
            MiniScenarioRuntimeEffectKind.StopRecording => MiniTakeFailureCode.StopRejected,
            MiniScenarioRuntimeEffectKind.RejectPublishedTake => MiniTakeFailureCode.RejectionRejected,
            _ => throw new ArgumentOutOfRangeException(nameof(effectKind), effectKind, "Mini take effect kind is not defined.")
        };
}
