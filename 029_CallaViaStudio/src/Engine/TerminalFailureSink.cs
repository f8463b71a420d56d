/*
 * Holds at most one terminal-failure handler for a named channel and forwards failures to it,
 * logging any exception the handler throws instead of propagating it. Set and Clear use
 * compare-and-exchange, and Notify takes a volatile snapshot, so the three may run concurrently.
 */
using System.Threading;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine;

/// <summary>
/// Publishes a terminal lifecycle event without letting callback failures escape into the
/// engine or renderer thread that detected the failure.
/// </summary>
internal sealed class TerminalFailureSink
{
    private readonly string _channel;
    private Action<int, Exception>? _handler;

    internal TerminalFailureSink(string channel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        _channel = channel;
    }

    internal void Set(Action<int, Exception> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Assignment succeeds only when the slot is empty. Setting the same handler a second time
        // also throws.
        if (Interlocked.CompareExchange(ref _handler, handler, comparand: null) is not null)
        {
            throw new InvalidOperationException(
                $"{_channel} lifecycle sink is already assigned.");
        }
    }

    internal bool Clear(Action<int, Exception> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Clears only if the given handler is the current one; the result is false if the slot is
        // empty or holds another handler.
        return Interlocked.CompareExchange(ref _handler, value: null, comparand: handler) ==
            handler;
    }

    internal void Notify(int outputId, Exception?
        failure)
    {
        // Output ids must be positive, so an id of 0 throws here.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputId);
        ArgumentNullException.ThrowIfNull(failure);
        // The snapshot is what gets invoked, even if Clear runs between this read and the call.
        var handler = Volatile.Read(ref _handler);
        if (handler is null) return;
        try
        {
            handler(outputId, failure);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(
                nameof(TerminalFailureSink),
                $"{_channel} lifecycle sink failed for output id={outputId}: {ex}");
        }
    }
}
