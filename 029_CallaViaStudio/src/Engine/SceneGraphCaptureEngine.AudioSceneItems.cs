/*
 * Keeps hidden audio scene items in step with how many recording, streaming and live outputs want
 * audio, and also holds helpers for GPU frame submission, aborting a streaming start and working
 * out audio track counts. Demand is counted per kind under _audioItemsLock. The first acquire with
 * no items builds one scene item and one recording consumer for each active standalone mixer
 * channel. Mixer channel events add, update or retire items for one source. When every counter
 * reaches zero, all items are detached. Consumers are taken off the lists under the lock and
 * disposed outside it, after DrainAudioReadEpochs has fenced in-flight reads.
 */
using System.Runtime.InteropServices;
using SkiaSharp;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services;
using CallaVia.Studio.Recording;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    /// <summary>
    /// Builds a per-frame callback that runs submit, reports the status to metrics and passes the
    /// result to a tracker. If the tracker returns a failure, reportTerminal gets it and the
    /// callback still returns normally. The optional backpressure hook fires only for
    /// BackpressuredLatencyBudget. The bool returned is the result's IsAccepted flag.
    /// </summary>
    internal static Func<Nv12FrameMetadata, bool> CreateTrackedGpuSubmissionCallback(
        string context,
        OutputSessionKind outputKind,
        Func<Nv12FrameMetadata, GpuFrameSubmissionResult> submit,
        Action<Exception> reportTerminal,
        Action<Nv12FrameMetadata>? reportBackpressure = null)
    {
        ArgumentNullException.ThrowIfNull(submit);
        ArgumentNullException.ThrowIfNull(reportTerminal);

        // A single tracker is created per returned delegate, so every frame sent through that
        // delegate shares its observation state.
        var tracker = new GpuFrameSubmissionTracker(context);
        return frame =>
        {
            var result = submit(frame);
            MetricsExporter.ReportGpuFrameSubmission(outputKind, result.Status);
            var failure = tracker.Observe(result, frame);
            if (failure != null)
            {
                reportTerminal(failure);
            }
            if (result.Status == GpuFrameSubmissionStatus.BackpressuredLatencyBudget)
            {
                reportBackpressure?.Invoke(frame);
            }
            return result.IsAccepted;
        };
    }

    /// <summary>
    /// Forwards to the cancellable overload with CancellationToken.None; note that the token sits
    /// between the encoders there, so the argument order differs from this signature.
    /// </summary>
    public Task<int> StartRecordingAsync(
        string outputPath, IVideoEncoder videoEncoder,
        IAudioEncoder? audioEncoder = null,
        RecorderSettings? recorderSettings = null)
        => StartRecordingCancellableAsync(
            outputPath, videoEncoder, CancellationToken.None, audioEncoder, recorderSettings);

    /// <summary>
    /// Dimensions and fps are checked before setupSucceeded, so a zero or negative value throws
    /// even when setup worked. On failed setup the outcome is left to the capability policy, which
    /// is told no shared surface is active and receives the optional failure.
    /// </summary>
    internal static void RequireStreamingZeroCopySurface(
        bool setupSucceeded,
        int width,
        int height,
        int fps,
        Exception? failure = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(fps);
        if (setupSucceeded)
        {
            return;
        }

        GpuOutputCapabilityPolicy.EnsureSharedSurface(
            "Streaming",
            width,
            height,
            fps,
            sharedSurfaceActive: false,
            failure);
    }

    /// <summary>
    /// Unwinds a half-started streaming output. It removes the instance from the pipeline under
    /// _pipelineLock, closes media admission, then stops the audio, shared video and video sinks.
    /// Sink errors are logged and do not stop the sequence. If any sink still has to drain,
    /// disposal is scheduled after the drains and that task is returned; otherwise the pipeline is
    /// disposed here. Cleanup faults come back as a faulted task rather than a throw.
    /// </summary>
    private Task AbortStreamingStartAsync(OutputInstance instance)
    {
        lock (_pipelineLock)
        {
            RemoveOutputInstanceLocked(instance.Id, out _);
        }
        // Revoke further scene feedback before tearing down the sinks.
        try { instance.StopMediaAdmission(); }
        catch (Exception exception)
        {
            DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"AbortStreamingStart media-admission close failed: {exception.Message}");
        }
        var drains = new List<Task>();
        var audioSinkDetachPending = false;
        Task context = Task.CompletedTask;
        Exception? cleanupFailure = null;
        // The mix driver stops the sink when a compositor service exists; otherwise the lease
        // stops itself, with a 2 second quiescence budget either way. AwaitingQuiescence means
        // work is still in flight, so its drain is collected.
        if (instance.AudioSinkLease is { } audioLease)
        {
            try
            {
                if ((_compositorService?.AudioMixDriver.StopAudioSink(audioLease, TimeSpan.FromSeconds(2))
                    ?? audioLease.Stop(TimeSpan.FromSeconds(2))) == OutputSinkLeaseStopResult.AwaitingQuiescence)
                {
                    drains.Add(audioLease.DrainCompletion);
                }
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"AbortStreamingStart audio-sink detach failed: {exception.Message}");
                // A failed stop still closes admission and keeps the lease's drain, so disposal
                // waits for frames already admitted.
                drains.Add(CloseSinkAdmissionAndRetainDrain(audioLease, "streaming-start-abort-audio"));
            }
            finally
            {
                // Runs whether or not the stop threw, so the lease is cleared and the audio sink
                // count is decremented once per lease. The count and spectrum-tap releases each
                // have their own catch, so a failure in one does not skip the other.
                instance.AudioSinkLease = null;
                try
                {
                    DecrementAudioOutputSinkCount();
                }
                catch (Exception exception)
                {
                    DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"AbortStreamingStart audio-sink count release failed: {exception.Message}");
                }
                try
                {
                    ReleaseSpectrumTapIfIdle();
                }
                catch (Exception exception)
                {
                    DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"AbortStreamingStart spectrum-tap release failed: {exception.Message}");
                }
            }
        }
        // A shared publication sink is runtime-owned and is released separately
        // from the parent pipeline.
        if (instance.SharedVideoSinkLease is not null)
        {
            try
            {
                DisposeSharedVideoSinkLease(instance);
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"AbortStreamingStart shared video-sink detach failed: {exception.Message}");
            }
        }
        // Follows the same stop, fallback-drain and clear pattern as the audio lease, going
        // through the compositor's video path.
        if (instance.VideoSinkLease is { } videoLease)
        {
            try
            {
                if ((_compositorService?.StopVideoSink(videoLease, TimeSpan.FromSeconds(2))
                    ?? videoLease.Stop(TimeSpan.FromSeconds(2))) == OutputSinkLeaseStopResult.AwaitingQuiescence)
                {
                    drains.Add(videoLease.DrainCompletion);
                }
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"AbortStreamingStart video-sink detach failed: {exception.Message}");
                drains.Add(CloseSinkAdmissionAndRetainDrain(videoLease, "streaming-start-abort-video"));
            }
            finally
            {
                instance.VideoSinkLease = null;
            }
        }
        try
        {
            // With drains pending, disposal is handed to the scheduled continuation and the flag
            // below suppresses the audio-item ownership release in the finally block.
            if (drains.Count > 0)
            {
                context = SchedulePipelineDisposeAfterDrain(
                    instance,
                    Task.WhenAll(drains),
                    "streaming-start-abort",
                    true,
                    false);
                // Set only after scheduling returns; if SchedulePipelineDisposeAfterDrain throws,
                // the flag stays false and ownership is released below.
                audioSinkDetachPending = true;
            }
            else
            {
                // No drains are pending, so the submission observer and pipeline are disposed
                // synchronously, and any error is kept rather than thrown.
                try
                {
                    DisposeSharedSubmissionObserverLease(instance);
                    DisposeTrackedOutputPipeline(instance);
                }
                catch (Exception exception)
                {
                    cleanupFailure = exception;
                }
                finally
                {
                    // Released in finally so the shared output lease goes even when pipeline
                    // disposal failed; both faults are then wrapped together in an
                    // AggregateException.
                    var releaseFailure = DisposeSharedOutputLease(
                        instance,
                        out var requiresExplicitRuntimeRecovery);
                    if (releaseFailure is not null)
                    {
                        cleanupFailure = cleanupFailure is null
                            ? releaseFailure
                            : new AggregateException(cleanupFailure, releaseFailure);
                    }
                    try
                    {
                        // Runtime metrics are completed only on a clean teardown; otherwise they
                        // are failed with the combined fault. A throw from either is folded into
                        // cleanupFailure too.
                        if (cleanupFailure is null)
                        {
                            CompleteOutputRuntimeMetrics(instance, null);
                        }
                        else
                        {
                            FailOutputRuntimeMetrics(instance, cleanupFailure);
                        }
                    }
                    catch (Exception exception)
                    {
                        cleanupFailure = cleanupFailure is null
                            ? exception
                            : new AggregateException(cleanupFailure, exception);
                    }
                }
            }
        }
        finally
        {
            if (!audioSinkDetachPending)
            {
                try
                {
                    // Released here only on the synchronous path or when scheduling failed; a
                    // failure here is logged and added to cleanupFailure.
                    ReleaseOutputInstanceAudioItemsOwnership(instance);
                }
                catch (Exception exception)
                {
                    cleanupFailure = cleanupFailure is null
                        ? exception
                        : new AggregateException(cleanupFailure, exception);
                    try
                    {
                        DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"AbortStreamingStart audio-item ownership release failed: {exception.Message}");
                    }
                    catch (Exception diagnosticsException)
                    {
                        // The original fault must survive its own diagnostics fault.
                        cleanupFailure = new AggregateException(
                            cleanupFailure,
                            diagnosticsException);
                    }
                }
            }
        }

        if (cleanupFailure is not null)
        {
            // Preserve the pipeline-drain context and the surviving cleanup
            // failure.
            return Task.WhenAll(context, Task.FromException(cleanupFailure));
        }

        return context;
    }

    /// <summary>
    /// Closes the lease to new work and returns its existing drain task without waiting on it, so
    /// callers can add it to a drain set. A blank context string is rejected, even though the
    /// string is not otherwise used.
    /// </summary>
    internal static Task CloseSinkAdmissionAndRetainDrain<TSink>(
        OutputSinkLease<TSink> lease,
        string context) where TSink : class
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentException.ThrowIfNullOrWhiteSpace(context);
        // Only closes future admission and hands back the lease's drain.
        lease.StopAccepting();
        return lease.DrainCompletion;
    }

    internal static string CreateSeparateAudioOutputPath(string videoOutputPath)
    {
        // The separate audio file is named after the video path with track number 1.
        return RecordingTrackWaveSink.CreateOutputPath(videoOutputPath, trackNumber: 1);
    }

    /// <summary>
    /// Returns 0 when audio is not configured; otherwise at least the settings value clamped to
    /// 1..6. If channels route to higher tracks, the count rises to the one-based index of the
    /// highest routed bit among bits 0..5. For example, settingsMin 1 with masks 0b001 and 0b100
    /// ORs to 0b101, so the highest bit is 2 and the result is max(1, 3) = 3.
    /// </summary>
    internal static int ComputeAudioTrackCount(
        IReadOnlyList<IAudioChannel> channels,
        int settingsMin,
        bool audioConfigured)
    {
        if (!audioConfigured)
        {
            return 0;
        }

        byte routedMask = 0;
        for (var i = 0; i < channels.Count; i++)
        {
            routedMask |= channels[i].AudioTrackMask;
        }

        var configured = Math.Clamp(settingsMin, 1, 6);
        if (routedMask == 0)
        {
            // Nothing routed: keep the configured track count.
            return configured;
        }

        // Track numbering is preserved even when track 1 is routed but track 0
        // is not, so containers need the one-based count of the highest bit.
        var highest = 0;
        // Only bits 5 down to 0 are scanned. A mask with only bits 6 or 7 set is non-zero but
        // finds no bit, so highest stays 0 and the result is max(configured, 1).
        for (var bit = 5; bit >= 0; bit--)
        {
            if ((routedMask & (1 << bit)) != 0)
            {
                highest = bit;
                break;
            }
        }
        return Math.Clamp(Math.Max(configured, highest + 1), 1, 6);
    }

    internal static void ValidateAudioOutputSelectionForAdmission(
        AudioOutputSelection? selection,
        AudioRoutingConfiguration routing)
    {
        // A null selection skips validation entirely; otherwise the selection checks itself
        // against the routing and may throw.
        selection?.ValidateAgainst(routing);
    }

    /// <summary>
    /// Waits until every selected audio lease has seen its first mix window, with a shared 2 second
    /// limit. An empty list is rejected, because WhenAll over nothing would complete at once. Only
    /// a timeout is rewrapped with a bus-specific message; cancellation propagates as is.
    /// </summary>
    private static async Task WaitForSelectedAudioBusReadinessAsync(
        IReadOnlyList<OutputSinkLease<IAudioOutputSink>> leases,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(leases);
        if (leases.Count == 0)
        {
            throw new ArgumentException("At least one audio sink lease is required.", nameof(leases));
        }

        var observations = new Task[leases.Count];
        for (var i = 0; i < leases.Count; i++)
        {
            observations[i] = leases[i].FirstWindowObserved;
        }
        var allObserved = Task.WhenAll(observations);
        try
        {
            await allObserved.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException exception)
        {
            throw new TimeoutException(
                "The selected audio bus was not observed by the shared mix driver within 2 seconds.",
                exception);
        }
    }

    /// <summary>
    /// Maps the output kind to a demand kind; live demand is taken only through AcquireLiveAudio.
    /// </summary>
    private bool AcquireAudioSceneItems(int trackCount, bool forRecording)
        => AcquireAudioSceneItemsCore(trackCount, forRecording ? AudioDemandKind.Recording : AudioDemandKind.Streaming);

    /// <summary>
    /// Raises the refcount for the demand kind and makes sure the audio scene items exist, all
    /// under _audioItemsLock. On failure, the rollback restores the counts, items, track count and
    /// master volume captured before the increment. Orphaned consumers are disposed after the lock
    /// is released. The shown paths return true or throw.
    /// </summary>
    private bool AcquireAudioSceneItemsCore(int trackCount, AudioDemandKind demandKind)
    {
        IAudioProvider[]? orphanedConsumers = null;
        try
        {
            lock (_audioItemsLock)
            {
                // Captured before the refcount changes, so rollback can trim the lists back to
                // exactly this length.
                var priorItemCount = _audioSceneItems.Count;
                var priorConsumerCount = _audioSceneConsumers.Count;
                var priorTrackCount = _runtimeAudioTrackCount;
                var priorMasterVolume = _scene.MasterVolume;
                switch (demandKind)
                {
                    case AudioDemandKind.Recording:
                        // Throws before incrementing, so a saturated counter never wraps to
                        // negative; orphanedConsumers is still null and the outer catch does
                        // nothing.
                        if (_recordingAudioRefCount == int.MaxValue)
                        {
                            throw new InvalidOperationException("Recording audio demand refcount overflow.");
                        }
                        _recordingAudioRefCount++;
                        break;
                    case AudioDemandKind.Streaming:
                        if (_streamingAudioRefCount == int.MaxValue)
                        {
                            throw new InvalidOperationException("Streaming audio demand refcount overflow.");
                        }
                        _streamingAudioRefCount++;
                        break;
                    case AudioDemandKind.Live:
                        if (_liveAudioRefCount == int.MaxValue)
                        {
                            throw new InvalidOperationException("Live audio demand refcount overflow.");
                        }
                        _liveAudioRefCount++;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(demandKind), demandKind, null);
                }
                try
                {
                    EnsureAudioSceneItemsLocked(trackCount);
                    return true;
                }
                catch
                {
                    // Rolls back inside the same lock so no other thread sees the half-built items
                    // or the raised refcount.
                    orphanedConsumers = RollbackAudioSceneItemsAcquireLocked(
                        demandKind,
                        priorItemCount,
                        priorConsumerCount,
                        priorTrackCount,
                        priorMasterVolume);
                    throw;
                }
            }
        }
        catch
        {
            // Runs outside the lock because draining read epochs may wait on audio readers.
            DrainAndDisposeAudioSceneConsumers(orphanedConsumers, "audio-acquire-rollback");
            throw;
        }
    }

    /// <summary>
    /// Undoes one acquire: it decrements the refcount, removes items appended after priorItemCount
    /// in reverse order, and cuts the consumer list back to priorConsumerCount. It then restores
    /// the track count and master volume. For example, priorItemCount 2 with 5 items removes
    /// indices 4, 3 and 2. The removed consumers are returned for disposal outside the lock.
    /// </summary>
    private IAudioProvider[]? RollbackAudioSceneItemsAcquireLocked(
        AudioDemandKind demandKind,
        int priorItemCount,
        int priorConsumerCount,
        int priorTrackCount,
        float priorMasterVolume)
    {
        switch (demandKind)
        {
            case AudioDemandKind.Recording:
                _recordingAudioRefCount--;
                break;
            case AudioDemandKind.Streaming:
                _streamingAudioRefCount--;
                break;
            case AudioDemandKind.Live:
                _liveAudioRefCount--;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(demandKind), demandKind, null);
        }

        for (var i = _audioSceneItems.Count - 1; i >= priorItemCount; i--)
        {
            var synthesizedItemId = _audioSceneItems[i];
            try
            {
                _scene.RemoveItem(synthesizedItemId);
            }
            catch (Exception exception)
            {
                // A failed scene removal is logged but the id is still dropped from the list, so
                // the list keeps shrinking to its prior length.
                DiagnosticsLogger.Error(
                    "SceneGraphCaptureEngine",
                    $"Audio acquire rollback failed to remove scene item {synthesizedItemId}: {exception}");
            }
            _audioSceneItems.RemoveAt(i);
        }
        IAudioProvider[]? orphanedConsumers = null;
        if (_audioSceneConsumers.Count > priorConsumerCount)
        {
            orphanedConsumers = _audioSceneConsumers
                .GetRange(priorConsumerCount, _audioSceneConsumers.Count - priorConsumerCount)
                .ToArray();
            _audioSceneConsumers.RemoveRange(priorConsumerCount, _audioSceneConsumers.Count - priorConsumerCount);
        }
        _runtimeAudioTrackCount = priorTrackCount;
        _scene.MasterVolume = priorMasterVolume;
        return orphanedConsumers;
    }

    /// <summary>
    /// Live demand asks for one track; because EnsureAudioSceneItemsLocked only raises the track
    /// count, this never lowers one set by an output.
    /// </summary>
    public void AcquireLiveAudio()
    {
        AcquireAudioSceneItemsCore(1, AudioDemandKind.Live);
    }

    /// <summary>
    /// The decrement is skipped and logged at zero, so an extra release cannot drive the count
    /// negative. The idle check then retakes the lock separately.
    /// </summary>
    public void ReleaseLiveAudio()
    {
        lock (_audioItemsLock)
        {
            if (_liveAudioRefCount > 0)
            {
                _liveAudioRefCount--;
            }
            else
            {
                DiagnosticsLogger.Warn("Audio", "ReleaseLiveAudio при _liveAudioRefCount==0 — double-release / missed-acquire");
            }
        }
        ReleaseAudioSceneItemsIfIdle();
    }

    /// <summary>
    /// Only non-recordable, available channels are handled, and only while some demand exists. An
    /// existing item for the channel's source gets refreshed properties; otherwise a new item is
    /// attached. An attach failure is captured under the lock and reported outside it.
    /// </summary>
    public void HandleMixerChannelConfigured(IAudioChannel channel)
    {
        if (channel.Kind == AudioChannelKind.RecordableSource)
        {
            return;
        }
        Exception? failure = null;
        var attached = false;
        lock (_audioItemsLock)
        {
            if (!HasAudioSceneItemDemandLocked())
            {
                return;
            }
            if (!channel.IsAvailable)
            {
                return;
            }
            // Scans the whole scene snapshot and updates only the first item with audio whose
            // source matches the channel id.
            foreach (var item in _scene.GetSnapshot())
            {
                if (item.Audio != null && item.AudioSourceId == channel.Id)
                {
                    ApplyAudioChannelProperties(item, channel);
                    return;
                }
            }
            try
            {
                attached = AddAudioItemForChannelLocked(channel);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        }
        if (failure is not null)
        {
            ReportActiveAudioSourceTerminal(channel, failure, "configured-channel-attach");
        }
    }

    /// <summary>
    /// Retires the old item and consumer first, in its own locked section, then publishes a fresh
    /// item if the channel is available and demand exists.
    /// </summary>
    public void HandleMixerCaptureGenerationAvailable(IAudioChannel channel)
    {
        if (channel.Kind == AudioChannelKind.RecordableSource)
        {
            return;
        }

        // A generation replacement is a lifecycle change, not an ordinary
        // volume/mute update. Retire the old node before publishing its
        // replacement.
        RetireMixerChannelAudio(channel, "capture-generation-replaced");

        Exception? failure = null;
        lock (_audioItemsLock)
        {
            // The source check avoids a second item when one for this channel is already in the
            // scene by the time the lock is retaken.
            if (!channel.IsAvailable ||
                !HasAudioSceneItemDemandLocked() ||
                AudioSceneContainsSourceLocked(channel.Id))
            {
                return;
            }
            try
            {
                AddAudioItemForChannelLocked(channel);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        }
        if (failure is not null)
        {
            ReportActiveAudioSourceTerminal(channel, failure, "fresh-generation-attach");
        }
    }

    public void HandleMixerCaptureGenerationUnavailable(IAudioChannel channel)
    {
        RetireMixerChannelAudio(channel, "capture-generation-unavailable");
    }

    public void HandleMixerChannelRemoving(IAudioChannel channel)
    {
        RetireMixerChannelAudio(channel, "channel-removed");
    }

    /// <summary>
    /// Any single non-zero counter among live, recording and streaming counts as demand.
    /// </summary>
    private bool HasAudioSceneItemDemandLocked()
        => _liveAudioRefCount > 0 ||
           _recordingAudioRefCount > 0 ||
           _streamingAudioRefCount > 0;

    /// <summary>
    /// Compares ordinally against every scene item, not only the synthesized audio ones.
    /// </summary>
    private bool AudioSceneContainsSourceLocked(string audioSourceId)
    {
        foreach (var item in _scene.GetSnapshot())
        {
            if (string.Equals(item.AudioSourceId, audioSourceId, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Recordable sources are ignored. Items for the channel are detached under the lock, and their
    /// consumers are drained and disposed after it is released.
    /// </summary>
    private void RetireMixerChannelAudio(IAudioChannel channel, string context)
    {
        if (channel.Kind == AudioChannelKind.RecordableSource)
        {
            return;
        }

        IAudioProvider[]? disposableConsumers;
        lock (_audioItemsLock)
        {
            disposableConsumers = DetachAudioSceneItemsForSourceLocked(channel.Id, context);
        }
        DrainAndDisposeAudioSceneConsumers(disposableConsumers, context);
    }

    /// <summary>
    /// Drops one recording or streaming reference; at zero the decrement is skipped and a warning
    /// is logged. Items are detached only when all three counters are zero, and the detached
    /// consumers are disposed after the lock is released.
    /// </summary>
    private void ReleaseAudioSceneItems(bool forRecording)
    {
        IAudioProvider[]? disposableConsumers;
        lock (_audioItemsLock)
        {
            if (forRecording)
            {
                if (_recordingAudioRefCount > 0)
                {
                    _recordingAudioRefCount--;
                }
                else
                {
                    DiagnosticsLogger.Warn("Audio", "ReleaseAudioSceneItems(forRecording) при _recordingAudioRefCount==0 — double-release / missed-acquire");
                }
            }
            else if (_streamingAudioRefCount > 0)
            {
                _streamingAudioRefCount--;
            }
            else
            {
                DiagnosticsLogger.Warn("Audio", "ReleaseAudioSceneItems(forStreaming) при _streamingAudioRefCount==0 — double-release / missed-acquire");
            }
            if (_recordingAudioRefCount > 0 || _streamingAudioRefCount > 0 || _liveAudioRefCount > 0)
            {
                return;
            }
            disposableConsumers = DetachAudioSceneItemsLocked("output-idle");
        }
        DrainAndDisposeAudioSceneConsumers(disposableConsumers, "output-idle");
    }

    private void EnsureAudioSceneItemsLocked(int trackCount)
    {
        // Clamps the request to 1..6; for example, a request of 9 becomes 6 and 0 becomes 1.
        trackCount = Math.Clamp(trackCount, 1, 6);
        // Items already exist, so this demand can only widen the track count; it never rebuilds
        // items.
        if (_audioSceneItems.Count > 0)
        {
            if (trackCount > _runtimeAudioTrackCount)
                _runtimeAudioTrackCount = trackCount;
            return;
        }
        // With no mixer service the refcount stays raised but no items are built.
        if (_audioMixerService == null)
        {
            return;
        }

        // If there are no active standalone channels, the track count and master volume are still
        // set but no items are added, so the next acquire runs this setup again.
        _runtimeAudioTrackCount = Math.Max(_runtimeAudioTrackCount, trackCount);
        _scene.MasterVolume = _audioMixerService.MasterVolume;

        var standaloneChannels = _audioMixerService.GetActiveStandaloneChannels();
        if (standaloneChannels.Count == 0)
        {
            return;
        }
        for (var i = 0; i < standaloneChannels.Count; i++)
        {
            // A throw part way through propagates; the caller's rollback removes the items added
            // before it.
            AddAudioItemForChannelLocked(standaloneChannels[i]);
        }
    }

    /// <summary>
    /// Creates a recording consumer for the channel and publishes it as a hidden scene item whose
    /// properties are copied from the channel. It returns false when the channel is unavailable
    /// before or after the consumer is created. An available channel that returns no consumer
    /// throws. If adding to the scene fails, the item, ids and consumer are undone and the
    /// exception is rethrown.
    /// </summary>
    private bool AddAudioItemForChannelLocked(IAudioChannel ch)
    {
        var audioProvider = ch.CreateRecordingProvider($"Output-{ch.Id}");
        if (audioProvider == null)
        {
            if (!ch.IsAvailable)
            {
                return false;
            }
            throw new InvalidOperationException(
                $"Available audio channel '{ch.Id}' returned no recording consumer.");
        }
        if (!ch.IsAvailable)
        {
            // The channel closed meanwhile: no scene item is published and the
            // consumer is released immediately.
            try { (audioProvider as IDisposable)?.Dispose(); }
            catch (Exception) { }
            return false;
        }
        _audioSceneConsumers.Add(audioProvider);
        // The consumer is recorded before the id is allocated, so a throw from id allocation still
        // leaves it in the list for the caller's rollback to collect.
        var itemId = AllocateAudioSceneItemIdLocked();
        var audioItem = new SceneItem(itemId)
        {
            Name = $"Audio-{ch.Name}",
            Audio = audioProvider,
            AudioSourceId = ch.Id,
            AudioRouting = ch.AudioRouting,
            Visible = false,
            AudioFollowsVisibility = false,
            LoopbackCaptureEndpointId = ResolveLoopbackCaptureEndpointId(ch),
            AudioSyncOffsetNs = AudioSyncOffsetConverter.ToNanoseconds(ch.SyncOffsetSeconds),
            Volume = ch.Volume,
            Muted = ch.Muted
        };
        _audioSceneItems.Add(itemId);
        try
        {
            _scene.AddItem(2, audioItem);
        }
        catch
        {
            // AddItem may have published the item before failing, so it is removed and in-flight
            // reads are drained before the consumer is disposed.
            if (_scene.FindItem(itemId) is not null)
            {
                _scene.RemoveItem(itemId);
                DrainAudioReadEpochs();
            }
            _audioSceneItems.Remove(itemId);
            _audioSceneConsumers.Remove(audioProvider);
            try { (audioProvider as IDisposable)?.Dispose(); }
            catch (Exception) { }
            throw;
        }
        return true;
    }

    /// <summary>
    /// Hands out ids by pre-decrementing a shared counter and skipping any id already in the scene.
    /// Starting from 0, the first id is -1, or -2 if -1 is taken. int.MinValue can itself be
    /// returned; after that the loop condition fails and the method throws.
    /// </summary>
    private int AllocateAudioSceneItemIdLocked()
    {
        while (_nextAudioSceneItemId > int.MinValue)
        {
            var id = --_nextAudioSceneItemId;
            if (_scene.FindItem(id) is null)
            {
                return id;
            }
        }
        throw new InvalidOperationException("Audio scene item ID namespace exhausted.");
    }

    /// <summary>
    /// Changes no counters; it detaches everything only when all three are already zero.
    /// </summary>
    private void ReleaseAudioSceneItemsIfIdle()
    {
        IAudioProvider[]? disposableConsumers;
        lock (_audioItemsLock)
        {
            if (_recordingAudioRefCount > 0 || _streamingAudioRefCount > 0 || _liveAudioRefCount > 0)
            {
                return;
            }
            disposableConsumers = DetachAudioSceneItemsLocked("live-idle");
        }
        DrainAndDisposeAudioSceneConsumers(disposableConsumers, "live-idle");
    }

    /// <summary>
    /// Logs if recording or streaming references are still held, then zeroes all three counters
    /// regardless and detaches every item. Live references are cleared without being reported.
    /// </summary>
    private void ReleaseAllAudioSceneItemsForEngineDispose()
    {
        IAudioProvider[]? disposableConsumers;
        lock (_audioItemsLock)
        {
            if (_recordingAudioRefCount != 0 || _streamingAudioRefCount != 0)
            {
                DiagnosticsLogger.Error(
                    "SceneGraphCaptureEngine",
                    $"Audio ownership invariant failed at DisposeAsync: recording={_recordingAudioRefCount}, " +
                    $"streaming={_streamingAudioRefCount}; forcing terminal detach after output quiescence.");
            }
            _recordingAudioRefCount = 0;
            _streamingAudioRefCount = 0;
            _liveAudioRefCount = 0;
            disposableConsumers = DetachAudioSceneItemsLocked("engine-dispose");
        }
        DrainAndDisposeAudioSceneConsumers(disposableConsumers, "engine-dispose");
    }

    /// <summary>
    /// Walks the snapshot backwards and removes every scene item with this source id. Only
    /// consumers still tracked in _audioSceneConsumers go into the disposal list, so none is
    /// disposed twice. Returns null when nothing matched or when no audio items exist.
    /// </summary>
    private IAudioProvider[]? DetachAudioSceneItemsForSourceLocked(string audioSourceId, string context)
    {
        if (_audioSceneItems.Count == 0)
            return null;

        var snapshot = _scene.GetSnapshot();
        List<IAudioProvider>? detachedConsumers = null;
        for (var i = snapshot.Length - 1; i >= 0; i--)
        {
            var item = snapshot[i];
            if (!string.Equals(item.AudioSourceId, audioSourceId, StringComparison.Ordinal))
                continue;

            _scene.RemoveItem(item.Id);
            _audioSceneItems.Remove(item.Id);
            if (item.Audio is { } consumer && _audioSceneConsumers.Remove(consumer))
            {
                detachedConsumers ??= [];
                detachedConsumers.Add(consumer);
            }
        }
        return detachedConsumers?.ToArray();
    }

    /// <summary>
    /// Removes each tracked item from the scene, then hands back every tracked consumer for
    /// disposal outside the lock.
    /// </summary>
    private IAudioProvider[]? DetachAudioSceneItemsLocked(string context)
    {
        if (_audioSceneItems.Count == 0)
            return null;

        var itemCount = _audioSceneItems.Count;
        for (var i = 0; i < itemCount; i++)
        {
            var itemId = _audioSceneItems[i];
            _scene.RemoveItem(itemId);
        }
        _audioSceneItems.Clear();
        var detachedConsumers = _audioSceneConsumers.ToArray();
        _audioSceneConsumers.Clear();
        // Reset to 1 so the next setup takes the requested count through Math.Max instead of
        // keeping the old width.
        _runtimeAudioTrackCount = 1;
        return detachedConsumers;
    }

    /// <summary>
    /// A null array is a no-op. Otherwise read epochs are drained once for the whole batch and each
    /// consumer is disposed, with failures swallowed so one bad consumer does not stop the rest.
    /// </summary>
    private void DrainAndDisposeAudioSceneConsumers(IAudioProvider[]? consumers, string context)
    {
        if (consumers is null)
            return;

        // Fence in-flight audio reads before disposing the consumers.
        DrainAudioReadEpochs();
        for (var i = 0; i < consumers.Length; i++)
        {
            try { (consumers[i] as IDisposable)?.Dispose(); }
            catch (Exception) { }
        }
    }
}
