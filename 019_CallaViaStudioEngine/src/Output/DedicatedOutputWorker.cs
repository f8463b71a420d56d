/*
 * Runs a delegate on its own background thread and returns a task that completes only after the
 * body has finished and the thread has been joined. While the body runs, a thread-static field
 * holds the delegate's target, so code called from the body can check whether it is running on
 * that object's worker. An exception from the body, or an interrupted join, comes back through the
 * task rather than killing the thread.
 */
using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Engine.Output;

internal static class DedicatedOutputWorker
{
    [ThreadStatic]
    private static object? s_executionOwner;

    internal static bool IsCurrentThreadExecuting(object owner)
        => ReferenceEquals(s_executionOwner, owner);

    /// <summary>
    /// The task rethrows the body's exception; if the join was also interrupted, the task throws an
    /// AggregateException holding both.
    /// </summary>
    internal static Task Start(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Continuations must run asynchronously. Otherwise JoinAsync could resume inline on the
        // worker thread inside the finally block and call Join on that same thread, blocking
        // forever.
        var bodyExited = new TaskCompletionSource<Exception?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // For a static lambda or method group the target is null, so IsCurrentThreadExecuting
            // returns false for any non-null owner.
            s_executionOwner = action.Target;
            Exception? capturedException = null;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                capturedException = ex;
            }
            finally
            {
                // The owner is cleared before the completion is signalled, so the thread no longer
                // reports itself as executing once waiters resume.
                s_executionOwner = null;
                bodyExited.TrySetResult(capturedException);
            }
        })
        {
            // As a background thread it does not keep the process alive on shutdown.
            IsBackground = true
        };
        thread.Start();
        return JoinAsync(thread, bodyExited.Task);
    }

    private static async Task JoinAsync(Thread thread, Task<Exception?> bodyExited)
    {
        var failure = await bodyExited.ConfigureAwait(false);
        Exception? joinInterruption = null;
        while (true)
        {
            try
            {
                thread.Join();
                break;
            }
            catch (ThreadInterruptedException ex)
            {
                // Continue until the physical owner has exited. Any body failure
                // remains primary; join interruption is preserved as secondary.
                joinInterruption ??= ex;
            }
        }

        var completionFailure = Combine(failure, joinInterruption);
        if (completionFailure != null)
            ExceptionDispatchInfo.Capture(completionFailure).Throw();
    }

    private static Exception? Combine(Exception? primary, Exception? secondary)
        => primary is null
            ? secondary
            : secondary is null
                ? primary
                : new AggregateException(
                    "Output worker failed with additional physical-join or diagnostic errors.",
                    primary,
                    secondary);
}
