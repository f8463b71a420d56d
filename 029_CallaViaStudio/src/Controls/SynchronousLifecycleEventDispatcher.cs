/*
 * Runs every entry of a multicast delegate in order, letting later subscribers run even after
 * earlier ones throw, and afterwards reports one failure as itself or two or more together in an
 * AggregateException whose message names the channel.
 */
namespace CallaVia.Studio.Controls;

internal static class SynchronousLifecycleEventDispatcher
{
    internal static void InvokeAll(Action? subscribers, string channel) =>
        InvokeAllCore(
            subscribers,
            static subscriber => ((Action)subscriber)(),
            channel);

    internal static void InvokeAll<T>(Action<T>? subscribers, T value, string channel) =>
        InvokeAllCore(
            subscribers,
            subscriber => ((Action<T>)subscriber)(value),
            channel);

    private static void InvokeAllCore(
        Delegate? subscribers,
        Action<Delegate> invoke,
        string channel)
    {
        ArgumentNullException.ThrowIfNull(invoke);
        // The channel is checked before the null-subscriber shortcut, so a blank channel throws
        // even when nobody is subscribed.
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);

        if (subscribers is null)
            return;

        Exception? firstException = null;
        List<Exception>? failures = null;

        foreach (Delegate subscriber in subscribers.GetInvocationList())
        {
            try
            {
                // Delegate.GetInvocationList() may expose the same delegate
                // multiple times. Each entry still represents a duplicate
                // InvokeAll registration; delegate equality is intentionally
                // not used as an idempotency key.
                invoke(subscriber);
            }
            catch (Exception exception)
            {
                if (firstException is null)
                {
                    firstException = exception;
                    continue;
                }

                // The list is created only on the second failure, seeded with the first, so the
                // aggregate keeps invocation order; three throwing subscribers yield three inner
                // exceptions.
                failures ??= [firstException];
                failures.Add(exception);
            }
        }

        if (failures is not null)
        {
            throw new AggregateException(
                channel + " encountered multiple subscriber failures.",
                failures);
        }

        // A lone failure is rethrown unwrapped, keeping its original stack trace.
        if (firstException is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstException).Throw();
    }
}
