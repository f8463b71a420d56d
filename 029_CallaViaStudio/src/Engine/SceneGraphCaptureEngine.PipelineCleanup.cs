/*
 * Tears down output pipelines and starts the NDI output for the scene-graph capture engine.
 * Separate-audio sinks, recording path leases and shared GPU leases are taken from their
 * OutputInstance before being completed, rolled back or disposed, so a second call finds nothing
 * left to close. Failures that leave native resources alive are recorded for GPU recovery, and
 * failures met during one cleanup are merged into a single exception. Deferred reaps wait for a
 * pump drain, then release their resources in a fixed order and are kept in a shared task set
 * until they finish, so shutdown can await them. NDI start runs as a small state machine under
 * _ndiLifecycleLock: one background operation builds the session, and it is published only if the
 * engine state still allows it once every sink is registered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SkiaSharp;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Effects;
using CallaVia.Studio.Effects.Maxine;
using CallaVia.Studio.Audio;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.MediaPlayer.FFmpeg;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Recording;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services;
using CallaVia.Studio.Ndi;
using Vortice.Direct3D11;

namespace CallaVia.Studio.Engine;

/// <summary>
/// Композитор + fan-out + per-surface EffectSceneRenderer + D3D11 video preview
/// (с поддержкой эффект-цепочек и оверскана) + D3D11 NV12 capture + D3D11 video
/// render (разделяемое устройство с WebRTC — 0 пиксельного копирования) +
/// NDI-выход + per-source остановка + детерминированный Dispose.
///
/// Очистка происходит ТОЛЬКО через явный вызов Dispose (вызывается программно).
/// </summary>
public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    /// <summary>
    /// Reads the program summary once. The sink is taken from the instance, so a later call returns
    /// null. The loudness and health text is produced only when the audio callback drain is proven.
    /// For an instance with Id 3 the text begins "output=", then its Kind, then "#3 program bus:".
    /// </summary>
    internal static ProgramSummaryReport? TakeProgramSummary(
        OutputInstance instance,
        Task? audioLeaseDrain)
    {
        var sink = instance.ProgramSummary;
        if (sink == null)
        {
            return null;
        }

        // The sink is cleared before the drain check, so the not-proven branch also uses it up and
        // the measurement is never read later.
        instance.ProgramSummary = null;
        // A null drain task counts as not proven. So does one that is still running, faulted or
        // canceled. Only a task that completed successfully lets the sink be read.
        if (audioLeaseDrain == null ||
            !audioLeaseDrain.IsCompletedSuccessfully)
        {
            return new ProgramSummaryReport(
                $"output={instance.Kind}#{instance.Id} program bus: not read: the audio callback drain was not proven",
                IsProblem: true);
        }
        // Выбранная аудиошина и оценка целостности присоединены к тому же видеозавершению. Обе функции
        // читают только те же принятые owner-образцы: ни одна из них не меняет порядок конвейера.
        string bus = sink.SummarizeLoudness()?.DescribeProgramme()
                     ?? "not measured: the program format differs from the meter";
        // The report is flagged as a problem exactly when the health summary has damage. A missing
        // loudness summary only changes the text, not the flag.
        ProgramHealth health = sink.SummarizeHealth();
        return new ProgramSummaryReport(
            $"output={instance.Kind}#{instance.Id} program bus: {bus}; health: {health.Describe()}",
            health.HasDamage);
    }

    /// <summary>
    /// Builds a fixed AAC, 48 kHz, stereo config for streaming. Settings must not be null but are
    /// not read here. The bitrate must be positive and is passed through unchanged, with no ×1000
    /// scaling, unlike the recording config below.
    /// </summary>
    internal static EncoderConfig CreateStreamingAudioEncoderConfig(
        StreamingSettings settings, int audioBitrate)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (audioBitrate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(audioBitrate));
        }

        return new EncoderConfig
        {
            AudioCodec = "aac",
            AudioSampleRate = 48000,
            AudioChannels = 2,
            AudioBitrate = audioBitrate
        };
    }

    internal static EncoderConfig CreateRecordingAudioEncoderConfig(RecorderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A zero or negative recorder bitrate falls back to 128. The value is then multiplied by
        // 1000, so 128 becomes 128000 and 192 becomes 192000. The checked multiply throws
        // OverflowException for any value above 2147483.
        int audioBitrate = settings.AudioBitrate > 0
            ? settings.AudioBitrate
            : 128;
        return new EncoderConfig
        {
            AudioCodec = RecordingAudioCodecMap.ToEncoderName(settings.AudioCodec),
            AudioSampleRate = 48000,
            AudioChannels = 2,
            AudioBitrate = checked(audioBitrate * 1000)
        };
    }

    /// <summary>
    /// Finishes the separate-audio sink, if there is one, and publishes its final paths. The sink
    /// is disposed even when completion fails, and any failure is rethrown only after disposal has
    /// been attempted.
    /// </summary>
    private static async Task CompleteSeparateAudioSinkAsync(OutputInstance instance)
    {
        var sink = instance.TakeSeparateAudioSink();
        if (sink == null)
        {
            return;
        }

        Exception? completionFailure = null;
        try
        {
            await sink.CompleteAsync().ConfigureAwait(false);
            // The paths are assigned only after CompleteAsync returns, so a failed completion
            // leaves the instance's previous path values untouched.
            instance.SeparateAudioPath = sink.FinalPath;
            instance.SeparateAudioPaths = sink.Paths;
        }
        catch (Exception exception)
        {
            completionFailure = exception;
        }

        try
        {
            await sink.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // If only disposal fails, its exception is used. If both steps fail with different
            // exceptions, both go into one AggregateException. If both report the same exception
            // object, it is kept once.
            completionFailure = completionFailure == null
                ? exception
                : completionFailure == exception
                    ? completionFailure
                    : new AggregateException(
                        "Separate-audio publication and disposal failed.", completionFailure, exception);
        }

        if (completionFailure != null)
        {
            // Rethrows through ExceptionDispatchInfo so the original stack trace is kept rather
            // than reset at this frame.
            ExceptionDispatchInfo.Capture(completionFailure).Throw();
        }
    }

    /// <summary>
    /// Rolls back the separate-audio sink and then disposes it, merging failures the same way as
    /// the completion path.
    /// </summary>
    private static async Task RollbackSeparateAudioSinkAsync(OutputInstance instance)
    {
        var sink = instance.TakeSeparateAudioSink();
        if (sink == null)
        {
            return;
        }
        // The published paths are cleared before the rollback is attempted, so even a rollback
        // that throws leaves no separate-audio file advertised on the instance.
        instance.SeparateAudioPath = null;
        instance.SeparateAudioPaths = ImmutableArray<string>.Empty;

        Exception? rollbackFailure = null;
        try
        {
            await sink.RollbackAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            rollbackFailure = exception;
        }

        try
        {
            await sink.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            rollbackFailure = rollbackFailure == null
                ? exception
                : rollbackFailure == exception
                    ? rollbackFailure
                    : new AggregateException(
                        "Separate-audio rollback and disposal failed.", rollbackFailure, exception);
        }

        if (rollbackFailure != null)
        {
            ExceptionDispatchInfo.Capture(rollbackFailure).Throw();
        }
    }

    /// <summary>
    /// Completes the recording artifact path lease if one is still held. Taking it from the
    /// instance makes repeated calls do nothing.
    /// </summary>
    private static void CompleteRecordingArtifactPathLease(OutputInstance instance) =>
        instance.TakeRecordingArtifactPathLease()?.Complete();

    /// <summary>
    /// Abandons the recording path lease. It returns the failure instead of throwing, so callers
    /// can go on with the rest of their cleanup. A null instance or a missing lease returns null,
    /// and the log then shows id=none when the instance itself is null.
    /// </summary>
    private static Exception? AbandonRecordingArtifactPathLease(OutputInstance? instance)
    {
        var lease = instance?.TakeRecordingArtifactPathLease();
        try
        {
            lease?.Abandon();
            return null;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Warn(
                nameof(SceneGraphCaptureEngine),
                $"Recording artifact path lease close failed: id={instance?.Id.ToString() ?? "none"}, error={exception.Message}");
            return exception;
        }
    }

    private async Task StopAndDisposePipelineAsync(OutputInstance instance)
    {
        // The registration scope wraps both Stop and Dispose, so the renderer cannot composite
        // into this pipeline while it is being torn down. A dispose failure is recorded for GPU
        // recovery before it reaches the caller.
        ExternalRendererRegistration? registration = instance.ExternalRendererRegistration;
        await ExternalRendererRegistration.ExecuteAsync(registration, async () =>
        {
            // A missing pipeline needs no stop or dispose, but the registration scope has still
            // been entered and left.
            if (instance.Pipeline == null)
            {
                return;
            }

            // Stop is awaited before disposal. If Stop throws, DisposeOutputPipelineForRecovery is
            // skipped and the exception leaves the registration scope.
            await instance.Pipeline.StopAsync().ConfigureAwait(false);
            DisposeOutputPipelineForRecovery(instance.Pipeline);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposes the shared video sink lease at most once. The field is cleared before Dispose, so a
    /// throwing Dispose is not retried by a later call. The failure is recorded for GPU recovery
    /// and then rethrown.
    /// </summary>
    private void DisposeSharedVideoSinkLease(OutputInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        IDisposable? lease = instance.SharedVideoSinkLease;
        if (lease is null)
        {
            return;
        }

        instance.SharedVideoSinkLease = null;
        try
        {
            lease.Dispose();
        }
        catch (Exception exception)
        {
            RecordGpuRecoveryCleanupFailure(exception, lease);
            throw;
        }
    }

    private void DisposeSharedSubmissionObserverLease(OutputInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // The atomic exchange lets only one caller receive the lease, so concurrent cleanups
        // cannot dispose it twice.
        IDisposable? lease = Interlocked.Exchange(
            ref instance.SharedSubmissionObserverLease,
            null);
        if (lease is null)
        {
            return;
        }

        try
        {
            lease.Dispose();
        }
        catch (Exception exception)
        {
            // A dispose failure is recorded for GPU recovery against the lease itself before it
            // propagates to the deferred reap.
            RecordGpuRecoveryCleanupFailure(exception, lease);
            throw;
        }
    }

    /// <summary>
    /// Disposes the shared output lease with a sticky failure. A failure stored earlier is returned
    /// again without retrying, and cleanupCompleted stays false. A missing lease counts as
    /// completed. A successful Dispose returns null.
    /// </summary>
    private Exception? DisposeSharedOutputLease(
        OutputInstance instance,
        out bool cleanupCompleted)
    {
        cleanupCompleted = false;
        if (instance.SharedOutputCleanupFailure is { } previous)
        {
            return previous;
        }
        IDisposable? lease = instance.SharedOutputLease;
        if (lease == null)
        {
            cleanupCompleted = true;
            return null;
        }
        // Cleared before Dispose, so the live lease field never points at a lease whose disposal
        // has already been attempted.
        instance.SharedOutputLease = null;
        Exception? failure;
        try
        {
            lease.Dispose();
            cleanupCompleted = true;
            return null;
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        // On failure the lease stays reachable through FailedSharedOutputLease, and the
        // registration keeps the instance as its owner, so GPU recovery can still find what was
        // not released.
        if (!cleanupCompleted)
        {
            instance.FailedSharedOutputLease = lease;
            instance.SharedOutputCleanupFailure = failure;
            if (instance.ExternalRendererRegistration is { } registration)
            {
                registration.RetainedOwner = instance;
            }
            // Only the first engine-wide cleanup failure is stored; a later failure leaves the
            // earlier one in place.
            Interlocked.CompareExchange(ref _gpuRecoveryCleanupFailure, failure, null);
            // A failure while recording or logging the cleanup failure is wrapped together with it
            // rather than replacing it.
            try { RecordGpuRecoveryCleanupFailure(failure, instance); }
            catch (Exception recordFailure) { failure = new AggregateException(failure, recordFailure); }
            try
            {
                DiagnosticsLogger.Warn(
                    nameof(SceneGraphCaptureEngine),
                    $"Shared-output lease dispose failed (id={instance.Id}, kind={instance.Kind}): {failure.Message}");
            }
            catch (Exception logFailure)
            {
                failure = new AggregateException(failure, logFailure);
            }
            // Stored again after the merges, so later calls return the combined exception,
            // including any recording or logging failure.
            instance.SharedOutputCleanupFailure = failure;
        }
        return failure;
    }

    private void DrainAudioReadEpochs()
    {
        // Drain callbacks already entered by the audio engine's fixed render thread before reading
        // their shared pends. Start/stop calls are prevented from overlapping teardown by owner
        // lifecycle ordering, so this stale set cannot acquire a subsequent epoch.
        _compositorService?.AudioMixDriver.DrainInFlightTicks();
        // The pipeline set is copied under _pipelineLock, and each drain runs after the lock is
        // released, so DrainInFlightAudioMix never runs while the lock is held. The list is
        // created only when the set is not empty.
        List<OutputPipeline>? pipelines = null;
        using (_pipelineLock.EnterScope())
        {
            foreach (var pipeline in _audioReadPipelines) (pipelines ??= []).Add(pipeline);
        }
        if (pipelines == null) return;
        for (int index = 0; index < pipelines.Count; index++)
            pipelines[index].DrainInFlightAudioMix();
    }

    /// <summary>
    /// Starts the reap at once and adds its task to the deferred set so shutdown can await it. The
    /// task is added before the observer starts, so the observer's Remove always finds the entry
    /// even if the reap has already finished. The reap task is returned to the caller. A drain
    /// failure appears in it only when propagateDrainFailure is true or the drain itself completed.
    /// </summary>
    internal Task SchedulePipelineDisposeAfterDrain(
        OutputInstance instance,
        Task drainCompletion,
        string context,
        bool finalizeRuntimeMetrics = true,
        bool propagateDrainFailure = false)
    {
        var cleanup = ReapPipelineAfterDrainAsync(
            instance,
            drainCompletion,
            context,
            finalizeRuntimeMetrics,
            propagateDrainFailure);
        using (_deferredCleanupLock.EnterScope())
        {
            _deferredCleanupTasks.Add(cleanup);
        }

        ObserveDeferredCleanupAsync(cleanup, instance.Id, context);
        return cleanup;
    }

    /// <summary>
    /// Waits for the output's drain, then releases its pipeline, leases, audio ownership and
    /// metrics in that order. Shared resources are touched only after the drain has completed.
    /// Every step in the finally block runs even if an earlier one throws, and the collected
    /// failure is thrown once at the end.
    /// </summary>
    private async Task ReapPipelineAfterDrainAsync(
        OutputInstance instance,
        Task drainCompletion,
        string context,
        bool finalizeRuntimeMetrics,
        bool propagateDrainFailure)
    {
        // drainCompleted decides whether the shared output lease may be disposed in the finally
        // block. pipelineCleanupCompleted decides whether metrics are completed or failed.
        bool drainCompleted = false;
        bool pipelineCleanupCompleted = false;
        ExceptionDispatchInfo? pipelineCleanupFailure = null;
        try
        {
            // The pump has stopped accepting new records, but a timed-out render/submission stage is
            // intentionally given no deadline. Bounding this await while still detaching epochs or
            // disposing shared resources would recycle them under native commands that were enqueued
            // before the timeout. The await work runs outside _pipelineLock.
            await drainCompletion.ConfigureAwait(false);
            drainCompleted = true;
            // The sink is active until the drained worker joins. Disposing it first could leave the
            // draining worker holding a surface that cleanup just destroyed.
            DisposeSharedSubmissionObserverLease(instance);
            DisposeTrackedOutputPipeline(instance);
            pipelineCleanupCompleted = true;
            DiagnosticsLogger.Log(
                nameof(SceneGraphCaptureEngine),
                $"Deferred output cleanup reaped: id={instance.Id}, kind={instance.Kind}, context={context}");
        }
        catch (Exception exception)
        {
            // A caller may explicitly request the failure (User Stop reports a non-drained output),
            // while automatic cleanup remains fire-and-forget. If the drain itself has completed,
            // recovery maintenance may also need to see the failed output's terminal state.
            if (drainCompleted || propagateDrainFailure)
            {
                // When the drain failed and propagation was not requested, the failure is logged
                // and recorded for recovery but is not thrown from this task.
                pipelineCleanupFailure = ExceptionDispatchInfo.Capture(exception);
            }
            try
            {
                if (!drainCompleted)
                {
                    // Drain timeout means an epoch read or a pipeline native submission remains
                    // enqueued. Escalate the device -- it cancels the POSTED read waiter (frees
                    // the audio driver) and destroys every live child -- WITHOUT disposing the
                    // pipeline / shared resources (the still-running worker owns them).
                    RecordGpuRecoveryCleanupFailure(exception, instance);
                }
                DiagnosticsLogger.Error(
                    nameof(SceneGraphCaptureEngine),
                    $"Deferred output cleanup failed: id={instance.Id}, kind={instance.Kind}, context={context}: {exception}");
            }
            catch (Exception cleanupException)
            {
                // If recording or logging itself throws, both exceptions are combined and replace
                // any failure captured earlier.
                pipelineCleanupFailure = ExceptionDispatchInfo.Capture(
                    new AggregateException(exception, cleanupException));
            }
        }
        finally
        {
            // This runs only after the drain completed; an undrained output keeps its lease for GPU
            // recovery. A failed lease dispose is remembered on the instance, so a later call
            // returns the same failure and does not dispose the lease again.
            Exception? sharedLeaseFailure = drainCompleted
                ? DisposeSharedOutputLease(
                    instance,
                    out _)
                : null;
            // A shared-lease failure marks the cleanup as incomplete, so metrics below are failed
            // rather than completed, even if the pipeline was disposed.
            if (sharedLeaseFailure is not null)
            {
                pipelineCleanupCompleted = false;
                pipelineCleanupFailure = ExceptionDispatchInfo.Capture(
                    pipelineCleanupFailure is null
                        ? sharedLeaseFailure
                        : new AggregateException(
                            pipelineCleanupFailure.SourceException,
                            sharedLeaseFailure));
            }
            try
            {
                // Audio-level tap ownership is released whether or not the drain completed. Its
                // failure is recorded and logged without skipping the audio-item release that
                // follows.
                await ReleaseOutputInstanceAudioLevelTapOwnershipAsync(instance)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                pipelineCleanupFailure = CaptureCleanupFailure(pipelineCleanupFailure, exception);
                try
                {
                    RecordGpuRecoveryCleanupFailure(exception, instance);
                    DiagnosticsLogger.Error(
                        nameof(SceneGraphCaptureEngine),
                        $"Deferred audio-level ownership release failed: id={instance.Id}, kind={instance.Kind}, context={context}: {exception}");
                }
                catch (Exception diagnosticsException)
                {
                    pipelineCleanupFailure = CaptureCleanupFailure(
                        pipelineCleanupFailure,
                        diagnosticsException);
                }
            }
            try
            {
                // Released after the level tap. It has its own try so a failure here cannot hide
                // an earlier one: both are folded through CaptureCleanupFailure.
                ReleaseOutputInstanceAudioItemsOwnership(instance);
            }
            catch (Exception exception)
            {
                pipelineCleanupFailure = CaptureCleanupFailure(pipelineCleanupFailure, exception);
                try
                {
                    RecordGpuRecoveryCleanupFailure(exception, instance);
                    DiagnosticsLogger.Error(
                        nameof(SceneGraphCaptureEngine),
                        $"Deferred audio-item ownership release failed: id={instance.Id}, kind={instance.Kind}, context={context}: {exception}");
                }
                catch (Exception diagnosticsException)
                {
                    pipelineCleanupFailure = CaptureCleanupFailure(
                        pipelineCleanupFailure,
                        diagnosticsException);
                }
            }
            // Metrics are completed only after a full reap with no failure, and failed whenever a
            // failure was captured. A drain that failed without propagation and with no later
            // failure leaves both flags unset, so neither call is made.
            if (finalizeRuntimeMetrics)
            {
                try
                {
                    if (pipelineCleanupCompleted && pipelineCleanupFailure == null)
                    {
                        CompleteOutputRuntimeMetrics(instance);
                    }
                    else if (pipelineCleanupFailure != null)
                    {
                        FailOutputRuntimeMetrics(instance, pipelineCleanupFailure.SourceException);
                    }
                }
                catch (Exception exception)
                {
                    pipelineCleanupFailure = CaptureCleanupFailure(pipelineCleanupFailure, exception);
                }
            }
        }

        // Thrown only after every release step in the finally block has run. ExceptionDispatchInfo
        // keeps the original stack trace.
        pipelineCleanupFailure?.Throw();
    }

    /// <summary>
    /// Removes the cleanup task from the deferred set once it finishes, whether it succeeded or
    /// failed. The cleanup's exception still propagates into the task returned here.
    /// </summary>
    private async Task ObserveDeferredCleanupAsync(Task cleanup, int outputId, string context)
    {
        try
        {
            await cleanup.ConfigureAwait(false);
        }
        finally
        {
            using (_deferredCleanupLock.EnterScope())
            {
                _deferredCleanupTasks.Remove(cleanup);
            }
        }
    }

    /// <summary>
    /// Awaits deferred cleanups until a snapshot finds none pending. Each pass copies the
    /// unfinished tasks under the lock and awaits them outside it. The loop repeats because
    /// cleanups scheduled during the wait join the set. Tasks that are already complete but not yet
    /// removed are skipped. If any awaited task faulted, WhenAll rethrows once all of them have
    /// finished, and the loop ends with that exception.
    /// </summary>
    private async Task AwaitDeferredCleanupAsync()
    {
        while (true)
        {
            List<Task>? pendingCleanup = null;
            using (_deferredCleanupLock.EnterScope())
            {
                foreach (var cleanup in _deferredCleanupTasks)
                {
                    if (!cleanup.IsCompleted)
                    {
                        (pendingCleanup ??= []).Add(cleanup);
                    }
                }
            }

            if (pendingCleanup == null)
            {
                return;
            }

            // Lifecycle faults are external restart boundaries after their detached drains complete.
            // CancellationRequested is NOT an abandonment boundary: it is set by the orderly
            // detached-teardown and GPU-recovery drains included in this snapshot. Returning on that
            // flag lets recovery dispose GPU state while those operations are still asynchronous.
            await Task.WhenAll(pendingCleanup).ConfigureAwait(false);
        }
    }

    private void EnsurePropertySyncTimerRunning()
    {
        // The timer is started only when it exists and at least one recording, stream or
        // projection is active.
        if (_propertySyncTimer != null && (HasAnyRecording() || HasAnyStreaming() || _projecting))
        {
            _propertySyncTimer.Start();
        }
    }

    private void StopPropertySyncTimerIfIdle()
    {
        // The timer stops only when nothing needs property sync. A null timer is ignored.
        if (!HasAnyRecording() && !HasAnyStreaming() && !_projecting)
        {
            _propertySyncTimer?.Stop();
        }
    }

    /// <summary>
    /// Copies mixer channel settings into scene items. The master channel sets the scene's
    /// MasterVolume. Every other channel whose Id matches an item's AudioSourceId updates that
    /// item; channels with no matching item are skipped.
    /// </summary>
    private void SyncAudioChannelProperties()
    {
        if (_audioMixerService == null) return;

        _scene.MasterVolume = _audioMixerService.MasterVolume;

        var channels = _audioMixerService.Channels;
        var snapshot = _scene.GetSnapshot();

        // The map is rebuilt from a fresh snapshot on each call, so items removed from the scene
        // are dropped. Items without audio or without a source id are never mapped. If two items
        // share a source id, the later one in the snapshot wins.
        _audioItemMap.Clear();
        for (var i = 0; i < snapshot.Length; i++)
        {
            var item = snapshot[i];
            if (item.Audio != null && !string.IsNullOrEmpty(item.AudioSourceId))
            {
                _audioItemMap[item.AudioSourceId] = item;
            }
        }

        for (var i = 0; i < channels.Count; i++)
        {
            var channel = channels[i];
            if (channel.Kind == AudioChannelKind.Master) continue;
            if (!_audioItemMap.TryGetValue(channel.Id, out var item)) continue;

            ApplyAudioChannelProperties(item, channel);
        }
    }

    /// <summary>
    /// Copies volume, mute, routing, loopback endpoint and sync offset from the channel to the
    /// item. The offset is converted from the channel's seconds to the item's nanoseconds.
    /// </summary>
    private static void ApplyAudioChannelProperties(SceneItem item, IAudioChannel channel)
    {
        item.Volume = channel.Volume;
        item.Muted = channel.Muted;
        item.AudioRouting = channel.AudioRouting;
        item.LoopbackCaptureEndpointId = ResolveLoopbackCaptureEndpointId(channel);
        item.AudioSyncOffsetNs = AudioSyncOffsetConverter.ToNanoseconds(channel.SyncOffsetSeconds);
    }

    /// <summary>
    /// Sets opacity to 0; the result is whatever UpdateItem reports for this item id.
    /// </summary>
    public bool HideForAnimation(int itemId) =>
        _scene.UpdateItem(itemId, item => item.Opacity = 0f);

    /// <summary>
    /// Restores opacity to 1, the counterpart of HideForAnimation.
    /// </summary>
    public bool ShowAfterAnimation(int itemId) =>
        _scene.UpdateItem(itemId, item => item.Opacity = 1f);

    public Task<bool> StartNdiOutputAsync(
        string sourceName,
        int fps = 30,
        AudioOutputSelection? audioOutputSelection = null)
    {
        // A null lifecycle token means a transient operation cannot be admitted now, so the start
        // reports false without touching NDI state.
        using var lifecycle = TryBeginTransientLifecycleOperation();
        if (lifecycle is null)
        {
            return Task.FromResult(false);
        }

        return StartNdiOutputCoreAsync(sourceName, fps, audioOutputSelection);
    }

    private Task<bool> StartNdiOutputCoreAsync(
        string sourceName,
        int fps,
        AudioOutputSelection? audioOutputSelection)
    {
        // The audio selection is validated against the scene's routing before any geometry,
        // runtime or state check.
        ValidateAudioOutputSelectionForAdmission(
            audioOutputSelection,
            _scene.AudioRouting);
        // NV12 subsamples chroma 2x2, so both dimensions must be even. Fractional downscaled
        // working sizes or odd captured dimensions are valid for RGBA but not this sender format.
        if (string.IsNullOrWhiteSpace(sourceName) || fps <= 0 ||
            _width <= 0 || _height <= 0 || (_width & 1) != 0 || (_height & 1) != 0)
        {
            DiagnosticsLogger.Warn(
                nameof(SceneGraphCaptureEngine),
                "NDI-выход не запущен: packed NV12 требует непустое имя, положительный FPS и " +
                $"чётную геометрию; name='{sourceName}', size={_width}x{_height}, fps={fps}.");
            return Task.FromResult(false);
        }

        // Without an available runtime or a sender factory the start fails softly with false. The
        // reason comes from the runtime when it exists.
        if (_ndiRuntime == null || !_ndiRuntime.IsAvailable || _ndiSenderFactory == null)
        {
            DiagnosticsLogger.Warn(
                nameof(SceneGraphCaptureEngine),
                "NDI-выход не запущен: runtime недоступен (" +
                (_ndiRuntime?.UnavailableReason ?? "не сконфигурирован") + ").");
            return Task.FromResult(false);
        }

        if (_compositorService == null)
        {
            DiagnosticsLogger.Warn(
                nameof(SceneGraphCaptureEngine),
                "NDI-выход требует SceneCompositorService (render driver).");
            return Task.FromResult(false);
        }

        // NDI is otherwise a second encoder/video render sink. Bound its delivery cadence and
        // frame state to the public 60 FPS contract instead of honouring arbitrary positive FPS.
        var fpsPlan = OutputFpsPlan.Compute(SceneCompositorService.CanvasFps, fps);
        // Requests above the canvas rate are capped and logged. The session config uses
        // EffectiveFps, not the requested value.
        if (fpsPlan.WasCapped)
        {
            DiagnosticsLogger.Warn(
                nameof(SceneGraphCaptureEngine),
                $"NDI fps {fps} exceeds canvas 60; " +
                $"capped to {fpsPlan.EffectiveFps}.");
        }

        // The config is compared with == below, so a repeated call with the same arguments joins
        // or confirms the existing session instead of starting another.
        var config = new NdiSessionConfig(
            sourceName,
            _width,
            _height,
            fpsPlan.EffectiveFps,
            audioOutputSelection);
        NdiStartOperation? operation = null;
        Task? stopTask = null;
        using (_ndiLifecycleLock.EnterScope())
        {
            // Starts are refused while NDI is being disposed, while a canvas reconfiguration is
            // pending or has failed, and while GPU recovery admission is held.
            if (_ndiDisposeRequested ||
                Volatile.Read(ref _canvasReconfigurationToken) != null ||
                _canvasReconfigurationFailure != null ||
                Volatile.Read(ref _gpuRecoveryAdmission) != null)
            {
                return Task.FromResult(false);
            }
            // Running returns true only for an identical config. Starting shares the pending
            // completion for an identical config. Stopping waits for the stop and retries. Faulted
            // refuses. Any other state creates a new operation and marks it Starting.
            switch (_ndiOutputState)
            {
                case NdiOutputState.Running:
                    return Task.FromResult(_ndiOutputSession?.Config == config);
                case NdiOutputState.Starting:
                    return _ndiStartOperation?.Config == config
                        ? _ndiStartOperation.Completion.Task
                        : Task.FromResult(false);
                case NdiOutputState.Stopping:
                    stopTask = _ndiStopTask ?? Task.CompletedTask;
                    break;
                case NdiOutputState.Faulted:
                    DiagnosticsLogger.Warn(
                        nameof(SceneGraphCaptureEngine),
                        "NDI-выход удерживает ресурсы после сбоя cleanup; повторный Start запрещён до успешного Stop.");
                    return Task.FromResult(false);
                default:
                    operation = new NdiStartOperation(config);
                    _ndiStartOperation = operation;
                    _ndiOutputState = NdiOutputState.Starting;
                    _lastNdiOutputPumpDiagnostics = null;
                    break;
            }
        }

        if (operation == null)
        {
            // stopTask is set whenever operation is still null here, because Stopping is the only
            // branch that leaves the lock without returning or creating an operation.
            return StartNdiOutputAfterStopAsync(config, stopTask!);
        }

        // The start runs in the background; its outcome reaches the caller only through the
        // operation's Completion.
        _ = RunNdiStartAsync(operation);
        return operation.Completion.Task;
    }

    /// <summary>
    /// Retries through the public entry point, so admission, validation and the state switch all
    /// run again after the stop. A faulted stopTask throws here and no replacement is started.
    /// </summary>
    private async Task<bool> StartNdiOutputAfterStopAsync(
        NdiSessionConfig config,
        Task stopTask)
    {
        // Complete the owner's retained stop/cleanup task before requesting a replacement session.
        // A failed stop is reported to the caller instead of starting a replacement.
        await stopTask.ConfigureAwait(false);
        return await StartNdiOutputAsync(
            config.SourceName,
            config.Fps,
            config.AudioOutputSelection).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds an NDI session step by step: output id and metrics, GPU renderer, sender, NV12
    /// readback, send pump, video sink, audio sink, an optional audio bus readiness wait, then the
    /// compositor. Cancellation is checked between steps. A failure after the session exists goes
    /// through FailNdiStartAsync. A failure before that goes through FailNdiBootstrap.
    /// </summary>
    private async Task RunNdiStartAsync(NdiStartOperation operation)
    {
        NdiOutputSession? session = null;
        try
        {
            int outputId = AllocateNdiOutputId();
            var runtimeMetrics = MetricsExporter.RegisterOutputRuntimeMetrics(
                outputId,
                OutputSessionKind.Ndi);
            session = new NdiOutputSession(
                operation.Config,
                outputId,
                runtimeMetrics);
            runtimeMetrics.PublishVideoFormat(
                operation.Config.Width,
                operation.Config.Height,
                operation.Config.Fps,
                1);
            // Renderer creation runs on the thread pool. The renderer is read back from
            // _gpuRenderer afterwards because EnsureGpuRenderer returns nothing.
            await Task.Run(EnsureGpuRenderer).ConfigureAwait(false);
            operation.Cancellation.Token.ThrowIfCancellationRequested();
            var renderer = _gpuRenderer;
            if (renderer == null)
            {
                DiagnosticsLogger.Warn(
                    nameof(SceneGraphCaptureEngine),
                    "NDI-выход: нет GPU renderer.");
                await FailNdiStartAsync(operation, session).ConfigureAwait(false);
                return;
            }

            // Frame size and rate travel with each frame the sender is given; it is created by name.
            var sender = await Task.Run(() => _ndiSenderFactory!.Create(operation.Config.SourceName))
                .ConfigureAwait(false);
            // Stored on the session before the IsActive check, so a failed start can still release
            // the sender through the session.
            session.Sender = sender;
            if (!sender.IsActive)
            {
                await FailNdiStartAsync(operation, session).ConfigureAwait(false);
                return;
            }
            operation.Cancellation.Token.ThrowIfCancellationRequested();

            var outW = operation.Config.Width;
            var outH = operation.Config.Height;
            var fps = operation.Config.Fps;
            // Packed NV12 uses one byte per luma sample, so the row stride equals the width.
            var stride = outW;

            // GPU path: render beginning as GPU texture, NV12-encode on GPU (single BGRA,
            // ToneMap → NV12), then read back a fixed-size NV12 frame for each admitted interval.
            Func<Nv12FrameMetadata, Nv12ReadbackResult>? readback = null;
            // Readback setup runs inside the output pipeline registration. Its lease is written
            // straight into the session so failure paths can release it.
            ExternalRendererRegistration.Execute(
                _compositorService.RegisterOutputPipeline(),
                () => readback = EnableCaptureOutput(renderer, outW, outH, out session.ReadbackLease));

            // NDI's typed sender lease owns the settled metadata contract while its own video/
            // audio/preview leases keep the sender open because video remains mandatory.
            var programSender = sender as INdiProgramOutputSender ??
                throw new InvalidOperationException("NDI output requires a timestamp-aware program sender.");
            // The buffer holds the full Y plane plus the half-size interleaved UV plane. For
            // 1920x1080: 1920*1080*3 = 6220800, halved to 3110400 bytes. The checked multiply
            // throws before the division on overflow.
            var pump = new OutputFramePump(
                "NdiVideoSend",
                bufferBytes: checked(outH * stride * 3) / 2,
                consume: (payload, span, slot) =>
                {
                    // Only the first slot of a span sends pixels; later slots repeat that frame
                    // at their own timestamps.
                    var timestampNs = span.TimestampNs(slot);
                    if (slot == span.FirstSlot)
                        programSender.SendProgramVideoNv12(payload, outW, outH, stride, fps, 1, timestampNs);
                    else
                        programSender.RepeatProgramVideoFrame(timestampNs);
                },
                terminalFailure: exception => ScheduleNdiPipelineFailure(operation, session,
                    new Nv12PipelineFailure(Nv12PipelineFailureKind.Fatal, exception)));
            pump.AttachRuntimeMetrics(runtimeMetrics);
            session.Pump = pump;

            // Counts frame failures only to number the warning messages.
            var ndiFailures = 0L;
            var ndiReadbackTracker = new Nv12ReadbackFailureTracker("NDI NV12 readback");
            Exception? ndiReadbackException = null;
            // Each admitted frame is read back. A result that is not ready commits nothing and
            // returns false. A ready frame is copied into the pump's write buffer and committed
            // with its span.
            var outputSink = new SynchronousProgramFrameGpuOutputSink(
                3,
                fps,
                (metadata, span) =>
                {
                    var result = readback!(metadata);
                    // Repeated readback failures become one fatal pipeline failure.
                    // ndiReadbackException is set on the first report, so later repeats do not
                    // schedule it again.
                    if (ndiReadbackTracker.Observe(result.Status) is { } repeatedFailure
                        && ndiReadbackException is null)
                    {
                        ndiReadbackException = new IOException(repeatedFailure.Message, repeatedFailure);
                        ScheduleNdiPipelineFailure(operation, session,
                            new Nv12PipelineFailure(Nv12PipelineFailureKind.Fatal, ndiReadbackException));
                    }
                    if (!result.IsReady) return false;
                    result.Data.Span.CopyTo(pump.BeginWrite());
                    pump.Commit(span);
                    return true;
                },
                requiresCanonicalNv12Surface: () => true,
                pipelineFailure: failure =>
                {
                    DiagnosticsLogger.Warn(
                        nameof(SceneGraphCaptureEngine),
                        $"NDI-выход: ошибка кадра #{Interlocked.Increment(ref ndiFailures)}: {failure.Kind}/{failure.Exception.Message}");
                    ScheduleNdiPipelineFailure(operation, session, failure);
                },
                presentationsDropped: runtimeMetrics.AddSinkQueueDropped);
            // The video sink is registered on the session and named with the output id. Its lease
            // is kept on the session for teardown.
            session.VideoLease = _compositorService.RegisterVideoSink(
                outputSink,
                $"ndi#{outputId}",
                session.MediaAdmission,
                runtimeMetrics);

            operation.Cancellation.Token.ThrowIfCancellationRequested();
            var audioSink = new NdiAudioOutputSink(
                sender,
                operation.Config.AudioOutputSelection);
            // Audio is registered after video and shares the session's media admission and runtime
            // metrics.
            session.AudioLease = _compositorService.AudioMixDriver.RegisterAudioSink(
                audioSink,
                routeId: "ndi-audio",
                session.MediaAdmission,
                runtimeMetrics);
            // The wait happens only when a specific audio output was selected, and it can be
            // canceled through the operation's token.
            if (operation.Config.AudioOutputSelection is not null)
            {
                await WaitForSelectedAudioBusReadinessAsync(
                    [session.AudioLease],
                    operation.Cancellation.Token).ConfigureAwait(false);
            }

            operation.Cancellation.Token.ThrowIfCancellationRequested();
            EnsureCompositorRunning();
            var published = false;
            // The session is published only if, at this point, this operation is still the current
            // Starting one, NDI is not being disposed, GPU recovery is not held and no
            // cancellation was requested. Otherwise the fully built session is released as a
            // failed start.
            using (_ndiLifecycleLock.EnterScope())
            {
                if (!_ndiDisposeRequested &&
                    Volatile.Read(ref _gpuRecoveryAdmission) == null &&
                    _ndiOutputState == NdiOutputState.Starting &&
                    ReferenceEquals(_ndiStartOperation, operation) &&
                    !operation.Cancellation.IsCancellationRequested)
                {
                    runtimeMetrics.MarkRunning();
                    _ndiOutputSession = session;
                    _ndiStartOperation = null;
                    _ndiOutputState = NdiOutputState.Running;
                    published = true;
                }
            }

            if (!published)
            {
                await FailNdiStartAsync(operation, session).ConfigureAwait(false);
                return;
            }
            // The state event and the completion run outside the lock, after the Running state is
            // visible.
            RaiseNdiOutputStateChanged();
            operation.Completion.TrySetResult(true);
            operation.Release();
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
            if (session is not null)
            {
                await FailNdiStartAsync(operation, session).ConfigureAwait(false);
            }
            else
            {
                // Before a session exists there is nothing to tear down, so the pending start is
                // failed with a new cancellation exception that carries the operation's token.
                FailNdiBootstrap(operation, new OperationCanceledException(
                    "NDI output start was canceled before session ownership was created.",
                    operation.Cancellation.Token));
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(
                nameof(SceneGraphCaptureEngine),
                $"StartNdiOutputAsync failed: {exception}");
            if (session is not null)
            {
                await FailNdiStartAsync(operation, session).ConfigureAwait(false);
            }
            else
            {
                FailNdiBootstrap(operation, exception);
            }
        }
    }

    /// <summary>
    /// Sets up a fixed-size transformed CPU readback of the canvas; the caller holds the output
    /// lease and releases it with its output. A missing factory or readback throws.
    /// </summary>
    private Func<Nv12FrameMetadata, Nv12ReadbackResult> EnableCaptureOutput(
        ISceneRenderer renderer, int width, int height, out IDisposable? outputLease)
    {
        // The transform scales the canvas size (_width x _height) to width x height with a bicubic
        // filter, and targets SDR NV12 with BT.709 limited range.
        var outputTransform = OutputVideoTransform.Create(
            width, height,
            OutputResolutionPlan.ResolveScaleKernel(_width, _height, width, height, OutputScaleFilter.Bicubic),
            OutputScaleFilter.Bicubic,
            CallaVia.Studio.Core.Media.VideoSurfaceDescriptor.SdrNv12Bt709Limited,
            null);
        // A missing factory, a failed setup and a null readback all throw the same exception, so
        // the caller never receives a null readback delegate.
        if (_rendererFactory is null
            || !_rendererFactory.TrySetupTransformedCpuReadback(renderer, outputTransform, out var readback, out outputLease)
            || readback is null)
            throw new InvalidOperationException($"An owned fixed-size {width}x{height} GPU readback is unavailable.");
        return readback;
    }
}
