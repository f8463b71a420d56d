/*
 * Runs a recovery callback at most once at a time per output directory and shares its result with
 * every concurrent caller for that directory. The first caller to find no entry under the lock
 * becomes the owner: it registers a completion task in the in-flight map, runs the callback, then
 * clears the entry. A committed result is remembered, so later calls for that directory return
 * Committed without running anything. A run that is not committed, or that throws, is forgotten,
 * and the next call retries.
 */
namespace CallaVia.Studio.Services.Mini.Takes;

internal sealed class MiniDispositionRecoveryCoordinator
{
    private readonly Lock _gate = new();
    /// <summary>
    /// On Windows directory keys ignore case, so "C:\Out" and "c:\out" share one entry; on other
    /// platforms they compare exactly.
    /// </summary>
    private readonly Dictionary<string, Task<MiniTakeDispositionResult>> _inflight =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private readonly HashSet<string> _recovered =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    internal MiniDispositionRecoveryCoordinator()
    {
    }

    internal async Task<MiniTakeDispositionResult> RunOnceAsync(
        string outputDirectory,
        Func<Task<MiniTakeDispositionResult>> recovery,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        ArgumentNullException.ThrowIfNull(recovery);
        cancellationToken.ThrowIfCancellationRequested();

        TaskCompletionSource<MiniTakeDispositionResult>? completion = null;
        Task<MiniTakeDispositionResult> shared;
        lock (_gate)
        {
            if (_recovered.Contains(outputDirectory))
            {
                return MiniTakeDispositionResult.Committed();
            }

            if (!_inflight.TryGetValue(outputDirectory, out shared!))
            {
                // Continuations run asynchronously so that waiters resume away from the owner's
                // thread instead of inside TrySetResult.
                completion = new TaskCompletionSource<MiniTakeDispositionResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                shared = completion.Task;
                _inflight.Add(outputDirectory, shared);
            }
        }

        if (completion is not null)
        {
            // The owner does not pass its token, so a recovery that has started runs to
            // completion. Awaiting the shared task afterwards rethrows any recovery exception.
            await CompleteOwnerAsync(outputDirectory, recovery, completion).ConfigureAwait(false);
            return await shared.ConfigureAwait(false);
        }

        // Cancelling a waiter only abandons that caller's wait; the owner's run carries on.
        return await shared.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task CompleteOwnerAsync(
        string outputDirectory,
        Func<Task<MiniTakeDispositionResult>> recovery,
        TaskCompletionSource<MiniTakeDispositionResult> completion)
    {
        try
        {
            var result = await recovery().ConfigureAwait(false);
            lock (_gate)
            {
                _inflight.Remove(outputDirectory);
                if (result.IsCommitted)
                {
                    _recovered.Add(outputDirectory);
                }
            }

            completion.TrySetResult(result);
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                _inflight.Remove(outputDirectory);
            }

            completion.TrySetException(exception);
        }
    }
}
