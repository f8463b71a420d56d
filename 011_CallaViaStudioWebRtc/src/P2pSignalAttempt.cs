/*
 * Wraps one signalling ClientWebSocket with its own cancellation source linked to the outer
 * lifetime. A one-shot ten-second timer closes the attempt unless MarkReady is called first, and
 * the recorded times of readiness and closing let WasStable report whether it stayed ready for at
 * least thirty seconds. CloseAdmission marks the attempt closed and cancels its token once;
 * Dispose releases the timer, socket and token source.
 */
using global::System.Net.WebSockets;

namespace CallaVia.Studio.WebRtc;

/// <summary>Owns one candidate signal WebSocket plus its ready timer and stability clock.</summary>
internal sealed class P2pSignalAttempt : IDisposable
{
    private readonly CancellationTokenSource _lifetime;
    private readonly Lock _gate = new();
    private readonly ITimer _readyTimer;
    private readonly TimeProvider _clock;
    private Task? _cancellation;
    private long? _readyAt;
    private long? _closedAt;
    private int _closed;

    internal P2pSignalAttempt(CancellationToken lifetime, TimeProvider clock)
    {
        _clock = clock;
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        Token = _lifetime.Token;
        Socket = new ClientWebSocket();
        ITimer? timer = null;
        try
        {
            Socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            Socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(10);
            // The timer is created disarmed and started on the next line, so _readyTimer is
            // assigned before its callback can run.
            _readyTimer = timer = clock.CreateTimer(state => ((P2pSignalAttempt)state!).OnReadyTimeout(), this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _readyTimer.Change(TimeSpan.FromSeconds(10), Timeout.InfiniteTimeSpan);
        }
        catch
        {
            using (_gate.EnterScope())
            {
                Volatile.Write(ref _closed, 1);
            }
            timer?.Dispose();
            Socket.Dispose();
            _lifetime.Dispose();
            throw;
        }
    }

    internal CancellationToken Token { get; }
    internal ClientWebSocket Socket { get; }
    internal bool IsClosed => Volatile.Read(ref _closed) != 0;
    internal bool WasReady { get { using (_gate.EnterScope()) { return _readyAt != null; } } }
    internal bool WasStable
    {
        // Ready at t and closed at t+45 s gives true; closed at t+20 s gives false. An open
        // attempt is measured against the current time, and one never ready is never stable.
        get { using (_gate.EnterScope()) { return _readyAt is { } readyAt && _clock.GetElapsedTime(readyAt, _closedAt ?? _clock.GetTimestamp()) >= TimeSpan.FromSeconds(30); } }
    }

    internal void MarkReady()
    {
        using (_gate.EnterScope())
        {
            if (_closed != 0 || _readyAt != null)
            {
                return;
            }
            // Only the first call before close records readiness, and it disarms the timeout.
            _readyAt = _clock.GetTimestamp();
            _readyTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    internal Task CloseAdmission()
    {
        using (_gate.EnterScope())
        {
            Volatile.Write(ref _closed, 1);
            // The first close time is kept so later calls do not stretch the stability window;
            // every call returns the same cancellation task.
            _closedAt ??= _clock.GetTimestamp();
            return _cancellation ??= _lifetime.CancelAsync();
        }
    }

    private void OnReadyTimeout()
    {
        using (_gate.EnterScope())
        {
            if (_closed == 0 && _readyAt == null)
            {
                // CloseAdmission enters _gate again on the same thread, which Lock allows.
                CloseAdmission();
            }
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            // Marked closed under the lock, so a later MarkReady or timeout callback sees it and
            // does nothing.
            Volatile.Write(ref _closed, 1);
        }
        _readyTimer.Dispose();
        Socket.Dispose();
        _lifetime.Dispose();
    }
}
