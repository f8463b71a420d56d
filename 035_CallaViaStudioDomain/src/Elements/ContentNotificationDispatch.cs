/*
 * Runs every handler of a multicast delegate in turn, catching each exception so that later
 * handlers still run. Failures are reported only after the whole list has been called. Publish
 * creates a fresh dispatch for each call, invokes one delegate and then throws. Callers using the
 * instance methods directly can invoke several delegates before calling ThrowIfFailed once.
 */
using System.ComponentModel;
using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Domain.Elements;

/// Invokes one subscriber kind at a time while sharing its suppression and aggregate-failure logic.
internal struct ContentNotificationDispatch
{
    /// <summary>
    /// The struct carries the failure state, so it must stay in one variable: a copy records into
    /// its own fields, and the original never sees those failures.
    /// </summary>
    private Exception? _firstFailure;
    private List<Exception>? _failures;

    public static void Publish(Action? handlers)
    {
        var dispatch = new ContentNotificationDispatch();
        dispatch.Invoke(handlers);
        dispatch.ThrowIfFailed();
    }

    public static void Publish<TFirst, TSecond>(
        Action<TFirst, TSecond>? handlers,
        TFirst first,
        TSecond second)
    {
        var dispatch = new ContentNotificationDispatch();
        dispatch.Invoke(handlers, first, second);
        dispatch.ThrowIfFailed();
    }

    public void Invoke(Action? handlers)
    {
        foreach (var handler in Delegate.EnumerateInvocationList(handlers))
        {
            try { handler(); }
            catch (Exception error) { Record(error); }
        }
    }

    public void Invoke<TFirst, TSecond>(Action<TFirst, TSecond>? handlers, TFirst first, TSecond second)
    {
        foreach (var handler in Delegate.EnumerateInvocationList(handlers))
        {
            try { handler(first, second); }
            catch (Exception error) { Record(error); }
        }
    }

    /// <summary>
    /// The first failure is kept alone. A second creates the list seeded with the first, so from
    /// then on the list holds every failure in order.
    /// </summary>
    public void Record(Exception error)
    {
        if (_firstFailure is null)
        {
            _firstFailure = error;
            return;
        }

        _failures ??= [_firstFailure];
        _failures.Add(error);
    }

    public void Invoke(PropertyChangedEventHandler? handlers, object sender, PropertyChangedEventArgs args)
    {
        foreach (var handler in Delegate.EnumerateInvocationList(handlers))
        {
            try { handler(sender, args); }
            catch (Exception error) { Record(error); }
        }
    }

    public void Invoke<TEvent>(EventHandler<TEvent>? handlers, object sender, TEvent args)
    {
        foreach (var handler in Delegate.EnumerateInvocationList(handlers))
        {
            try { handler(sender, args); }
            catch (Exception error) { Record(error); }
        }
    }

    public readonly void ThrowIfFailed()
    {
        // Two or more failures throw one AggregateException containing all of them. A single
        // failure is rethrown as itself, with its original stack trace kept.
        if (_failures is not null)
            throw new AggregateException(
                "Content notification encountered multiple subscriber failures.",
                _failures);

        if (_firstFailure is not null)
            ExceptionDispatchInfo.Capture(_firstFailure).Throw();
    }
}
