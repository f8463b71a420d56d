/*
 * Lets callers wait a bounded time for a terminal task without taking part in it. The single
 * method checks its arguments and returns early if the owner is already cancelled or the terminal
 * task has already finished. Otherwise it claims one of a limited number of shared slots in
 * `_active` and waits with a timeout that both tokens can cut short. It then maps a timeout or an
 * owner shutdown to an outcome and releases the slot.
 */
namespace CallaVia.Studio.Services.Mcp;

/// <summary>
/// Bounds a status-only wait. The terminal task retains read/stop ownership:
/// cancelling or timing out this wait must never stop or reserve recording work.
/// </summary>
internal sealed class McpRecordingStatusWaiter
{
    internal const int MaximumWaitMs = 10_000;
    internal const int MaximumWaiters = 8;

    private int _active;
    internal int Active => Volatile.Read(ref _active);

    internal async Task<McpRecordingStatusWaitOutcome> WaitAsync(
        Task terminal,
        int waitMs,
        CancellationToken request,
        CancellationToken owner)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentOutOfRangeException.ThrowIfLessThan(waitMs, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(waitMs, MaximumWaitMs);
        request.ThrowIfCancellationRequested();
        // An owner shutdown is reported as an outcome, while a cancelled request throws on the
        // line above.
        if (owner.IsCancellationRequested) return McpRecordingStatusWaitOutcome.OwnerClosed;
        if (terminal.IsCompleted)
        {
            // Awaiting the finished task rethrows its fault or cancellation rather than reporting
            // Completed.
            await terminal.ConfigureAwait(false);
            return McpRecordingStatusWaitOutcome.Completed;
        }

        while (true)
        {
            int active = Volatile.Read(ref _active);
            if (active >= MaximumWaiters) return McpRecordingStatusWaitOutcome.Busy;
            // If another waiter changed the count between the read and the exchange, the loop
            // re-reads, so the count cannot pass MaximumWaiters.
            if (Interlocked.CompareExchange(ref _active, active + 1, active) != active) continue;
            break;
        }
        // The finally block releases the slot on every path after a successful claim, including
        // exceptions that propagate.
        try
        {
            using CancellationTokenSource cancellation =
                CancellationTokenSource.CreateLinkedTokenSource(request, owner);
            // The timeout and the linked token end only this wait; the terminal task keeps
            // running.
            await terminal.WaitAsync(TimeSpan.FromMilliseconds(waitMs), cancellation.Token)
                .ConfigureAwait(false);
            return McpRecordingStatusWaitOutcome.Completed;
        }
        catch (TimeoutException)
        {
            return McpRecordingStatusWaitOutcome.TimedOut;
        }
        catch (OperationCanceledException) when (!request.IsCancellationRequested &&
            owner.IsCancellationRequested)
        {
            return McpRecordingStatusWaitOutcome.OwnerClosed;
        }
        finally { Interlocked.Decrement(ref _active); }
    }
}
