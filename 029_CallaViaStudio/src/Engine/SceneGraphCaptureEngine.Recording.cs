/*
 * Tears down a shared, reference-counted audio level tap when its last holder releases it.
 * Recording starts are passed through to one preparation path, and cleanup failures are merged
 * into one exception. State is taken and cleared under _audioLevelTapLock, then the slow stop and
 * drain runs outside it. A retirement task and a generation number let later code detect a newer
 * tap acquired meanwhile.
 */
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine
{
    private async Task ReleaseAudioLevelTapAsync()
    {
        OutputSinkLease<IAudioOutputSink>? lease;
        AudioLevelTapSink? tapSink;
        AudioLevelMonitor? monitor;
        long generation;
        TaskCompletionSource retirement;
        lock (_audioLevelTapLock)
        {
            // A release with no matching acquire only logs a warning, so the count never goes
            // below zero.
            if (_audioLevelTapRefCount <= 0)
            {
                CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("SceneGraphCaptureEngine", "Audio level tap release without a matching acquire.");
                return;
            }
            _audioLevelTapRefCount--;
            // Other holders still use the tap, so teardown waits for the last release.
            if (_audioLevelTapRefCount > 0) return;

            lease = _audioLevelTapLease;
            tapSink = _audioLevelTapSink as AudioLevelTapSink;
            monitor = _audioLevelTapMonitor;
            generation = _audioLevelTapGeneration;
            _audioLevelTapLease = null;
            _audioLevelTapSink = null;
            _audioLevelTapMonitor = null;
            // Asynchronous continuations keep code awaiting this retirement from running inline
            // when TrySetResult is called in the finally block.
            retirement = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _audioLevelTapRetirement = retirement.Task;
        }

        try
        {
            if (lease != null)
            {
                // The sink is stopped with a two-second limit and its drain is awaited before the
                // tap sink is disposed.
                _compositorService?.AudioMixDriver.StopAudioSink(lease, TimeSpan.FromSeconds(2));
                await lease.DrainCompletion.ConfigureAwait(false);
            }
            tapSink?.Dispose();

            bool stillRetired;
            lock (_audioLevelTapLock)
            {
                // Only reset when no newer tap was acquired while the sink drained.
                stillRetired = _audioLevelTapRefCount == 0
                    && _audioLevelTapGeneration == generation
                    && ReferenceEquals(_audioLevelTapRetirement, retirement.Task);
                // The monitor is reset under the lock so a concurrent acquire cannot interleave
                // with the check.
                if (stillRetired)
                    monitor?.Reset();
            }
            // A zero level with the flag set is queued outside the lock, tagged with the retired
            // generation.
            if (stillRetired)
                QueueAudioLevelNotification(generation, 0d, true);
        }
        finally
        {
            // The retirement completes even if stopping or disposing throws, and the field is
            // cleared only if it still holds this retirement's task.
            retirement.TrySetResult();
            lock (_audioLevelTapLock)
            {
                if (ReferenceEquals(_audioLevelTapRetirement, retirement.Task))
                    _audioLevelTapRetirement = Task.CompletedTask;
            }
        }
    }

    /// <summary>
    /// Starts one recording output with the given video encoder; cancellation reaches the start
    /// transaction. Returns the output id, or 0 when the engine refused the start.
    /// </summary>
    internal Task<int> StartRecordingCancellableAsync(
        string outputPath,
        IVideoEncoder sink,
        CancellationToken cancellationToken,
        IAudioEncoder? audioEncoder = null,
        RecorderSettings? settings = null,
        RecordingStartupMetrics? startup = null,
        RecordingOutputStartAdmission? admission = null) =>
        PrepareAndStartRecordingAsync(sink, startup, cancellationToken, admission, outputPath, settings, audioEncoder);

    /// <summary>Keeps the first cleanup failure and folds later ones in beside it.</summary>
    private static System.Runtime.ExceptionServices.ExceptionDispatchInfo CaptureCleanupFailure(
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? existing,
        Exception failure) =>
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
            existing is null ? failure : new AggregateException(existing.SourceException, failure));
}
