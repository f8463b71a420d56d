/*
 * Queues key and connection events and delivers them to subscribed handlers in arrival order.
 * Delivery of the queue head waits until a handler for its kind exists. Publish and Add*Handler
 * calls update state under _eventLock; if the head can be delivered and nobody is draining, the
 * calling thread becomes the only drainer. DrainEvents dequeues one event at a time under the lock
 * but invokes handlers outside it, so handlers can publish or subscribe again without deadlocking.
 * Dispose drops handlers and pending events, and every later Add or Publish call returns without
 * effect.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.StreamDeck;

internal sealed class StreamDeckDeviceEventBuffer : IDisposable
{
    private readonly Lock _eventLock = new();
    /// <summary>
    /// Passed as the sender argument to every handler.
    /// </summary>
    private readonly object _sender;
    /// <summary>
    /// A FIFO queue. A head event with no matching handler holds back every event behind it,
    /// including events of the other kind.
    /// </summary>
    private readonly Queue<BufferedEvent> _events = new();
    private EventHandler<StreamDeckKeyStateChangedEventArgs>? _keyHandlers;
    private EventHandler<bool>? _connectionHandlers;
    /// <summary>
    /// True while one thread is inside DrainEvents. Allowing a single drainer is what keeps
    /// delivery in order.
    /// </summary>
    private bool _drainingEvents;
    private bool _disposed;

    private enum BufferedEventKind
    {
        Key,
        Connection
    }

    private readonly record struct BufferedEvent(
        BufferedEventKind Kind,
        int KeyIndex,
        bool State)
    {
        internal static BufferedEvent Key(int keyIndex, bool isPressed) =>
            new(BufferedEventKind.Key, keyIndex, isPressed);

        internal static BufferedEvent Connection(bool connected) =>
            new(BufferedEventKind.Connection, -1, connected);
    }

    internal StreamDeckDeviceEventBuffer(object sender)
    {
        ArgumentNullException.ThrowIfNull(sender);
        _sender = sender;
    }

    internal void AddKeyHandler(EventHandler<StreamDeckKeyStateChangedEventArgs> handler)
    {
        bool drainPendingEvents;
        using (Lock.Scope scope = _eventLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _keyHandlers += handler;
            // Adding a handler can release events that were queued before anyone subscribed.
            drainPendingEvents = CanDrainNextEvent() && !_drainingEvents;
            if (drainPendingEvents)
            {
                _drainingEvents = true;
            }
        }

        // The drain runs after the lock is released because DrainEvents takes the lock again for
        // each event.
        if (drainPendingEvents)
        {
            DrainEvents();
        }
    }

    internal void RemoveKeyHandler(EventHandler<StreamDeckKeyStateChangedEventArgs> handler)
    {
        using (Lock.Scope scope = _eventLock.EnterScope())
        {
            // A handler removed while an event is being delivered can still receive that event,
            // because DrainEvents copied the delegate before invoking it.
            _keyHandlers -= handler;
        }
    }

    internal void AddConnectionHandler(EventHandler<bool> handler)
    {
        bool drainPendingEvents;
        using (Lock.Scope scope = _eventLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _connectionHandlers += handler;
            drainPendingEvents = CanDrainNextEvent() && !_drainingEvents;
            if (drainPendingEvents)
            {
                _drainingEvents = true;
            }
        }

        if (drainPendingEvents)
        {
            DrainEvents();
        }
    }

    internal void RemoveConnectionHandler(EventHandler<bool> handler)
    {
        using (Lock.Scope scope = _eventLock.EnterScope())
        {
            _connectionHandlers -= handler;
        }
    }

    internal void PublishKey(int keyIndex, bool isPressed)
    {
        bool drainEvents;
        using (Lock.Scope scope = _eventLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _events.Enqueue(BufferedEvent.Key(keyIndex, isPressed));
            // If another thread is already draining, this call only enqueues. That drainer picks
            // up the new event on its next pass.
            drainEvents = CanDrainNextEvent() && !_drainingEvents;
            if (drainEvents)
            {
                _drainingEvents = true;
            }
        }

        if (drainEvents)
        {
            DrainEvents();
        }
    }

    internal void PublishConnection(bool connected)
    {
        bool drainEvents;
        using (Lock.Scope scope = _eventLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _events.Enqueue(BufferedEvent.Connection(connected));
            drainEvents = CanDrainNextEvent() && !_drainingEvents;
            if (drainEvents)
            {
                _drainingEvents = true;
            }
        }

        if (drainEvents)
        {
            DrainEvents();
        }
    }

    public void Dispose()
    {
        using (Lock.Scope scope = _eventLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _keyHandlers = null;
            _connectionHandlers = null;
            _events.Clear();
            // A drain already running sees _disposed at its next lock check and stops. An event
            // already handed to handlers still finishes.
            _drainingEvents = false;
        }
    }

    private bool CanDrainNextEvent()
    {
        if (_events.Count == 0)
        {
            return false;
        }

        // Only the head is checked, which keeps events in order across both kinds.
        return _events.Peek().Kind switch
        {
            BufferedEventKind.Key => _keyHandlers is not null,
            BufferedEventKind.Connection => _connectionHandlers is not null,
            _ => false
        };
    }

    private void DrainEvents()
    {
        while (true)
        {
            BufferedEvent nextEvent;
            EventHandler<StreamDeckKeyStateChangedEventArgs>? keyHandlers;
            EventHandler<bool>? connectionHandlers;
            using (Lock.Scope scope = _eventLock.EnterScope())
            {
                // The flag is cleared in the same locked step as the check, so a publisher cannot
                // see _drainingEvents still true after the drainer has decided to stop.
                if (_disposed || !CanDrainNextEvent())
                {
                    _drainingEvents = false;
                    return;
                }

                nextEvent = _events.Dequeue();
                // The delegates are copied under the lock; since delegates are immutable, later
                // Add or Remove calls do not affect this delivery.
                keyHandlers = _keyHandlers;
                connectionHandlers = _connectionHandlers;
            }

            // CanDrainNextEvent confirmed the matching handler was non-null at dequeue time, which
            // the null-forgiving operator in InvokeHandlersSafely relies on.
            if (nextEvent.Kind == BufferedEventKind.Key)
            {
                InvokeHandlersSafely(
                    keyHandlers,
                    new StreamDeckKeyStateChangedEventArgs(nextEvent.KeyIndex, nextEvent.State));
            }
            else
            {
                InvokeHandlersSafely(connectionHandlers, nextEvent.State);
            }
        }
    }

    private void InvokeHandlersSafely<TEventArgs>(
        EventHandler<TEventArgs>? handlers,
        TEventArgs eventArgs)
    {
        // Handlers are invoked one by one, so a handler that throws is logged and the remaining
        // handlers still run.
        foreach (EventHandler<TEventArgs> handler in handlers!.GetInvocationList())
        {
            try
            {
                handler(_sender, eventArgs);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error("StreamDeck", ex);
            }
        }
    }
}
