/*
 * Turns a stream of NV12 readback statuses into at most one terminal exception per tracker. Ready
 * clears the map-failure streak and NotReady leaves it unchanged. DeviceUnavailable or an unknown
 * status ends tracking at once, while MapFailed ends it after three in a row. Once the exception
 * has been returned, every later Observe returns null. The epoch wrapper starts a new tracker
 * whenever consumers reappear or their epoch changes, so counts and the latch never carry across
 * epochs.
 */
using System.Threading;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

public sealed class Nv12ReadbackFailureTracker
{
    public const int MaxConsecutiveMapFailures = 3;

    private readonly string _context;
    private int _consecutiveMapFailures;
    private int _terminalSignaled;

    public Nv12ReadbackFailureTracker(string? context)
    {
        _context = string.IsNullOrWhiteSpace(context) ? "NV12 readback" : context;
    }

    public Exception? Observe(Nv12ReadbackStatus status)
    {
        if (Volatile.Read(ref _terminalSignaled) != 0) return null;

        switch (status)
        {
            case Nv12ReadbackStatus.Ready:
                _consecutiveMapFailures = 0;
                return null;
            case Nv12ReadbackStatus.NotReady:
                return null;
            case Nv12ReadbackStatus.DeviceUnavailable:
                return SignalTerminal(
                    _context + ": DeviceUnavailable — NV12 resources are no longer usable.");
            case Nv12ReadbackStatus.MapFailed:
                // NotReady does not reset the streak, so the sequence MapFailed, MapFailed,
                // NotReady, MapFailed returns the exception on the last call.
                var failures = ++_consecutiveMapFailures;
                if (failures < MaxConsecutiveMapFailures) return null;
                return SignalTerminal(
                    $"{_context}: MapFailed {failures} consecutive times; output cannot make video progress.");
            default:
                return SignalTerminal($"{_context}: unsupported readback status {status}.");
        }
    }

    private Exception? SignalTerminal(string message)
    {
        // Interlocked.Exchange lets exactly one caller set the latch and receive the exception.
        if (Interlocked.Exchange(ref _terminalSignaled, 1) != 0) return null;
        return new InvalidOperationException(message);
    }
}

public sealed class ConsumerEpochNv12ReadbackFailureTracker
{
    private readonly string _context;
    private Nv12ReadbackFailureTracker? _tracker;
    private long _consumerEpoch;
    private bool _hasConsumers;

    public ConsumerEpochNv12ReadbackFailureTracker(string? context)
    {
        _context = string.IsNullOrWhiteSpace(context) ? "NV12 readback" : context;
    }

    public Exception? Observe(long consumerEpoch, bool hasConsumers, Nv12ReadbackStatus status)
    {
        // With no consumers, statuses are ignored and the tracker is dropped, so failures from an
        // idle period never count.
        if (!hasConsumers)
        {
            _tracker = null;
            _consumerEpoch = consumerEpoch;
            _hasConsumers = false;
            return null;
        }

        if (!_hasConsumers || _tracker is null || _consumerEpoch != consumerEpoch)
        {
            _consumerEpoch = consumerEpoch;
            _hasConsumers = true;
            _tracker = new Nv12ReadbackFailureTracker($"{_context} consumer epoch {consumerEpoch}");
        }
        return _tracker.Observe(status);
    }
}
