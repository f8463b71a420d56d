using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Services;

// Recorder identity remains part of the key so a future reopened document/engine cannot inherit a
// matching integer id from its predecessor while that predecessor's stop is still in flight.
internal sealed class RecordingStopSingleFlight
{
    private readonly Lock _lock = new();
    /// <summary>
    /// Keys pair recorder generation with engine id, so one engine id under two generations holds
    /// two separate operations.
    /// </summary>
    private readonly Dictionary<(long RecorderGeneration, int EngineId), Task> _operations = [];

    internal bool TryGetActive(int engineId, out Task operation)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(engineId);

        // Newest generation wins when a stale operation is still retiring. Exact status callers use
        // the two-key overload when correctness requires their recorder generation.
        var selectedGeneration = long.MinValue;
        Task? selected = null;
        using (_lock.EnterScope())
        {
            foreach (var ((recorderGeneration, operationEngineId), task) in _operations)
            {
                // Strictly greater keeps the first-seen entry on ties, which cannot occur because
                // keys are unique.
                if (operationEngineId != engineId || recorderGeneration <= selectedGeneration) continue;
                selectedGeneration = recorderGeneration;
                selected = task;
            }
        }
        // On a miss the out value is null despite the non-null type; callers must check the return
        // value first.
        operation = selected!;
        return selected is not null;
    }

    internal bool TryGetActive(long recorderGeneration, int engineId, out Task operation)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(recorderGeneration);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(engineId);

        using (_lock.EnterScope())
            return _operations.TryGetValue((recorderGeneration, engineId), out operation!);
    }

    internal Registration Register(long recorderGeneration, int engineId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(recorderGeneration);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(engineId);

        var key = (recorderGeneration, engineId);
        using (_lock.EnterScope())
        {
            // A second registration for an active key gets the shared task and no owner, so it can
            // only wait.
            if (_operations.TryGetValue(key, out var task))
                return new Registration(this, key, task, null);

            // Asynchronous continuations keep joined waiters from running inside the lock removal
            // in the finally block.
            var owner = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _operations.Add(key, owner.Task);
            return new Registration(this, key, owner.Task, owner);
        }
    }

    // Registration stays side-effect-free; only the registration that owns the operation and first
    // claims its start runs the stop operation.
    internal Task Start(Registration registration, Func<Task> operation)
    {
        ArgumentNullException.ThrowIfNull(registration);
        ArgumentNullException.ThrowIfNull(operation);
        if (!ReferenceEquals(registration.Registry, this))
            throw new ArgumentException(
                "The stop registration belongs to a different single-flight registry.",
                nameof(registration));

        // Non-owners and repeated Start calls on the owner return the shared task without running
        // the operation again.
        if (!registration.TryClaimStart()) return registration.Task;
        // The task is discarded on purpose; callers watch the registration task, which receives
        // the result or exception.
        _ = CompleteOwnedOperationAsync(registration.Key, operation, registration.Owner!);
        return registration.Task;
    }

    /// <summary>Joins an identical recorder generation/engine operation, or starts one owner exclusively.</summary>
    /// <remarks>A newly created recorder has a new generation, so a reopened recorder cannot inherit a
    /// predecessor with a matching integer engine id while its stop remains active.</remarks>
    internal Task RunAsync(long recorderGeneration, int engineId, Func<Task> operation)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(recorderGeneration);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(engineId);
        ArgumentNullException.ThrowIfNull(operation);

        var registration = Register(recorderGeneration, engineId);
        return Start(registration, operation);
    }

    private async Task CompleteOwnedOperationAsync(
        (long RecorderGeneration, int EngineId) key,
        Func<Task> operation,
        TaskCompletionSource owner)
    {
        try
        {
            // A synchronous throw from the operation delegate is caught here too and reaches every
            // joined waiter.
            await operation().ConfigureAwait(false);
            owner.TrySetResult();
        }
        catch (Exception exception)
        {
            owner.TrySetException(exception);
        }
        finally
        {
            // Remove the completed operation so a later stop can register against the same key.
            using (_lock.EnterScope()) _operations.Remove(key);
        }
    }

    internal sealed class Registration
    {
        private int _startClaimed;

        internal Registration(
            RecordingStopSingleFlight registry,
            (long RecorderGeneration, int EngineId) key,
            Task task,
            TaskCompletionSource? owner)
        {
            Registry = registry;
            Key = key;
            Task = task;
            Owner = owner;
        }

        internal RecordingStopSingleFlight Registry { get; }
        internal (long RecorderGeneration, int EngineId) Key { get; }
        internal Task Task { get; }
        internal TaskCompletionSource? Owner { get; }

        /// <summary>
        /// CompareExchange makes start claiming atomic, so concurrent Start calls on one
        /// registration run the operation once.
        /// </summary>
        internal bool TryClaimStart() => Owner is not null &&
                                         Interlocked.CompareExchange(ref _startClaimed, 1, 0) == 0;
    }
}
