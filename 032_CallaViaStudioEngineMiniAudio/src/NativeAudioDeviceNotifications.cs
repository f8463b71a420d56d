/*
 * Watches native audio device changes on a long-running worker and turns them into coalesced calls
 * to a refresh delegate. The watch delegate gets a change callback and a token and must block
 * until cancelled. If it returns early or throws, the error goes to LastError, a refresh is
 * requested, and the watch is retried after retryDelay, unless the error shows the platform or
 * native library is unusable. Change signals go into a one-slot channel that drops extra writes,
 * and a single async loop waits coalesceDelay, drains the slot and calls refresh. Dispose cancels
 * both loops and waits up to stopTimeout for Completion.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.MiniAudio;

internal sealed class NativeAudioDeviceNotifications : IDisposable
{
    /// <summary>
    /// Marks the thread running refresh, so a Dispose called from inside refresh returns instead of
    /// waiting on its own loop.
    /// </summary>
    [ThreadStatic] private static NativeAudioDeviceNotifications? _refreshOwner;

    private readonly CancellationTokenSource _stop = new();
    private readonly System.Action _refresh;
    private readonly Action<Action, CancellationToken> _watch;
    private readonly TimeSpan _stopTimeout;
    private readonly TimeSpan _retryDelay;
    private readonly TimeSpan _coalesceDelay;
    /// <summary>
    /// Capacity one with DropWrite: any number of signals arriving while one is pending collapse
    /// into one.
    /// </summary>
    private readonly System.Threading.Channels.Channel<bool> _changes
        = System.Threading.Channels.Channel.CreateBounded<bool>(
            new System.Threading.Channels.BoundedChannelOptions(1)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite,
                AllowSynchronousContinuations = false,
            });
    private Exception? _lastError;
    /// <summary>
    /// Set once by Dispose, after which RequestRefresh writes nothing.
    /// </summary>
    private int _closing;

    internal NativeAudioDeviceNotifications(
        System.Action refresh,
        Action<Action, CancellationToken> watch,
        TimeSpan? stopTimeout = null,
        TimeSpan? retryDelay = null,
        TimeSpan? coalesceDelay = null)
    {
        _refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
        _watch = watch ?? throw new ArgumentNullException(nameof(watch));
        // Defaults are 2 s, 1 s and 100 ms; Positive rejects zero, negatives and values above
        // int.MaxValue milliseconds, which WaitOne and Task.Delay refuse.
        _stopTimeout = Positive(stopTimeout ?? TimeSpan.FromSeconds(2), nameof(stopTimeout));
        _retryDelay = Positive(retryDelay ?? TimeSpan.FromSeconds(1), nameof(retryDelay));
        _coalesceDelay = Positive(coalesceDelay ?? TimeSpan.FromMilliseconds(100), nameof(coalesceDelay));
        var watchTask = Task.Factory.StartNew(
            WatchLoop,
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
        var refreshTask = RefreshLoopAsync();
        Completion = CompleteAsync(watchTask, refreshTask);
    }

    internal Task Completion { get; }
    internal Exception? LastError => Volatile.Read(ref _lastError);

    private static TimeSpan Positive(TimeSpan value, string parameter)
    {
        if (value <= TimeSpan.Zero || value.TotalMilliseconds > int.MaxValue)
            throw new ArgumentOutOfRangeException(parameter);
        return value;
    }

    private void WatchLoop()
    {
        var token = _stop.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                _watch(OnNativeChange, token);
                // A watch that returns without cancellation counts as a failure and is handled by
                // the catch below.
                if (!token.IsCancellationRequested)
                    throw new InvalidOperationException("Native audio notification worker returned without cancellation.");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error)
            {
                Volatile.Write(ref _lastError, error);
                DiagnosticsLogger.Warn("NativeAudioDeviceNotifications",
                    $"Native audio notifications unavailable: {error}");
                // A refresh is still requested so the catalog is re-read even without
                // notifications.
                RequestRefresh();
                // Retrying cannot clear these errors, so the watch stops for good.
                if (error is PlatformNotSupportedException
                    or DllNotFoundException
                    or EntryPointNotFoundException
                    or BadImageFormatException)
                    break;
            }
            // WaitOne returns true on cancellation and ends the loop; otherwise the watch is
            // retried after the delay.
            if (token.WaitHandle.WaitOne(_retryDelay))
                break;
        }
    }

    private void OnNativeChange()
    {
        // A delivered notification shows the watch works again, so the old error is cleared.
        Volatile.Write(ref _lastError, null);
        RequestRefresh();
    }

    private void RequestRefresh()
    {
        if (Volatile.Read(ref _closing) == 0)
            _changes.Writer.TryWrite(true);
    }

    private async Task RefreshLoopAsync()
    {
        var stop = _stop.Token;
        try
        {
            // Returns false once Dispose completes the writer.
            while (await _changes.Reader.WaitToReadAsync(stop).ConfigureAwait(false))
            {
                _changes.Reader.TryRead(out _);
                await Task.Delay(_coalesceDelay, stop).ConfigureAwait(false);
                // Drops a signal that arrived during the delay. For three changes within 100 ms,
                // the first is read, the second fills the slot, the third is dropped, this read
                // removes the second, and refresh runs once.
                _changes.Reader.TryRead(out _);
                if (stop.IsCancellationRequested) break;
                var previous = _refreshOwner;
                _refreshOwner = this;
                try
                {
                    // Refresh exceptions are logged and the loop keeps running.
                    _refresh();
                }
                catch (Exception error)
                {
                    DiagnosticsLogger.Warn("NativeAudioDeviceNotifications",
                        $"Audio catalog change handler failed: {error}");
                }
                finally
                {
                    _refreshOwner = previous;
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    private async Task CompleteAsync(Task watchTask, Task refreshTask)
    {
        try
        {
            await Task.WhenAll(watchTask, refreshTask).ConfigureAwait(false);
        }
        finally
        {
            // The token source is disposed only after both loops have finished with its token.
            _stop.Dispose();
        }
    }

    public void Dispose()
    {
        // Exchange lets only the first Dispose cancel and complete the channel; later calls only
        // wait.
        if (Interlocked.Exchange(ref _closing, 1) == 0)
        {
            _stop.Cancel();
            _changes.Writer.TryComplete();
        }
        if (ReferenceEquals(_refreshOwner, this))
            return;
        // A timeout is only logged; Completion keeps running in the background.
        if (!Completion.Wait(_stopTimeout))
            DiagnosticsLogger.Warn("NativeAudioDeviceNotifications",
                "Audio notification shutdown timed out; workers and native callback ownership remain retained until physical completion.");
    }
}
