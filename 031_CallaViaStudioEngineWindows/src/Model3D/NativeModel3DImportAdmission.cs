namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>
/// Runs model imports one at a time off the render thread; disposal refuses new imports and waits
/// for the running one.
/// </summary>
internal sealed class NativeModel3DImportAdmission : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Lock _state = new();
    private readonly List<Task> _running = [];
    private bool _closed;

    internal Task<T> RunAsync<T>(Func<Task<T>> import, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(import);
        using (_state.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            var task = RunCoreAsync(import, cancellationToken);
            _running.Add(task);
            _ = task.ContinueWith(done => { using (_state.EnterScope()) _running.Remove(done); },
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }
    }

    private async Task<T> RunCoreAsync<T>(Func<Task<T>> import, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            return await Task.Run(import, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task[] running;
        using (_state.EnterScope())
        {
            _closed = true;
            running = _running.ToArray();
        }
        // Import failures belong to their callers; disposal only waits for them to finish.
        try { await Task.WhenAll(running).ConfigureAwait(false); }
        catch (Exception) { }
    }
}
