/*
 * Lets a producer hand one staged frame at a time to a UI consumer. TrySchedule asks the backend
 * to stage a frame, stores the backend and frame as a pending pair under the lock, then dispatches
 * CompleteOnConsumer, which publishes or discards the frame and clears the pair. While a pair is
 * pending, further calls return false and are counted as rejections. CancelPending discards any
 * pending frame and also serves as the rollback when dispatch throws. Backend, predicate and
 * dispatch exceptions go to the failure observer instead of propagating.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// UI-thread-only single-flight publication for a complete camera frame. At most one
/// independently owned frame is outstanding. While an accepted frame awaits consumption,
/// later capture frames are rejected; rejected
/// frames remain owned by the producer and are released immediately. A valid ownership
/// result always schedules its paired consumer callback; after that handoff succeeds,
/// publish/discard disposition is owned by the UI callback.
/// </summary>
internal sealed class PreviewFramePublicationCoordinator<TSource, TFrame, TBackend>
    where TFrame : class
    where TBackend : class, IPreviewFramePublicationBackend<TSource, TFrame>
{
    private readonly Action<Action> _dispatch;
    private readonly Func<TBackend, bool> _canPublish;
    private readonly Action<Exception> _observeFailure;
    private readonly Action _consumerCallback;
    private readonly Lock _lock = new();
    private TBackend? _pendingBackend;
    private TFrame? _pendingFrame;
    private long _singleFlightRejections;

    public PreviewFramePublicationCoordinator(
        Action<Action> dispatch,
        Func<TBackend, bool> canPublish,
        Action<Exception> observeFailure)
    {
        ArgumentNullException.ThrowIfNull(dispatch);
        ArgumentNullException.ThrowIfNull(canPublish);
        ArgumentNullException.ThrowIfNull(observeFailure);
        _dispatch = dispatch;
        _canPublish = canPublish;
        _observeFailure = observeFailure;
        // Converted once so every dispatch passes the same delegate instead of converting the
        // method group on each call.
        _consumerCallback = CompleteOnConsumer;
    }

    public bool TrySchedule(TSource source, TBackend backend)
    {
        ArgumentNullException.ThrowIfNull(backend);
        Exception? failure = null;
        bool accepted = false;
        // TryEnter rather than a blocking enter: if another thread holds the lock while staging,
        // cancelling or completing, the frame is rejected at once instead of waiting.
        if (!_lock.TryEnter())
        {
            ReportSingleFlightRejection();
            return false;
        }

        try
        {
            // A frame still awaiting the consumer fills the single slot, and staging another would
            // overwrite its pending ownership.
            if (_pendingFrame is not null)
            {
                ReportSingleFlightRejection();
                return false;
            }

            try
            {
                accepted = backend.TryStageFrame(source, out TFrame? acceptedFrame);
                if (accepted)
                {
                    // Acceptance without a frame is treated as a failure and nothing is stored, so
                    // the pending pair is either fully set or fully null.
                    if (acceptedFrame is null)
                    {
                        failure = new InvalidOperationException(
                            "Preview backend accepted a frame without returning staged ownership.");
                        accepted = false;
                    }
                    else
                    {
                        _pendingBackend = backend;
                        _pendingFrame = acceptedFrame;
                    }
                }
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        }
        finally
        {
            _lock.Exit();
        }

        // Failures are reported only after the lock is released, so the observer never runs while
        // the lock is held.
        if (failure is not null)
        {
            ObserveFailure(failure);
        }
        if (!accepted)
        {
            return false;
        }

        try
        {
            // The pending pair is already stored, so the callback still finds it even if dispatch
            // runs it synchronously.
            _dispatch(_consumerCallback);
            return true;
        }
        catch (Exception exception)
        {
            // The callback never received ownership, so rollback is exactly-once here.
            CancelPending();
            ObserveFailure(exception);
            return false;
        }
    }

    public void CancelPending()
    {
        Exception? failure = null;
        using (Lock.Scope _ = _lock.EnterScope())
        {
            if (_pendingBackend is null || _pendingFrame is null)
            {
                return;
            }
            try
            {
                _pendingBackend.DiscardStagedFrame(_pendingFrame);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                _pendingBackend = null;
                _pendingFrame = null;
            }
        }
        if (failure is not null)
        {
            ObserveFailure(failure);
        }
    }

    private void CompleteOnConsumer()
    {
        Exception? failure = null;
        using (Lock.Scope _ = _lock.EnterScope())
        {
            // With nothing pending, CancelPending has already discarded the frame, so the callback
            // does nothing.
            if (_pendingBackend is null || _pendingFrame is null)
            {
                return;
            }
            TBackend backend = _pendingBackend;
            TFrame frame = _pendingFrame;
            try
            {
                bool shouldPublish;
                // A throwing predicate counts as "do not publish", and the frame is discarded.
                try { shouldPublish = _canPublish(backend); }
                catch (Exception exception)
                {
                    shouldPublish = false;
                    failure = exception;
                }

                if (failure is null && shouldPublish)
                {
                    backend.PublishStagedFrame(frame);
                }
                else
                {
                    // The filter catches a discard exception only when a predicate failure already
                    // exists, and wraps both together. Otherwise a discard exception falls through
                    // to the outer catch.
                    try { backend.DiscardStagedFrame(frame); }
                    catch (Exception exception) when (failure is not null)
                    {
                        failure = new AggregateException(failure, exception);
                    }
                }
            }
            catch (Exception exception)
            {
                // Catches a publish failure or an unfiltered discard failure. The finally block
                // still clears the slot so the next frame can be accepted.
                failure = exception;
            }
            finally
            {
                _pendingBackend = null;
                _pendingFrame = null;
            }
        }
        if (failure is not null)
        {
            // A late host presentation failure must not lose the UI-thread backpressure loop.
            ObserveFailure(failure);
        }
    }

    private void ObserveFailure(Exception failure)
    {
        // Observer exceptions are swallowed so reporting cannot break scheduling or the consumer
        // callback.
        try { _observeFailure(failure); }
        catch (Exception) { }
    }

    private void ReportSingleFlightRejection()
    {
        long count = Interlocked.Increment(ref _singleFlightRejections);
        // Logs the first three rejections and then every 600th, for example counts 1, 2, 3, 600
        // and 1200.
        if (count <= 3 || count % 600 == 0)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                "PreviewFramePublication",
                $"Preview frame dropped by single-flight UI backpressure (count={count}).");
        }
    }
}
