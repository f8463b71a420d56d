/*
 * Delivers multicast event notifications on the thread pool through one FIFO queue per subscriber
 * delegate. Post splits the delegate into its invocation list and, under one lock, enqueues a
 * callback for each subscriber and schedules a drain for any lane that is not already draining.
 * Each drain dequeues under the lock, runs the callback outside it and logs exceptions, so one
 * subscriber's slowness or failure never stalls another; an emptied lane is removed. Close drops
 * queued work and ignores later posts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine;

/// <summary>
/// Serial observer queues keyed by subscriber delegate. Slow or faulting
/// observers neither block producers nor receive later notifications out of
/// order; independent observers stay independent. Close discards undelivered
/// notifications.
/// </summary>
internal sealed class ObserverEventDispatcher
{
    private sealed class SubscriberLane
    {
        public SubscriberLane(Delegate subscriber)
        {
            Subscriber = subscriber;
            Notifications = new Queue<SubscriberNotification>();
        }

        internal Delegate Subscriber { get; }
        internal Queue<SubscriberNotification> Notifications { get; }
        /// <summary>
        /// True while a drain is scheduled or running for this lane; changed only under _gate,
        /// which keeps at most one drain per lane and so in-order delivery.
        /// </summary>
        internal bool IsRunning { get; set; }
    }

    private sealed record SubscriberNotification(Action Callback, string Channel);

    private readonly string _component;

    private bool _closed;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by Delegate equality (same target and method), so equal delegates share a lane; lanes
    /// exist only while they have pending work.
    /// </summary>
    private readonly Dictionary<Delegate, SubscriberLane> _lanes = [];

    internal ObserverEventDispatcher(string component)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(component);
        _component = component;
    }

    internal void Post(Action subscribers, string channel)
        => PostCore(subscribers, static subscriber => () => ((Action)subscriber)(), channel);

    /// <summary>
    /// The value is captured once and shared by every subscriber's callback.
    /// </summary>
    internal void Post<T>(Action<T> subscribers, T value, string channel)
        => PostCore(
            subscribers,
            subscriber => () => ((Action<T>)subscriber)(value),
            channel);

    internal void Post<T1, T2>(Action<T1, T2> subscribers, T1 value1, T2 value2, string channel)
        => PostCore(
            subscribers,
            subscriber => () => ((Action<T1, T2>)subscriber)(value1, value2),
            channel);

    private void PostCore(Delegate subscribers, Func<Delegate, Action> createCallback, string channel)
    {
        ArgumentNullException.ThrowIfNull(createCallback);
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        if (subscribers is null) return;
        Delegate[] invocationList = subscribers.GetInvocationList();
        lock (_gate)
        {
            if (_closed) return;
            foreach (Delegate subscriber in invocationList)
            {
                // A handler subscribed twice appears twice in the invocation list and gets two
                // queued callbacks on one lane, but the second pass below schedules only one drain
                // for it.
                if (!_lanes.TryGetValue(subscriber, out SubscriberLane lane))
                {
                    lane = new SubscriberLane(subscriber);
                    _lanes.Add(subscriber, lane);
                }
                lane.Notifications.Enqueue(
                    new SubscriberNotification(
                        createCallback(subscriber),
                        channel));
            }
            foreach (Delegate subscriber in invocationList)
            {
                SubscriberLane lane = _lanes[subscriber];
                if (lane.IsRunning) continue;
                lane.IsRunning = true;
                // The tuple state avoids a closure; the unsafe variant does not flow the poster's
                // ExecutionContext.
                ThreadPool.UnsafeQueueUserWorkItem(static state =>
                    state.Dispatcher.DrainLane(state.Lane), (Dispatcher: this, Lane: lane),
                    preferLocal: false);
            }
        }
    }

    internal void Close()
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            foreach (SubscriberLane lane in _lanes.Values)
                lane.Notifications.Clear();
        }
    }

    private void DrainLane(SubscriberLane lane)
    {
        while (true)
        {
            if (!TryDequeue(lane, out SubscriberNotification notification)) return;
            Invoke(notification);
        }
    }

    private bool TryDequeue(SubscriberLane lane, out SubscriberNotification notification)
    {
        lock (_gate)
        {
            // Once closed, a drain stops even if a callback is still queued.
            if (!_closed &&
                lane.Notifications.TryDequeue(out notification))
            {
                return true;
            }
            // Clearing the flag under the publication lock is the linearization
            // point for drain exit; a concurrent post either queues before
            // close or schedules a fresh drain after the lane is idle.
            lane.IsRunning = false;
            _lanes.Remove(lane.Subscriber);
        }
        notification = null;
        return false;
    }

    private void Invoke(SubscriberNotification notification)
    {
        // Exceptions are logged and swallowed so the drain loop continues to the subscriber's next
        // notification.
        try { notification.Callback(); }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(
                _component,
                $"{notification.Channel} subscriber failed: {ex}");
        }
    }
}
