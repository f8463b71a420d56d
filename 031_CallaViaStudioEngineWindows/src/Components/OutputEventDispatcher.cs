/*
 * Queues subscriber callbacks into lanes, keyed by delegate plus a lifecycle flag, and drains each
 * lane on the thread pool with one worker at a time. Each subscriber therefore sees its
 * notifications in posting order, while different subscribers can run concurrently. Closing drops
 * queued feedback but lets lifecycle lanes finish, and waits for them. Thread-static markers
 * record which lane the current thread is running, so waits issued from inside a callback skip or
 * report their own lane instead of blocking on it.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Output-lifetime ordered notification lanes. Subscribers are throttled mailbox observers;
/// callbacks must not rejoin a Compositor lock, D3D context, or encoder owner.
/// </summary>
internal sealed class OutputEventDispatcher
{
    private readonly object _gate = new();
    private readonly Dictionary<LaneKey, SubscriberLane> _lanes = new();
    /// <summary>
    /// Set only while DrainLane runs a callback on this thread, and restored afterwards.
    /// </summary>
    [ThreadStatic] private static OutputEventDispatcher? s_currentDispatcher;
    [ThreadStatic] private static SubscriberLane? s_currentLane;
    private bool _closed;

    /// <summary>
    /// Stream feedback is not a lifecycle record. Pending feedback is discarded once the
    /// dispatcher closes.
    /// </summary>
    internal void Post<T>(Action<T>? subscribers, T value, string component, string channel)
    {
        PostCore(subscribers, value, component, channel, isLifecycle: false);
    }

    /// <summary>Lifecycle records retain per-subscriber ordering and are never silently replaced.</summary>
    internal void PostLifecycle<T>(Action<T>? handler, T value, string component, string channel)
    {
        PostCore(handler, value, component, channel, isLifecycle: true);
    }

    private void PostCore<T>(
        Action<T>? subscribers,
        T value,
        string component,
        string channel,
        bool isLifecycle)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(component);
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        if (subscribers is null)
        {
            return;
        }
        // Splitting a multicast delegate gives each handler its own lane. Equal delegates (same
        // target and method) share one lane.
        Delegate[] delegates = subscribers.GetInvocationList();

        lock (_gate)
        {
            // After closing, every post is dropped silently, lifecycle ones included.
            if (_closed)
            {
                return;
            }
            foreach (Delegate subscriberDelegate in delegates)
            {
                var key = new LaneKey(subscriberDelegate, isLifecycle);
                if (!_lanes.TryGetValue(key, out SubscriberLane? lane))
                {
                    lane = new SubscriberLane(key);
                    _lanes.Add(key, lane);
                }
                Action<T> typedSubscriber = (Action<T>)subscriberDelegate;
                // The closure captures value, so each queued notification keeps the value it was
                // posted with.
                lane.Notifications.Enqueue(new SubscriberNotification(
                    () => typedSubscriber(value),
                    component,
                    channel));
            }

            // Workers start only after all notifications are enqueued. IsRunning, read and written
            // under _gate, keeps each lane to one worker, which is what preserves order.
            foreach (Delegate subscriberDelegate in delegates)
            {
                SubscriberLane lane = _lanes[new LaneKey(subscriberDelegate, isLifecycle)];
                if (!lane.IsRunning)
                {
                    lane.IsRunning = true;
                    // A static lambda with tuple state avoids a capture. The unsafe variant does
                    // not flow the execution context to the callback.
                    ThreadPool.UnsafeQueueUserWorkItem(
                        static state => state.Dispatcher.DrainLane(state.Lane),
                        (Dispatcher: this, Lane: lane),
                        preferLocal: false);
                }
            }
        }
    }

    internal void CloseAndDrain()
    {
        lock (_gate)
        {
            _closed = true;
            foreach (SubscriberLane lane in _lanes.Values)
            {
                // Feedback is not lifecycle state. Track end discards pending telemetry;
                // Close/Error batches remain until their lane records their callback.
                if (!lane.Key.IsLifecycle)
                {
                    // Clearing only feedback lanes leaves queued lifecycle notifications to be
                    // delivered.
                    lane.Notifications.Clear();
                }
            }

            // When called from a callback of this dispatcher, its own lane is excluded. That lane
            // cannot finish until the callback returns, so waiting on it would never end.
            SubscriberLane? excludedLane = ReferenceEquals(s_currentDispatcher, this)
                ? s_currentLane
                : null;
            while (HasRunningLifecycleLaneOtherThan(excludedLane))
            {
                // Monitor.Wait releases _gate until DrainLane pulses after a lane stops.
                Monitor.Wait(_gate);
            }
        }
    }

    /// <summary>
    /// Removes both queued and future notifications for one subscriber and waits until its queue
    /// is free. This is network generation revocation, not ordinary UI-handler detachment.
    /// </summary>
    internal bool RemoveAndDrain<T>(Action<T> subscriber)
    {
        ArgumentNullException.ThrowIfNull(subscriber);
        lock (_gate)
        {
            // Only the feedback lane is touched; a lifecycle lane for the same subscriber keeps
            // running. true means no lane existed or it has stopped.
            var key = new LaneKey(subscriber, IsLifecycle: false);
            if (!_lanes.TryGetValue(key, out SubscriberLane? lane))
            {
                return true;
            }
            lane.Notifications.Clear();

            if (ReferenceEquals(s_currentDispatcher, this)
                && ReferenceEquals(s_currentLane, lane))
            {
                // When called from this lane's own callback, the queue is already cleared but
                // waiting would block forever, so false is returned.
                return false;
            }

            while (lane.IsRunning)
            {
                Monitor.Wait(_gate);
            }
            return true;
        }
    }

    internal bool IsCurrentCallbackThread() => ReferenceEquals(s_currentDispatcher, this);

    private bool HasRunningLifecycleLaneOtherThan(SubscriberLane? excludedLane)
    {
        foreach (SubscriberLane lane in _lanes.Values)
        {
            if (lane.Key.IsLifecycle
                && lane.IsRunning
                && !ReferenceEquals(lane, excludedLane))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each item is dequeued under _gate but invoked outside it, so callbacks can post without
    /// deadlocking. When the queue is empty, or a feedback lane finds the dispatcher closed, the
    /// lane is marked stopped and removed, and waiters are woken. A later post creates a fresh
    /// lane.
    /// </summary>
    private void DrainLane(SubscriberLane lane)
    {
        while (true)
        {
            SubscriberNotification notification;
            lock (_gate)
            {
                if ((_closed && !lane.Key.IsLifecycle)
                    || !lane.Notifications.TryDequeue(out notification!))
                {
                    lane.IsRunning = false;
                    _lanes.Remove(lane.Key);
                    Monitor.PulseAll(_gate);
                    break;
                }
            }

            OutputEventDispatcher? previousDispatcher = s_currentDispatcher;
            SubscriberLane? previousLane = s_currentLane;
            s_currentDispatcher = this;
            s_currentLane = lane;
            try
            {
                notification.Callback();
            }
            catch (Exception ex)
            {
                // A throwing subscriber is logged and the lane moves on to its next notification.
                DiagnosticsLogger.Error(notification.Component, $"{notification.Channel} subscriber failed: {ex}");
            }
            finally
            {
                s_currentLane = previousLane;
                s_currentDispatcher = previousDispatcher;
            }
        }
    }

    /// <summary>
    /// Record-struct equality compares both the delegate and the flag, so feedback and lifecycle
    /// posts to one handler use separate lanes.
    /// </summary>
    private readonly record struct LaneKey(Delegate Subscriber, bool IsLifecycle);
    private sealed class SubscriberLane
    {
        public SubscriberLane(LaneKey key)
        {
            Key = key;
            Notifications = new Queue<SubscriberNotification>();
        }
        internal LaneKey Key { get; }
        internal Queue<SubscriberNotification> Notifications { get; }
        internal bool IsRunning { get; set; }
    }

    private sealed record SubscriberNotification(
        Action Callback,
        string Component,
        string Channel);
}
