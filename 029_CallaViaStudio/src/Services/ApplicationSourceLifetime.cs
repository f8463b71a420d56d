/*
 * Admits frame sources and retires them together. Admit registers a source and returns a handle
 * whose disposal marks the source ready to retire. RetireAsync snapshots the registered sources
 * under a lock and, in the background, retires each one once its handle is disposed. The first
 * RetireAsync call creates the shared task that every later call returns.
 */
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Startup;

/// <summary>
/// Serialises application retirement attempts and lets each registration wait for visible open work.
/// </summary>
internal sealed class ApplicationSourceLifetime
{
    private readonly Lock _gate = new();
    private readonly List<Registration> _sources = [];
    private TaskCompletionSource? _retirement;
    private int _sourcesDrained;

    internal IDisposable Admit(FrameSourceService source)
    {
        ArgumentNullException.ThrowIfNull(source);

        using Lock.Scope scope = _gate.EnterScope();
        // Admission closes as soon as a retirement task exists, so a source admitted later cannot
        // be missed by the snapshot taken in RetireAsync.
        ObjectDisposedException.ThrowIf(_retirement is not null, this);

        var registration = new Registration(source);
        _sources.Add(registration);
        return registration;
    }

    internal bool IsRetired => Volatile.Read(ref _sourcesDrained) != 0;

    internal Task RetireAsync()
    {
        TaskCompletionSource completion;
        Registration[] sources;
        using (Lock.Scope scope = _gate.EnterScope())
        {
            if (_retirement is not null)
            {
                return _retirement.Task;
            }

            // RunContinuationsAsynchronously stops callers awaiting the returned task from running
            // their continuations inline on whichever thread completes it.
            completion = _retirement = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            sources = _sources.ToArray();
        }

        // Fire-and-forget: CompleteAsync catches its own failures and reports them only through
        // completion.
        _ = CompleteAsync(sources, completion);
        return completion.Task;
    }

    private async Task CompleteAsync(Registration[] sources, TaskCompletionSource completion)
    {
        // Forces the rest onto the thread pool, so RetireAsync returns before any source work
        // starts.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

        Exception? reportingFailure = null;
        try
        {
        }
        catch (Exception exception)
        {
            reportingFailure = exception;
        }

        Task? retirement = null;
        try
        {
            retirement = Task.WhenAll(sources.Select(static source => source.RetireAsync()));
            await retirement.ConfigureAwait(false);
            // Set only after every snapshotted source retired without throwing, which is when
            // IsRetired becomes true.
            Volatile.Write(ref _sourcesDrained, 1);

            if (reportingFailure is null)
            {
                completion.TrySetResult();
            }
            else
            {
                completion.TrySetException(reportingFailure);
            }
        }
        catch (Exception exception)
        {
            // Prefers the WhenAll task's aggregate, which carries every source failure, over the
            // single exception that await rethrows.
            Exception primaryFailure = retirement?.Exception ?? exception;
            completion.TrySetException(reportingFailure is null
                ? primaryFailure
                : new AggregateException(primaryFailure, reportingFailure));
        }
    }

    private sealed class Registration : IDisposable
    {
        private FrameSourceService? _source;
        private readonly TaskCompletionSource _construction;

        public Registration(FrameSourceService source)
        {
            _source = source;
            _construction = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public void Dispose()
        {
            try
            {
            }
            finally
            {
                _construction.TrySetResult();
            }
        }

        internal async Task RetireAsync()
        {
            // A source is not retired until its registration has been disposed.
            await _construction.Task.ConfigureAwait(false);
            await _source!.RetireForApplicationAsync().ConfigureAwait(false);
        }
    }
}
