namespace CallaVia.Studio.Camera.Sources;

/// <summary> Terminal result of one joined capture-loop lifetime: its kind and the exception that caused it, if any. </summary>
public readonly record struct CameraCaptureTermination(CameraCaptureTerminationKind Kind, Exception? Diagnostic);
/// <summary> Raised when a native I/O operation of the capture loop is interrupted; carries the operation name and the native error code. </summary>
internal sealed class CameraNativeIoInterruptedException(string operation, int nativeErrorCode, string nativeMessage) : Exception($"{operation}: {nativeMessage} ({nativeErrorCode})")
{
    public string Operation { get; } = operation;
    public int NativeErrorCode { get; } = nativeErrorCode;
}
/// <summary>
/// Runs the capture loop on a dedicated long-running task and records its terminal result.
/// <see cref="Drain"/> cancels, joins, and returns that result only when called from a
/// different managed thread; draining from the worker thread itself is an error.
/// <see cref="RequestStop"/> is the non-blocking stop. When the loop ends, the launched task
/// releases the worker-owned resources and folds any release or cancellation failure into the
/// result.
/// </summary>
internal sealed class CameraCaptureLoopWorker : IDisposable
{
    private readonly Action<CancellationToken> _loop;
    private readonly Action _releaseOwners;
    private readonly Task _terminalTask;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// This lock orders a late RequestStop against the disposal of _stop in Run.
    /// </summary>
    private readonly Lock _cancellationLock = new();
    private CameraCaptureTermination _termination;
    private Exception? _cancellationFailure;
    private int _stopRequested;
    /// <summary>
    /// Zero means no worker thread is running, so IsCurrentThread is false before the loop starts
    /// and after it ends.
    /// </summary>
    private int _workerThreadId;
    public CameraCaptureLoopWorker(Action<CancellationToken> loop, Action releaseOwners)
    {
        _loop = loop ?? throw new ArgumentNullException(nameof(loop));
        _releaseOwners = releaseOwners ?? throw new ArgumentNullException(nameof(releaseOwners));
        // The terminal task covers both the loop and the release of its owners.
        _terminalTask = Task.Factory.StartNew(Run, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }
    public bool IsCurrentThread
    {
        get
        {
            var worker = Volatile.Read(in _workerThreadId);
            return worker != 0 && Environment.CurrentManagedThreadId == worker;
        }
    }
    public bool StopRequested => Volatile.Read(in _stopRequested) != 0;
    /// <summary> Whether the capture loop's stop source has been cancelled. </summary>
    public bool CancellationRequested => _stop.IsCancellationRequested;
    /// <summary>
    /// Requests a stop and returns without blocking. Only the first call cancels the loop's
    /// token; a failure while cancelling is kept and reported in the terminal result. Holding
    /// the cancellation lock keeps a late request from cancelling the token after the worker
    /// has disposed it.
    /// </summary>
    public void RequestStop()
    {
        lock (_cancellationLock)
        {
            // The exchange makes the first caller the only one that cancels.
            if (Interlocked.Exchange(ref _stopRequested, 1) != 0) return;
            try { _stop.Cancel(); }
            catch (Exception cancellation) { _cancellationFailure = cancellation; }
        }
    }
    /// <summary>
    /// Requests a stop, waits for the launched task to finish the loop and release its owners,
    /// and returns the terminal result. Throws when called from the worker thread itself.
    /// </summary>
    public CameraCaptureTermination Drain()
    {
        // Waiting on its own terminal task from inside Run would deadlock.
        if (IsCurrentThread)
            throw new InvalidOperationException("Camera capture worker cannot drain itself.");

        RequestStop();
        // Owner release belongs to the launched task, so wait for it before reading the result.
        _terminalTask.GetAwaiter().GetResult();
        return _termination;
    }

    public void Dispose() => RequestStop();

    private void Run()
    {
        Volatile.Write(ref _workerThreadId, Environment.CurrentManagedThreadId);
        Thread.CurrentThread.Name ??= "FFmpegCameraCapture";
        var result = default(CameraCaptureTermination);
        try
        {
            _loop(_stop.Token);
            // A loop that returns normally after a stop request is reported as Cancelled, not
            // Completed.
            result = new(Volatile.Read(in _stopRequested) != 0
                ? CameraCaptureTerminationKind.Cancelled : CameraCaptureTerminationKind.Completed, null);
        }
        catch (OperationCanceledException stopped) when (_stop.IsCancellationRequested)
        { result = new(CameraCaptureTerminationKind.Cancelled, stopped); }
        catch (CameraNativeIoInterruptedException interrupted) when (StopRequested)
        { result = new(CameraCaptureTerminationKind.Interrupted, interrupted); }
        catch (Exception faulted) { result = new(CameraCaptureTerminationKind.Faulted, faulted); }
        finally
        {
            lock (_cancellationLock)
            {
                // Marking the stop as requested under the lock makes later RequestStop calls
                // return before touching the disposed source.
                Interlocked.Exchange(ref _stopRequested, 1);
                try { _releaseOwners(); }
                catch (Exception release)
                {
                    // A release failure turns any outcome into Faulted, keeping the earlier
                    // diagnostic inside an aggregate.
                    result = new(CameraCaptureTerminationKind.Faulted,
                        result.Diagnostic is null ? release : new AggregateException(result.Diagnostic, release));
                }
                if (_cancellationFailure is { } cancellation)
                    result = new(CameraCaptureTerminationKind.Faulted,
                        result.Diagnostic is null ? cancellation :
                            new AggregateException(result.Diagnostic, cancellation));
                // Written before the task completes, so Drain reads it only after the join.
                _termination = result;
                _stop.Dispose();
            }
            Volatile.Write(ref _workerThreadId, 0);
        }
    }
}
