/*
 * Coordinates the start of output sessions with requests to cancel or end them.
 * OutputStartCancellationRegistry holds at most one cancellation operation per key, from TryBegin
 * until the owner calls Complete. RequestCancellationAndGetCompletion cancels that operation's
 * token and hands back a task that finishes when Complete runs. OutputStartTerminalLatch uses a
 * lock supplied by its owner and decides, per generation, kind and engine id, whether publishing
 * or the terminal claim came first. It keeps the terminal failure so each later call on that key
 * sees the same outcome.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Engine;

namespace CallaVia.Studio.Services;

/// <summary>
/// Serializes output activation against its cancellation request. A request that
/// may still be waiting inside activation must join the current operation rather
/// than observing a pre-start success and starting a later operation.
/// </summary>
internal sealed class OutputStartCancellationRegistry<TKey>
{
    private readonly Lock _gate = new();
    /// <summary>
    /// One live operation per key; an entry exists from TryBegin until Complete removes it.
    /// </summary>
    private readonly Dictionary<TKey, OutputStartCancellationOperation> _operations = new();

    /// <summary>
    /// Returns false without replacing anything when the key already has an operation, so a second
    /// start for the same key must not proceed; the out value is then null.
    /// </summary>
    internal bool TryBegin(
        TKey key,
        out OutputStartCancellationOperation operation)
    {
        lock (_gate)
        {
            if (_operations.ContainsKey(key))
            {
                operation = null!;
                return false;
            }

            operation = new OutputStartCancellationOperation();
            _operations.Add(key, operation);
            return true;
        }
    }

    /// <summary>
    /// Cancels the key's operation and returns its Completion so the caller can await the
    /// activation finishing; returns null when no operation is registered, so callers must check
    /// for null before awaiting.
    /// </summary>
    internal Task RequestCancellationAndGetCompletion(TKey key)
    {
        lock (_gate)
        {
            if (!_operations.TryGetValue(key, out var operation))
            {
                return null!;
            }

            operation.RequestCancellation();
            return operation.Completion;
        }
    }

    /// <summary>
    /// Only the operation that TryBegin returned for this key may complete it; a mismatched or
    /// already-removed key throws. Removal and completion happen under the gate, so a concurrent
    /// request either cancels the operation before this point or finds nothing.
    /// </summary>
    internal void Complete(
        TKey key,
        OutputStartCancellationOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_gate)
        {
            if (!_operations.TryGetValue(key, out var current)
                || !ReferenceEquals(current, operation))
            {
                throw new InvalidOperationException(
                    $"Provisional output start '{key}' is not owned by the completing operation.");
            }

            _operations.Remove(key);
            operation.Complete();
        }

        // Disposal runs after the entry is gone, so no later RequestCancellation can reach the
        // disposed token source.
        operation.Dispose();
    }
}

internal sealed class OutputStartCancellationOperation : IDisposable
{
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Asynchronous continuations keep awaiters of Completion from running inline inside Complete
    /// while the registry's gate is held.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private int _disposed;

    internal OutputStartCancellationOperation()
    {
    }

    internal CancellationToken Token => _cancellation.Token;

    internal Task Completion => _completion.Task;

    internal void RequestCancellation() => _cancellation.Cancel();

    internal void Complete() => _completion.TrySetResult();

    public void Dispose()
    {
        // Makes repeated Dispose calls no-ops.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _cancellation.Dispose();
    }
}

/// <summary>
/// Serializes terminal claims against provisional stream registration. A failure
/// from a provisional or already-removed session is retained by key so a later
/// failed Start is suppressed instead of being dispatched a second time.
/// </summary>
internal sealed class OutputStartTerminalLatch
{
    private readonly Lock _sync;
    /// <summary>
    /// Terminal claims that arrived before the key was published, holding the captured failure or
    /// null for an end without failure.
    /// </summary>
    private readonly Dictionary<(long Generation, OutputSessionKind Kind, int EngineId), ExceptionDispatchInfo?> _pending = new();
    /// <summary>
    /// Keys whose publish callback ran and that have not yet been claimed.
    /// </summary>
    private readonly HashSet<(long Generation, OutputSessionKind Kind, int EngineId)> _published = new();
    /// <summary>
    /// Final outcome per key once both sides have met; this class never removes entries, so the
    /// outcome stays fixed for the key.
    /// </summary>
    private readonly Dictionary<(long Generation, OutputSessionKind Kind, int EngineId), ExceptionDispatchInfo?> _terminal = new();

    /// <summary>
    /// The lock is shared with the owner, so the publish and removePublished callbacks run while
    /// that same lock is held.
    /// </summary>
    internal OutputStartTerminalLatch(Lock sync)
    {
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
    }

    /// <summary>
    /// Runs publish under the shared lock only if no terminal claim exists for the key; otherwise
    /// returns false with the claim's failure, which the caller can report instead of dispatching
    /// it again.
    /// </summary>
    internal bool TryPublish(
        long recorderGeneration,
        OutputSessionKind kind,
        int engineId,
        Action publish,
        out Exception? terminalFailure)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(recorderGeneration);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(engineId);
        ArgumentNullException.ThrowIfNull(publish);

        lock (_sync)
        {
            var key = (recorderGeneration, kind, engineId);
            // Example: ClaimTerminal for (1, kind, 5) with failure F runs first and leaves F
            // pending; this call then moves F to _terminal, skips publish and returns false with
            // F.
            if (_pending.Remove(key, out var pendingFailure))
            {
                _terminal.Add(key, pendingFailure);
                terminalFailure = pendingFailure?.SourceException;
                return false;
            }

            if (_terminal.TryGetValue(key, out var retainedFailure))
            {
                terminalFailure = retainedFailure?.SourceException;
                return false;
            }

            publish();
            _published.Add(key);
            terminalFailure = null;
            return true;
        }
    }

    /// <summary>
    /// Decides whether this claim is the first terminal event for the key; removePublished runs
    /// under the lock and reports whether a registered session was removed.
    /// </summary>
    internal OutputTerminalClaimResult ClaimTerminal(
        long recorderGeneration,
        OutputSessionKind kind,
        int engineId,
        Exception? terminalFailure,
        Func<bool> removePublished)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(recorderGeneration);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(engineId);
        ArgumentNullException.ThrowIfNull(removePublished);

        lock (_sync)
        {
            var key = (recorderGeneration, kind, engineId);
            // A key already settled, or already claimed while provisional, gives IsFirst false and
            // the stored failure.
            if (_terminal.TryGetValue(key, out var retainedFailure))
            {
                return new OutputTerminalClaimResult(
                    false,
                    false,
                    false,
                    retainedFailure);
            }

            if (_pending.TryGetValue(key, out var pendingFailure))
            {
                return new OutputTerminalClaimResult(false, false, false, pendingFailure);
            }

            var removed = removePublished();
            var wasPublished = _published.Remove(key);
            var failure = terminalFailure is null
                ? null
                : ExceptionDispatchInfo.Capture(terminalFailure);
            // Published or removed sessions are settled immediately, and the result tells the
            // caller the failure belongs to a live session.
            if (removed || wasPublished)
            {
                _pending.Remove(key);
                _terminal.Add(key, failure);
                return new OutputTerminalClaimResult(true, true, removed, failure);
            }

            // Not published yet: the failure waits in _pending for TryPublish to settle the key.
            _pending.Add(key, failure);
            return new OutputTerminalClaimResult(true, false, false, failure);
        }
    }

    /// <summary>
    /// Both counts are read under the shared lock, so they never observe a publish or claim halfway
    /// through.
    /// </summary>
    internal int PendingCount
    {
        get
        {
            lock (_sync)
            {
                return _pending.Count;
            }
        }
    }

    internal int PublishedCount
    {
        get
        {
            lock (_sync)
            {
                return _published.Count;
            }
        }
    }
}

/// <summary>
/// IsFirst is false when the key was already claimed; WasPublished is set only for a first claim on
/// a published or removed session, and SessionRemoved only when removePublished reported a removal.
/// </summary>
internal readonly record struct OutputTerminalClaimResult(
    bool IsFirst,
    bool WasPublished,
    bool SessionRemoved,
    ExceptionDispatchInfo? RetainedFailure);
