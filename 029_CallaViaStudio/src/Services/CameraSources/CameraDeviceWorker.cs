using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.CameraSources;

/// <summary>
/// One thread per camera device: opening, reconfiguring and closing run there in order, so a
/// device is only ever touched by its owner thread. <see cref="EnqueueLatest"/> keeps just the
/// newest pending operation of a key. After <see cref="Dispose"/> the queued work still runs and
/// the thread exits; a failing operation is logged and the first failure kept.
/// </summary>
internal sealed class CameraDeviceWorker : IDisposable
{
    private static readonly AsyncLocal<CameraDeviceWorker?> s_currentOperation = new();

    private readonly string _deviceId;
    private readonly object _gate = new();
    private readonly LinkedList<(object? Key, Action Work)> _queue = new();
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _exited = new(false);
    private bool _stopping;
    private Exception? _terminalFailure;

    public CameraDeviceWorker(string deviceId)
    {
        _deviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        _thread = new Thread(Run) { IsBackground = true, Name = $"Camera {deviceId}" };
        _thread.Start();
    }

    /// <summary>The first operation failure of this worker, if any.</summary>
    public Exception? TerminalFailure
    {
        get { lock (_gate) return _terminalFailure; }
    }

    /// <summary>
    /// Captures, on the calling thread, which worker's operation (if any) is running there; the
    /// result answers whether a given worker is that one.
    /// </summary>
    public static Func<CameraDeviceWorker, bool> CaptureOperationGuard()
    {
        var current = s_currentOperation.Value;
        return worker => current is not null && ReferenceEquals(worker, current);
    }

    public bool IsOwnerThread(Thread thread) => ReferenceEquals(thread, _thread);

    public void Enqueue(Action work) => Add(null, work);

    /// <summary>Queues <paramref name="work"/>, dropping any still-pending operation with the same key.</summary>
    public void EnqueueLatest(object key, Action work)
    {
        ArgumentNullException.ThrowIfNull(key);
        Add(key, work);
    }

    private void Add(object? key, Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (_gate)
        {
            if (_stopping)
                throw new ObjectDisposedException(nameof(CameraDeviceWorker), $"Camera worker '{_deviceId}' is shutting down.");
            if (key is not null)
            {
                for (var node = _queue.First; node is not null; node = node.Next)
                {
                    if (ReferenceEquals(node.Value.Key, key))
                    {
                        _queue.Remove(node);
                        break;
                    }
                }
            }
            _queue.AddLast((key, work));
            Monitor.PulseAll(_gate);
        }
    }

    public bool WaitForExit(int timeoutMs) => _exited.Wait(timeoutMs);

    public void Dispose()
    {
        lock (_gate)
        {
            _stopping = true;
            Monitor.PulseAll(_gate);
        }
    }

    private void Run()
    {
        try
        {
            while (true)
            {
                Action work;
                lock (_gate)
                {
                    while (_queue.Count == 0 && !_stopping)
                        Monitor.Wait(_gate);
                    if (_queue.Count == 0)
                        return;
                    work = _queue.First!.Value.Work;
                    _queue.RemoveFirst();
                }
                s_currentOperation.Value = this;
                try
                {
                    work();
                }
                catch (Exception exception)
                {
                    lock (_gate) _terminalFailure ??= exception;
                    DiagnosticsLogger.Error(nameof(CameraDeviceWorker), $"Camera '{_deviceId}' operation failed: {exception}");
                }
                finally
                {
                    s_currentOperation.Value = null;
                }
            }
        }
        finally
        {
            _exited.Set();
        }
    }
}
