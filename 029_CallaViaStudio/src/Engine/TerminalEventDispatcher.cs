/*
 * Delivers a terminal failure for an output to each delegate in a multicast callback, logging any
 * delegate that throws so the others still run. Notify invokes them in sequence on the caller's
 * thread. NotifyObservers queues each one as its own thread-pool work item, so the caller does not
 * wait and the order of delivery is not fixed.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine;

/// <summary>
/// Notifies synchronous terminal failure callbacks with per-subscriber isolation.
/// </summary>
internal static class TerminalEventDispatcher
{
    internal static void Notify(
        Action<int, Exception>? subscribers,
        int outputId,
        Exception failure,
        string channel)
    {
        ArgumentNullException.ThrowIfNull(failure);
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        // A null subscriber list is a no-op, but only after the failure and channel arguments have
        // passed validation.
        if (subscribers is null) return;

        // Walking the invocation list gives each delegate its own try block. A plain multicast
        // call would stop at the first exception.
        foreach (var subscriber in subscribers.GetInvocationList())
        {
            try
            {
                ((Action<int, Exception>)subscriber).Invoke(outputId, failure);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(
                    "TerminalEventDispatcher",
                    $"{channel} subscriber failed for output id={outputId}: {ex}");
            }
        }
    }

    internal static void NotifyObservers(
        Action<int, Exception>? subscribers,
        int outputId,
        Exception failure,
        string channel)
    {
        ArgumentNullException.ThrowIfNull(failure);
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        if (subscribers is null) return;

        foreach (var subscriber in subscribers.GetInvocationList())
        {
            // The static lambda captures nothing; all its state travels in the
            // ObserverNotification record. The unsafe variant does not flow the execution context,
            // and preferLocal false sends the item to the global queue.
            ThreadPool.UnsafeQueueUserWorkItem(
                static notification =>
                {
                    DeliverObserver(notification);
                },
                new ObserverNotification((Action<int, Exception>)subscriber, outputId, failure, channel),
                preferLocal: false);
        }
    }

    private static void DeliverObserver(ObserverNotification notification)
    {
        try
        {
            notification.Subscriber(notification.OutputId, notification.Failure);
        }
        catch (Exception ex)
        {
            // This runs on a pool thread, so logging is the only place an observer's exception
            // ends up.
            DiagnosticsLogger.Error(
                "TerminalEventDispatcher",
                $"{notification.Channel} observer failed for output id={notification.OutputId}: {ex}");
        }
    }

    private sealed record ObserverNotification(
        Action<int, Exception> Subscriber,
        int OutputId,
        Exception Failure,
        string Channel);
}
