/*
 * Connects a capture engine's events to the recording service and holds small helpers that set
 * status flags during start, stop and failure transitions. SubscribeRecorderEvents builds a
 * RecorderEventSubscription for one recorder and one generation number. Status, progress and
 * audio-level callbacks are dropped unless _recorderEvents still reports that generation as
 * current. Completion and error callbacks always pass the owner and generation on to their
 * handlers. The subscription attaches three events and two handler registrations in its
 * constructor, and they stay attached until the lease is disposed. The remaining methods set
 * countdown, transition-latch, stopped and reset state on _recordingStatus and _streamingStatus.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services
{
    /// <summary>
    /// 录制服务实现
    /// </summary>
    public sealed partial class RecordingService : IRecordingService,
                                           IAsyncDisposable,
                                           IRecordingArtifactCompletionSource,
                                           Recording.IMiniRecordingServiceOutput,
                                           Recording.IAgentRecordingServiceOutput
    {
        private sealed partial class RecorderEventSubscription : IDisposable
        {
            /// <summary>
            /// All seven arguments are null-checked before anything is attached, so a failing check
            /// leaves the recorder untouched.
            /// </summary>
            internal RecorderEventSubscription(
                MediaCaptureService recorder,
                Action<CallaVia.Studio.Engine.RecordingStatus> status,
                Action<CallaVia.Studio.Engine.RecordingProgress> progress,
                Action<RecordingOutputCompletion> completed,
                Action<double> audioLevel,
                Action<int, Exception> recordingError,
                Action<int, Exception> streamingError)
            {
                _recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
                _status = status ?? throw new ArgumentNullException(nameof(status));
                _progress = progress ?? throw new ArgumentNullException(nameof(progress));
                _completed = completed ?? throw new ArgumentNullException(nameof(completed));
                _audioLevel = audioLevel ?? throw new ArgumentNullException(nameof(audioLevel));
                _recordingError = recordingError ?? throw new ArgumentNullException(nameof(recordingError));
                _streamingError = streamingError ?? throw new ArgumentNullException(nameof(streamingError));
                // The events are attached first. If a handler registration below throws, the
                // nested catches undo the work in reverse order and rethrow, so no half-attached
                // subscription is left on the recorder.
                _recorder.StatusChanged += _status;
                _recorder.ProgressUpdated += _progress;
                _recorder.AudioLevelUpdated += _audioLevel;
                try
                {
                    _recorder.SetRecordingCompletionHandler(_completed);
                    try
                    {
                        _recorder.SetTerminalFailureHandlers(_recordingError, _streamingError);
                    }
                    catch
                    {
                        // Only the completion handler had been registered at this point, so it is
                        // cleared here before the outer catch detaches the three events.
                        _recorder.ClearRecordingCompletionHandler(_completed);
                        throw;
                    }
                }
                catch
                {
                    _recorder.StatusChanged -= _status;
                    _recorder.ProgressUpdated -= _progress;
                    _recorder.AudioLevelUpdated -= _audioLevel;
                    throw;
                }
            }

            public void Dispose()
            {
                // Only the first call flips _disposed from 0 to 1 and detaches anything, so
                // repeated or concurrent Dispose calls do no further work.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                    return;
                // Teardown mirrors the constructor and passes the same delegate instances, so the
                // recorder removes exactly the handlers this subscription added.
                _recorder.StatusChanged -= _status;
                _recorder.ProgressUpdated -= _progress;
                _recorder.AudioLevelUpdated -= _audioLevel;
                _recorder.ClearRecordingCompletionHandler(_completed);
                _recorder.ClearTerminalFailureHandlers(_recordingError, _streamingError);
            }
        }

        /// <summary>
        /// Pairs a recorder with the generation its callbacks are filtered by, and with the lease
        /// whose disposal detaches those callbacks.
        /// </summary>
        private readonly record struct RecorderSessionOwner(
            long Generation,
            MediaCaptureService Recorder,
            IDisposable SubscriptionLease);

        /// <summary>
        /// Result of a start attempt. Failure and TerminalFailureAlreadyRouted tell a caller
        /// whether an error still needs routing, and FailureCleanupConfirmed is true unless a
        /// caller sets it otherwise.
        /// </summary>
        private readonly record struct RecordingStartOutcome(
            int EngineId,
            long RecorderGeneration,
            MediaCaptureService Recorder,
            Exception Failure,
            bool TerminalFailureAlreadyRouted,
            RecordingOutputOperation Operation,
            bool FailureCleanupConfirmed = true);

        /// <summary>
        /// Two independent flags: one for publishing a completion when a remux finishes, and one
        /// for updating the latest status.
        /// </summary>
        internal readonly record struct RemuxCompletionRouting(
            bool PublishCompleted,
            bool UpdateLatestStatus);

        /// <summary>
        /// The observation predicates only read the service's current IsRecording and IsStreaming
        /// values.
        /// </summary>
        private bool RecordingEngineObservationIsActive() => IsRecording;
        private bool StreamingEngineObservationIsActive() => IsStreaming;
        private void ApplyRecordingDiskSpaceObservation(
            RecordingDiskSpaceSnapshot snapshot)
        {
            // The snapshot is applied to the status inside DispatchUI rather than directly on the
            // calling thread.
            DispatchUI(() => _recordingStatus.ApplyDiskSpace(snapshot));
        }
        private Task PublishRecordingCountdownAsync(
            int seconds,
            CancellationToken token)
        {
            // Publishing is delegated to RecordingStartCountdown against the recording status, and
            // the token is passed through so the countdown can be cancelled.
            return RecordingStartCountdown.PublishAsync(
                _recordingStatus,
                seconds,
                token);
        }
        private void ResetStreamingStatusForRecoveryCancellation()
        {
            _recordingStatus.CountdownSeconds = 0;
        }
        private void ResetRecordingStatusForRecoveryCancellation()
        {
            _recordingStatus.CountdownSeconds = 0;
        }
        private void ClearStreamingTransitionLatch()
        {
            _recordingStatus.IsChangingState = false;
        }
        /// <summary>
        /// Streaming transitions set a latch on _streamingStatus that is separate from the
        /// recording latch, so each can be set or cleared independently.
        /// </summary>
        private void MarkStreamingTransition()
        {
            _streamingStatus.IsChangingState = true;
        }
        private void ClearStreamingTransition()
        {
            _streamingStatus.IsChangingState = false;
        }
        private void PublishStreamingStopped()
        {
            _streamingStatus.MarkStopped();
            // Marking the stream stopped also empties StreamUrl, so no earlier URL stays in the
            // status.
            _streamingStatus.StreamUrl = string.Empty;
        }
        private void MarkRecordingTransition()
        {
            _recordingStatus.IsChangingState = true;
        }
        /// <summary>
        /// After the reset, the status is set to Recording with a CallaVia source, so an observed
        /// engine session reads as an active recording.
        /// </summary>
        private void ResetObservedRecordingStatus()
        {
            // The order matters here. Reset runs first, so the source and Recording state set
            // afterwards are not wiped.
            _recordingStatus.Reset();
            _recordingStatus.RecordingSource = RecordingSource.CallaVia;
            _recordingStatus.Status = RecordingStatus.Recording;
        }
        private void ResetRecordingStatusForTerminalFailure()
        {
            // Unlike the observed reset, this leaves whatever Reset produces and does not set a
            // source or a Recording state.
            _recordingStatus.Reset();
        }
        private void ClearRecordingTransition()
        {
            _recordingStatus.IsChangingState = false;
        }
        private void PublishFinalizationDelayedNotification()
        {
            // The null-conditional call skips the warning when no notification service is set. The
            // title and text are localized strings.
            _notifications?.ShowWarning(
                LocalizationManager.Instance.Get("Taskbar_StopRecording"),
                LocalizationManager.Instance.Get("RecordingFinalizationDelayed"));
        }
        private void ForwardEmbeddedSubtitleCue(
            CallaVia.Studio.Domain.Subtitles.SubtitleSegment seg)
        {
            try
            {
                // The field is read once into a local, so the null check and the write use the
                // same sink even if the field is replaced meanwhile. Nothing is written while the
                // sink reports no active subtitle stream.
                var sink = _embeddedSubtitleSink;
                if (sink is null || !sink.IsSubtitleStreamActive)
                    return;
                sink.WriteSubtitleCue(seg.Text, seg.StartNs, seg.EndNs);
            }
            catch (Exception)
            {
                // Recording must continue without subtitle augmentation.
            }
        }
        private IDisposable SubscribeRecorderEvents(
            MediaCaptureService owner,
            long generation)
        {
            return new RecorderEventSubscription(
                owner,
                status => {
                    // Each closure captures its generation. For example, if a recorder subscribed
                    // at generation 3 keeps firing after _recorderEvents stops reporting 3 as
                    // current, its status, progress and level updates are ignored.
                    if (_recorderEvents.IsCurrent(generation))
                        OnRecorderStatusChanged(status);
                },
                progress => {
                    if (_recorderEvents.IsCurrent(generation))
                        OnRecorderProgressUpdated(progress);
                },
                completion => OnRecorderCompleted(owner, generation, completion),
                level => {
                    if (_recorderEvents.IsCurrent(generation))
                        OnAudioLevelUpdated(level);
                },
                (engineId, error) => OnRecorderError(owner, generation, engineId, error),
                (engineId, error) => OnStreamingError(owner, generation, engineId, error));
        }
    }
}
