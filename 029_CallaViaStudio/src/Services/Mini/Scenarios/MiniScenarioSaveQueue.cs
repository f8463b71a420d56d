/*
 * Runs save requests one at a time in enqueue order, and each save waits for the previous one to
 * end, whatever its outcome. Enqueue links three tasks under the lock: the save itself, a tail
 * that swallows the save's exceptions so later saves still run, and a notification chain that
 * passes failures to the failure sink in the same order. The resource lease of each request is
 * disposed when its save ends. WaitForDrainAsync takes a snapshot of both chains, and exceptions
 * thrown by the failure sink are kept for GetNotificationFailure.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios;

using CallaVia.Studio.Domain.Mini.Scenarios;

internal sealed class MiniScenarioSaveQueue
{
    private readonly IMiniScenarioAtomicPublisher _publisher;
    /// <summary>
    /// Linked with each request's own token, so cancelling the lifetime also stops queued saves
    /// once their turn comes.
    /// </summary>
    private readonly CancellationToken _lifetimeCancellation;
    private readonly Action<MiniScenarioSaveRequest> _onSaved;
    private readonly Action<Exception> _failureSink;
    private readonly Lock _gate = new();
    private readonly List<Exception> _notificationFailures = [];
    /// <summary>
    /// Completes once every earlier failure notification has been delivered, which keeps sink calls
    /// in enqueue order.
    /// </summary>
    private Task _notificationTail = Task.CompletedTask;
    /// <summary>
    /// Completes when the latest save ends and never faults, so the next save can always await it.
    /// </summary>
    private Task _tail = Task.CompletedTask;

    internal MiniScenarioSaveQueue(
        IMiniScenarioAtomicPublisher publisher,
        CancellationToken lifetimeCancellation,
        Action<MiniScenarioSaveRequest> onSaved,
        Action<Exception> failureSink)
    {
        ArgumentNullException.ThrowIfNull(publisher);
        ArgumentNullException.ThrowIfNull(onSaved);
        ArgumentNullException.ThrowIfNull(failureSink);
        _publisher = publisher;
        _lifetimeCancellation = lifetimeCancellation;
        _onSaved = onSaved;
        _failureSink = failureSink;
    }

    internal Task<MiniScenarioSaveResult> Enqueue(MiniScenarioSaveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_gate)
        {
            // RunAsync yields before doing any work, so starting it while holding the lock returns
            // at once. The returned task carries the save's own result or exception to the caller.
            var operation = RunAsync(_tail, request);
            _tail = ObserveCompletionAsync(operation);
            _notificationTail = NotifyFailureAsync(_notificationTail, operation);
            return operation;
        }
    }

    internal Task WaitForDrainAsync()
    {
        lock (_gate)
        {
            // Saves enqueued after this call are not included in the returned task.
            return Task.WhenAll(_tail, _notificationTail);
        }
    }

    internal Exception? GetNotificationFailure()
    {
        lock (_gate)
        {
            return _notificationFailures.Count switch
            {
                0 => null,
                1 => _notificationFailures[0],
                _ => new AggregateException(_notificationFailures),
            };
        }
    }

    private async Task<MiniScenarioSaveResult> RunAsync(
        Task predecessor,
        MiniScenarioSaveRequest request)
    {
        try
        {
            // Enqueue has already advanced the serial tail. Keep the save
            // work out of the caller's critical section.
            await Task.Yield();
            await predecessor.ConfigureAwait(false);
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                request.CancellationToken,
                _lifetimeCancellation);
            var token = linkedCancellation.Token;
            token.ThrowIfCancellationRequested();
            // The unchanged shortcut applies only when the request allows it and TryGetAttributes
            // reports an existing target. A missing target is written normally.
            if (request.CanReturnUnchanged
                && _publisher.TryGetAttributes(request.Target, out var attributes))
            {
                // A directory or a reparse point at the target, such as a symbolic link, is
                // rejected with InvalidTarget rather than reported as unchanged.
                var invalidTarget = (attributes & (FileAttributes.Directory
                    | FileAttributes.ReparsePoint)) != 0;
                if (invalidTarget)
                {
                    throw new MiniScenarioStoreException(
                        MiniScenarioStoreErrorCode.InvalidTarget,
                        "Autosave target must be a regular file and not a reparse point.");
                }

                return new MiniScenarioSaveResult(
                    request.Revision,
                    MiniScenarioSaveOutcome.Unchanged);
            }

            await MiniScenarioAtomicFileWriter.WriteAsync(
                request.Target,
                request.Mode,
                request.Document,
                request.Resources,
                token,
                _publisher).ConfigureAwait(false);
            // Runs only after the write completes. If it throws, the save task faults and the
            // failure sink receives that exception.
            _onSaved(request);
            return new MiniScenarioSaveResult(request.Revision, MiniScenarioSaveOutcome.Saved);
        }
        finally
        {
            // Runs on every path, including cancellation, so the lease's hold on the workspace is
            // always released.
            await request.Resources.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Swallows every exception so that the serial chain keeps going after a failed or cancelled
    /// save.
    /// </summary>
    private static async Task ObserveCompletionAsync(Task operation)
    {
        try
        {
            await operation.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    private async Task NotifyFailureAsync(Task predecessor, Task operation)
    {
        await Task.Yield();
        // Waiting on the earlier notification keeps sink calls in enqueue order. Cancellations are
        // not reported.
        await predecessor.ConfigureAwait(false);
        try
        {
            await operation.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception failure)
        {
            try
            {
                _failureSink(failure);
            }
            catch (Exception notificationFailure)
            {
                lock (_gate)
                {
                    // The sink's own exception is stored together with the save failure it was
                    // reporting.
                    _notificationFailures.Add(
                        new AggregateException(failure, notificationFailure));
                }
            }
        }
    }
}
