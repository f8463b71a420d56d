/*
 * Tracks one entry per pair of recorder generation and engine id, all under a single lock. Each
 * entry joins the registration of an output operation with its terminal outcome, and that outcome
 * may arrive before or after registration. Register creates or reuses the entry and wraps its
 * completion source in a RecordingOutputOperation. Complete and Fail set the outcome through
 * ClaimTerminal, which also creates a missing entry, so a result reported early is kept and later
 * seen by the operation. Cleanup confirmation is stored on the entry and passed on to the
 * operation. Forget removes an entry only once its terminal task has finished and cleanup has been
 * confirmed.
 */
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Services.Recording;

/// <summary>
/// IsFirst is true when this call set the terminal outcome. IsRegistered tells whether an operation
/// existed for the key at that moment.
/// </summary>
internal readonly record struct RecordingOutputTerminalRoute(bool IsFirst, bool IsRegistered);

internal sealed class RecordingOutputOperationController
{
    private readonly Lock _gate = new();
    /// <summary>
    /// An entry can exist without an Operation when a terminal call arrives before Register. Keys
    /// are checked to be positive on most paths.
    /// </summary>
    private readonly Dictionary<(long Generation, int Engine), OperationEntry> _entries = [];

    internal RecordingOutputOperation Register(
        long recorderGeneration,
        int engineId,
        IDisposable? generationLease = null,
        Task<RecordingOutputStartSettlement>? startSettlement = null)
    {
        ValidateIdentity(recorderGeneration, engineId);
        using var scope = _gate.EnterScope();
        var key = (recorderGeneration, engineId);
        if (!_entries.TryGetValue(key, out var entry)) { entry = new OperationEntry(); _entries.Add(key, entry); }
        // A repeated Register for the same key returns the existing operation and disposes the
        // newly passed lease. The first lease and start settlement stay in place.
        return entry.Register(recorderGeneration, engineId, generationLease, startSettlement);
    }

    internal RecordingOutputTerminalRoute Complete(
        long recorderGeneration,
        int engineId,
        RecordingOutputCompletion completion)
    {
        ArgumentNullException.ThrowIfNull(completion);
        // For example, OutputId 3 reported for engine 4 throws here, before any entry is created
        // or changed.
        if (completion.OutputId != engineId)
            throw new ArgumentException("Terminal output identity does not match its operation.", nameof(completion));
        return ClaimTerminal(recorderGeneration, engineId, entry =>
        {
            // Cleanup is confirmed even when an earlier Fail already set the outcome. A late
            // Complete still lets Forget remove the entry.
            entry.ConfirmCleanup();
            return entry.TrySetResult(completion);
        });
    }

    internal RecordingOutputTerminalRoute Fail(
        long recorderGeneration,
        int engineId,
        Exception failure,
        bool cleanupConfirmed = false)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return ClaimTerminal(recorderGeneration, engineId, entry =>
        {
            // By default cleanup stays unconfirmed, so Forget keeps the entry until ConfirmCleanup
            // is called.
            if (cleanupConfirmed) entry.ConfirmCleanup();
            return entry.TrySetException(failure);
        });
    }

    internal bool IsRegistered(long recorderGeneration, int engineId)
    {
        ValidateIdentity(recorderGeneration, engineId);
        using var scope = _gate.EnterScope();
        // An entry created only by ClaimTerminal has no Operation and does not count as
        // registered.
        return _entries.TryGetValue((recorderGeneration, engineId), out var entry) &&
               entry.Operation is not null;
    }

    internal bool Owns(RecordingOutputOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        using var scope = _gate.EnterScope();
        return _entries.TryGetValue(
                   (operation.RecorderGeneration, operation.EngineId),
                   out var entry) &&
               ReferenceEquals(entry.Operation, operation);
    }

    internal Task<RecordingOutputStartSettlement> GetStartSettlement(
        long recorderGeneration,
        int engineId)
    {
        using var scope = _gate.EnterScope();
        // An unknown or unregistered key gets an already completed settlement with both flags
        // false instead of an exception.
        return _entries.TryGetValue((recorderGeneration, engineId), out var entry) &&
               entry.Operation is { } registered
            ? registered.StartSettlement
            : Task.FromResult(new RecordingOutputStartSettlement(
                AcceptedForEncoding: false,
                InputDrainConfirmed: false));
    }

    internal bool Forget(long recorderGeneration, int engineId)
    {
        ValidateIdentity(recorderGeneration, engineId);
        using var scope = _gate.EnterScope();
        var key = (recorderGeneration, engineId);
        // Because of short-circuiting, Remove runs only when both conditions hold. Otherwise the
        // method returns false and the entry stays.
        return _entries.TryGetValue(key, out var entry) &&
               entry.Terminal.IsCompleted && entry.CleanupConfirmed &&
               _entries.Remove(key);
    }

    internal async Task FailAfterCleanupAsync(
        long recorderGeneration,
        int engineId,
        Exception failure,
        Task<bool> cleanup)
    {
        ValidateIdentity(recorderGeneration, engineId);
        ArgumentNullException.ThrowIfNull(failure);
        ArgumentNullException.ThrowIfNull(cleanup);
        var terminalFailure = failure;
        var cleanupConfirmed = false;
        try
        {
            // The bool result of the cleanup task becomes the confirmation flag. If the task
            // throws, the flag stays false.
            cleanupConfirmed = await cleanup.ConfigureAwait(false);
        }
        catch (Exception cleanupFailure)
        {
            // The original failure comes first, followed by the cleanup exception.
            terminalFailure = new AggregateException(failure, cleanupFailure);
        }

        // If an outcome was already set, Fail does not replace it but can still confirm cleanup.
        // Forget then succeeds only if cleanup is confirmed.
        Fail(recorderGeneration, engineId, terminalFailure, cleanupConfirmed);
        Forget(recorderGeneration, engineId);
    }

    internal void ConfirmCleanup(RecordingOutputOperation operation)
    {
        using var scope = _gate.EnterScope();
        // Only the exact registered instance is confirmed. A stale operation object for the same
        // key, or an unknown key, is ignored.
        if (_entries.TryGetValue(
                (operation.RecorderGeneration, operation.EngineId),
                out var entry) &&
            ReferenceEquals(entry.Operation, operation))
        {
            entry.ConfirmCleanup();
        }
    }

    private RecordingOutputTerminalRoute ClaimTerminal(
        long recorderGeneration,
        int engineId,
        Func<OperationEntry, bool> claim)
    {
        ValidateIdentity(recorderGeneration, engineId);
        ArgumentNullException.ThrowIfNull(claim);
        using var scope = _gate.EnterScope();
        var key = (recorderGeneration, engineId);
        // Creating the entry here lets an outcome set before Register be seen by the operation,
        // because Register wraps this same completion source.
        if (!_entries.TryGetValue(key, out var entry)) { entry = new OperationEntry(); _entries.Add(key, entry); }
        // The claim runs inside the lock, so a Register cannot slip in between setting the outcome
        // and reading Operation.
        return new RecordingOutputTerminalRoute(claim(entry), entry.Operation is not null);
    }

    private static void ValidateIdentity(long recorderGeneration, int engineId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(recorderGeneration);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(engineId);
    }

    private sealed class OperationEntry
    {
        /// <summary>
        /// The outcome is set while the controller lock is held. Running continuations
        /// asynchronously keeps awaiters' code off that thread.
        /// </summary>
        private readonly TaskCompletionSource<RecordingOutputCompletion> _terminal = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        internal RecordingOutputOperation? Operation { get; private set; }
        internal bool CleanupConfirmed { get; private set; }
        internal Task<RecordingOutputCompletion> Terminal => _terminal.Task;

        internal RecordingOutputOperation Register(
            long generation,
            int engineId,
            IDisposable? generationLease,
            Task<RecordingOutputStartSettlement>? startSettlement)
        {
            if (Operation is not null)
            {
                generationLease?.Dispose();
                return Operation;
            }
            Operation = new RecordingOutputOperation(
                generation,
                engineId,
                _terminal.Task,
                generationLease,
                startSettlement);
            // A cleanup confirmed before registration is carried over to the new operation.
            if (CleanupConfirmed) Operation.ConfirmCleanup();
            return Operation;
        }

        internal void ConfirmCleanup() { CleanupConfirmed = true; Operation?.ConfirmCleanup(); }

        internal bool TrySetResult(RecordingOutputCompletion completion) =>
            _terminal.TrySetResult(completion);

        internal bool TrySetException(Exception failure) => _terminal.TrySetException(failure);
    }
}
