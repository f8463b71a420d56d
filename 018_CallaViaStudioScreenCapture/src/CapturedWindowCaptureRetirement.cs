/*
 * Retires one capture session in a fixed order. Start closes callback admission on the token, and
 * a background continuation then waits for callbacks already admitted to exit. It runs the release
 * delegate at most once and completes Completion with success or with the collected failures.
 * DrainWaitEnrolled signals that the drain wait is set up, and NativeReleaseStarted flips just
 * before the release delegate runs. ObserveCompletionAsync waits with a timeout and reports a
 * still-pending retirement without giving up the wait.
 */
using CallaVia.Studio.Core;

namespace CallaVia.Studio.ScreenCapture;

// Only callbacks admitted to the exact earlier token are drained before that
// token's native release delegate runs.
internal sealed class CapturedWindowCaptureRetirement
{
    private readonly CapturedWindowCaptureSessionToken _token;
    private readonly TaskCompletionSource _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    // Published once the drain wait has been started.
    private readonly TaskCompletionSource _drainWaitEnrolled = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cleared after the release delegate has run, so this object no longer references the delegate
    /// or what it captures.
    /// </summary>
    private Action? _release;
    private int _started;
    private int _nativeReleaseStarted;

    internal CapturedWindowCaptureRetirement(
        CapturedWindowCaptureSessionToken token,
        Action release)
    {
        _token = token ?? throw new ArgumentNullException(nameof(token));
        _release = release ?? throw new ArgumentNullException(nameof(release));
    }

    internal Task Completion => _completion.Task;
    internal Task DrainWaitEnrolled => _drainWaitEnrolled.Task;
    internal bool NativeReleaseStarted
        => Volatile.Read(ref _nativeReleaseStarted) != 0;

    internal async Task ObserveCompletionAsync(
        TimeSpan timeout,
        Action reportPending)
    {
        ArgumentNullException.ThrowIfNull(reportPending);
        try
        {
            await Completion.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Exception? reportingFailure = null;
            // The completion may have finished between the timeout and this check, so only a
            // retirement that is still pending is reported.
            if (!Completion.IsCompleted)
            {
                try
                {
                    reportPending();
                }
                catch (Exception exception)
                {
                    reportingFailure = exception;
                }
            }

            try
            {
                // After reporting, the wait continues with no timeout. A completion fault
                // propagates alone, unless reporting also failed, in which case both are
                // aggregated.
                await Completion.ConfigureAwait(false);
            }
            catch (Exception exception) when (reportingFailure is not null)
            {
                throw new AggregateException(reportingFailure, exception);
            }

            if (reportingFailure is not null)
            {
                throw reportingFailure;
            }
        }
    }

    internal void Start(Exception? admissionFailure = null)
    {
        // Only the first call proceeds; later calls return at once, and their admissionFailure
        // argument is ignored.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        var failure = admissionFailure;

        // The native release cannot start until admission is closed and every
        // callback that won before that close exits.
        try
        {
            _token.CloseCallbackAdmission();
        }
        catch (Exception exception)
        {
            failure = Combine(failure, exception);
        }

        // Not awaited: Completion carries the outcome.
        _ = CompleteAsync(failure);
    }

    private async Task CompleteAsync(Exception? failure)
    {
        // Forces the rest to run asynchronously, so Start returns to its caller before the drain
        // wait or the release delegate executes.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        // Drain only the callbacks admitted before close.
        var drained = ReleaseAfterCallbackDrainAsync();

        _drainWaitEnrolled.TrySetResult();
        try
        {
            await drained.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = Combine(failure, exception);
        }

        if (failure is not null)
        {
            try
            {
                NativeResourceQuarantine.RetainDeferredNotification(
                    this,
                    failure,
                    "wgc-session-retirement");
            }
            catch (Exception exception)
            {
                failure = new AggregateException(failure, exception);
            }

            _completion.TrySetException(failure);
            // Reading Exception marks the faulted task as observed, so an unawaited Completion
            // does not raise an unobserved-task exception.
            _ = _completion.Task.Exception;
        }
        else
        {
            _completion.TrySetResult();
        }
    }

    private async Task ReleaseAfterCallbackDrainAsync()
    {
        await _token.CallbacksDrained.ConfigureAwait(false);
        // If the release delegate throws, the drain task faults and CompleteAsync folds that
        // exception into the failure.
        Volatile.Write(ref _nativeReleaseStarted, 1);
        _release!();
        _release = null;
    }

    private static Exception Combine(Exception? first, Exception second)
        => first is null ? second : new AggregateException(first, second);
}
