/*
 * Debounces settings saves on the Avalonia UI thread. Each Schedule marks a save as pending and
 * restarts a 150 ms timer, so a burst of changes ends in one save after the last change. Only one
 * save task runs at a time, and its loop repeats while changes keep arriving. Dispose starts a
 * release on the UI thread that stops the timer and awaits a final flush. DisposeAsync also waits
 * for that release and surfaces its failure.
 */
using Avalonia.Threading;

namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>Коалесцирует короткие изменения и освобождает таймер при закрытии.</summary>
internal sealed class StreamDeckSettingsSave : IDisposable, IAsyncDisposable
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly Func<Task> _save;
    private readonly TaskCompletionSource _released =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task _work = Task.CompletedTask;
    private bool _pending;
    private bool _closing;
    private bool _subscribed;
    private int _releaseRequested;

    public StreamDeckSettingsSave(Func<Task> save) => _save = save;

    internal void Schedule()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Once closing or release has begun, new changes are ignored.
        if (_closing || Volatile.Read(in _releaseRequested) != 0) return;
        if (!_subscribed) { _timer.Tick += OnTick; _subscribed = true; }
        _pending = true;
        _timer.Stop();
        _timer.Start();
    }

    private void OnTick(object? sender, EventArgs args)
    {
        _timer.Stop();
        // A tick during a running save starts nothing; that save's loop sees the pending flag and
        // saves again.
        if (_work.IsCompleted) _work = SavePendingAsync();
    }

    private async Task SavePendingAsync()
    {
        try
        {
            while (_pending)
            {
                _pending = false;
                await _save();
            }
        }
        catch (Exception ex)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck.Settings", ex);
        }
    }

    internal async Task FlushAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        _timer.Stop();
        // Waits for any running save, then runs the loop once more, which calls the save delegate
        // only if a change is still pending.
        await _work;
        _work = SavePendingAsync();
        await _work;
    }

    private async Task ReleaseAsync()
    {
        try
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                await Dispatcher.UIThread.InvokeAsync(CloseOnUiAsync);
            }
            else
            {
                await CloseOnUiAsync();
            }
            _released.TrySetResult();
        }
        catch (Exception ex)
        {
            _released.TrySetException(ex);
        }
    }

    private async Task CloseOnUiAsync()
    {
        _closing = true;
        _timer.Tick -= OnTick;
        await FlushAsync();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _releaseRequested, 1) == 0)
        {
            _ = ReleaseAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Dispose();
        await _released.Task;
    }
}
