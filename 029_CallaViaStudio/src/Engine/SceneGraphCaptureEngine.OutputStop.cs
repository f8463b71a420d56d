using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Browser;
using CallaVia.Studio.CrashRecovery;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Compositor;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    /// <summary>Stops every Recording output.</summary>
    public async Task StopRecordingAsync()
    {
        // A start still in flight would register a new recording after the snapshot below;
        // cancelling first keeps this stop-all from missing it.
        RequestStartTransactionCancellation(OutputKind.Recording);

        await WaitForStartTransactionsAsync(OutputKind.Recording).ConfigureAwait(false);

        // Snapshot the ids to stop, then stop each through the per-id path. The per-id stop
        // takes _pipelineLock itself and the lock is NOT reentrant, so we must NOT call it
        // while holding the lock — take the id list under the lock, then iterate outside it.
        List<int> recIds;
        lock (_pipelineLock)
            recIds = [.. _registry.Values.Where(i => i.Kind == OutputKind.Recording).Select(i => i.Id)];

        // Each id is stopped even when an earlier one throws; the failures are collected and
        // rethrown together after every sibling has been tried.
        List<ExceptionDispatchInfo> failures = [];
        foreach (int recId in recIds)
        {
            try
            {
                await StopRecordingByIdAsync(recId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CaptureDistinctStopAllFailure(failures, ex, $"recording#{recId}");
            }
        }

        // Join stop transactions that appeared while sibling outputs were stopping.
        try
        {
            // A per-id stop started elsewhere during the loop may still be running; joining it
            // means this call returns only once every recording has settled.
            await WaitForStopTransactionsAsync(OutputKind.Recording).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CaptureDistinctStopAllFailure(failures, ex, "recording concurrent-stop join");
        }
        // No failures returns normally. One failure is rethrown with its original stack trace. Two
        // or more become one AggregateException.
        ThrowStopAllFailures(failures, nameof(StopRecordingAsync));
    }

    /// <summary>
    /// Останавливает ОДИН Recording-output по id. Ничего не делает, если такого
    /// Recording-instance нет. Трогает только заданный id.
    /// </summary>
    public async Task StopRecordingByIdAsync(int id)
    {
        // Waits for any in-flight start of this id to settle before removing it, so a stop never
        // races a half-built output. A stop that the start's rollback already launched comes back
        // as pendingStop instead of an instance.
        var (recInst, pendingStop) = await RemoveInstanceAfterStartSettlesAsync(id, OutputKind.Recording)
            .ConfigureAwait(false);
        if (recInst == null)
        {
            // This id was absent or not a recording. If its start rolled back while
            // we waited, await that pending stop quietly.
            if (pendingStop != null)
            {
                // The rollback's stop owns the teardown; awaiting it here surfaces its failure to
                // this caller without tearing down twice.
                await pendingStop.ConfigureAwait(false);
                return;
            }
            DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                $"StopRecordingByIdAsync: id={id} не найден, не Recording, либо его старт откатился — пропуск.");
            return;
        }

        // The artifact path lease is completed only after a successful stop; a terminal
        // failure recorded on the instance suppresses completion even when the stop call returns.
        bool recordingArtifactLeaseCompleted = false;
        // Any exception before the lease is marked completed, including from StopInstanceAsync,
        // reaches the finally block and abandons the lease, so the path is never left held.
        try
        {
        string? recPath = recInst.Path;
        // The elapsed clock stops before teardown so the reported duration leaves out the drain
        // time.
        recInst.RecordingElapsed?.Stop();
        await StopInstanceAsync(recInst).ConfigureAwait(false);

        // Остановили последнюю запись → больше не метрим.
        if (!HasAnyRecording()) StopMetricsTimerIfNoRecording();
        StopPropertySyncTimerIfIdle();
        // Restart the compositor if other projection outputs remain.
        if (_projectionOutputs.Count > 0) EnsureCompositorRunning();

        // Completion is handed to the completion sink before any UI observer
        // is told that the recording finished. Failed recordings and
        // start rollbacks do not create a false success.
        Exception? terminalFailure = recInst.TerminalFailure;
        // A null path means the start rolled back before a file existed. Completion needs both a
        // path and no terminal failure recorded on the instance.
        if (recPath is not null && terminalFailure is null)
        {
            RecordingOutputCompletion completion = RecordingOutputCompletion.Create(
                id,
                recPath,
                recInst.TerminalRuntimeMetricsObservation,
                recInst.SeparateAudioPath,
                recInst.SeparateAudioPaths);
            // The instance is stopped and no longer registered; release its artifact path lease now.
            CompleteRecordingArtifactPathLease(recInst);
            recordingArtifactLeaseCompleted = true;
            _recordingCompletionSink.Notify(completion);
            _observerEvents.Post(RecordingCompleted, id, completion.Path, "recording completed");
        }
        else if (terminalFailure is null)
        {
            // A clean start rollback is neither a failed recording nor a saved file.
            _observerEvents.Post(StatusChanged, RecordingStatus.Idle, "recording status");
        }
        else
        {
            DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                $"Recording completion suppressed after terminal failure: id={id}, " +
                $"failure={terminalFailure.GetType().Name}: {terminalFailure.Message}");
        }
        }
        finally
        {
            // Without a committed completion, abandon the artifact path lease.
            if (!recordingArtifactLeaseCompleted)
                AbandonRecordingArtifactPathLease(recInst);
        }
    }

    /// <summary>Остановить ВСЕ Streaming-outputs.</summary>
    public async Task StopStreamingAsync()
    {
        // Same order as StopRecordingAsync: cancel pending starts, wait for them to settle, then
        // snapshot the ids so no new stream slips past.
        RequestStartTransactionCancellation(OutputKind.Streaming);

        await WaitForStartTransactionsAsync(OutputKind.Streaming).ConfigureAwait(false);

        // Снимок id (Streaming) под lock, затем по id — lock НЕ рекурсивен (тот же паттерн, что в StopRecordingAsync).
        List<int> ids;
        lock (_pipelineLock)
            ids = [.. _registry.Values.Where(i => i.Kind == OutputKind.Streaming).Select(i => i.Id)];

        List<ExceptionDispatchInfo> failures = [];
        foreach (int sid in ids)
        {
            try
            {
                await StopStreamingByIdAsync(sid).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CaptureDistinctStopAllFailure(failures, ex, $"streaming#{sid}");
            }
        }

        // Join stop transactions that appeared during the iteration.
        try
        {
            await WaitForStopTransactionsAsync(OutputKind.Streaming).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CaptureDistinctStopAllFailure(failures, ex, "streaming concurrent-stop join");
        }
        ThrowStopAllFailures(failures, nameof(StopStreamingAsync));
    }

    /// <summary>
    /// The same exception object can arrive twice, for example from a per-id stop and again from
    /// the concurrent-stop join. The reference check keeps it from being counted and logged twice.
    /// </summary>
    private static void CaptureDistinctStopAllFailure(
        List<ExceptionDispatchInfo> failures,
        Exception failure,
        string output)
    {
        for (int i = 0; i < failures.Count; i++)
        {
            if (ReferenceEquals(failures[i].SourceException, failure))
                return;
        }

        failures.Add(ExceptionDispatchInfo.Capture(failure));
        DiagnosticsLogger.Error(
            nameof(SceneGraphCaptureEngine),
            $"Stop-all cleanup failed for {output}; sibling outputs continue stopping: {failure}");
    }

    private static void ThrowStopAllFailures(
        List<ExceptionDispatchInfo> failures,
        string operation)
    {
        if (failures.Count == 0)
            return;
        if (failures.Count == 1)
            failures[0].Throw();

        Exception[] exceptions = new Exception[failures.Count];
        for (int i = 0; i < failures.Count; i++)
            exceptions[i] = failures[i].SourceException;
        throw new AggregateException(operation + " encountered multiple output teardown failures.", exceptions);
    }

    /// <summary>
    /// Hands the streaming audio encoder to the Windows FFmpeg streaming muxer so the
    /// same encoder provides the codec parameters. Other video encoders are left untouched.
    /// </summary>
    internal static void WireStreamingAudioEncoderToMuxer(
        IVideoEncoder videoEncoder,
        IAudioEncoder? audioEncoder)
    {
        // Any other video encoder type is left alone; only the Windows FFmpeg streaming encoder
        // takes an external audio encoder.
        if (videoEncoder is not Windows.Output.AvcodecStreamingEncoder windows)
            return;

        // Streaming may omit audio.
        if (audioEncoder is null)
            return;
        // Any other audio encoder type fails loudly rather than being skipped, since that muxer
        // has no other source for audio codec parameters.
        if (audioEncoder is not FFmpeg.Output.AvcodecAudioEncoder avcodecAudioEncoder)
        {
            throw new ArgumentException(
                "Windows FFmpeg streaming requires AvcodecAudioEncoder so the same encoder can provide codec parameters to the muxer.",
                nameof(audioEncoder));
        }

        windows.InnerOutput.SetExternalAudioEncoder(avcodecAudioEncoder);
    }

    /// <summary>
    /// Multi-track form: every non-null encoder is handed to the Windows FFmpeg recording muxer
    /// as the external audio encoder for its track index. Null tracks are skipped.
    /// </summary>
    internal static void WireRecordingAudioEncodersToMuxer(
        IVideoEncoder videoEncoder,
        IReadOnlyList<IAudioEncoder?> trackEncoders)
    {
        ArgumentNullException.ThrowIfNull(trackEncoders);
        if (videoEncoder is not Windows.Output.AvcodecVideoEncoder windowsVideoEncoder)
            return;

        // Index i is the track index, so skipping a null entry leaves a gap and does not shift
        // later tracks down.
        for (int i = 0; i < trackEncoders.Count; i++)
        {
            IAudioEncoder? track = trackEncoders[i];
            if (track is null)
                continue;
            if (track is not FFmpeg.Output.AvcodecAudioEncoder avcodecAudioEncoder)
            {
                throw new ArgumentException(
                    $"Windows FFmpeg recording track {i} requires AvcodecAudioEncoder so the same encoder can provide codec parameters to the muxer.",
                    nameof(trackEncoders));
            }

            windowsVideoEncoder.InnerOutput.SetExternalAudioEncoder(i, avcodecAudioEncoder);
        }
    }

    /// <summary>
    /// Остановить ОДИН Streaming-output по id.
    /// </summary>
    public async Task StopStreamingByIdAsync(int id)
    {
        var (inst, pendingStop) = await RemoveInstanceAfterStartSettlesAsync(id, OutputKind.Streaming)
            .ConfigureAwait(false);
        if (inst == null)
        {
            // Absent, not streaming, or rolled back while we waited: safe no-op.
            if (pendingStop != null)
            {
                await pendingStop.ConfigureAwait(false);
                return;
            }
            DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                $"StopStreamingByIdAsync: id={id} не найден, не Streaming, либо его старт откатился — пропуск.");
            return;
        }

        await StopInstanceAsync(inst).ConfigureAwait(false);

        StopPropertySyncTimerIfIdle();
    }

    /// <summary>
    /// Stops one output of any kind by id; a recording's artifact path lease is abandoned afterwards.
    /// </summary>
    private async Task StopOutputByIdAsync(int id)
    {
        // A null kind matches an output of any kind, unlike the typed stop methods.
        var (instance, pendingStop) = await RemoveInstanceAfterStartSettlesAsync(id, null)
            .ConfigureAwait(false);
        if (instance != null)
        {
            try
            {
                await StopInstanceAsync(instance).ConfigureAwait(false);
            }
            finally
            {
                // The lease is always abandoned, never completed, because this path publishes no
                // recording completion.
                if (instance.Kind == OutputKind.Recording)
                    AbandonRecordingArtifactPathLease(instance);
            }
        }
        else if (pendingStop != null)
        {
            await pendingStop.ConfigureAwait(false);
        }
    }

    // StopInstanceAsync ПОДНИМАЕТ любое исключение фазы teardown (а не глотает) — caller видит отказ стопа.
    // По итогу метрики output'а завершаются либо помечаются как проваленные, затем stop-транзакция закрывается.
    private async Task StopInstanceAsync(OutputInstance instance)
    {
        List<Exception>? terminalFailures = null;

        // Each of the three teardown steps runs even when an earlier one throws, so shared audio
        // ownership is released even after a failed core stop.
        try { await StopInstanceCoreAsync(instance).ConfigureAwait(false); }
        catch (Exception ex) { (terminalFailures ??= []).Add(ex); }

        // The core stop may already have released the tap; the ownership flag makes this second
        // attempt do nothing in that case.
        try { await ReleaseOutputInstanceAudioLevelTapOwnershipAsync(instance).ConfigureAwait(false); }
        catch (Exception ex) { (terminalFailures ??= []).Add(ex); }

        try { ReleaseOutputInstanceAudioItemsOwnership(instance); }
        catch (Exception ex) { (terminalFailures ??= []).Add(ex); }

        Exception? stopFailure = terminalFailures == null
            ? null
            : terminalFailures.Count == 1
                ? terminalFailures[0]
                : new AggregateException(
                    $"Output {instance.Kind}#{instance.Id} terminal stop failed.",
                    terminalFailures);

        // A stop can succeed while the instance still carries a terminal failure from runtime;
        // either one marks the metrics as failed.
        Exception? outcomeFailure = stopFailure ?? instance.TerminalFailure;
        if (outcomeFailure == null)
        {
            try
            {
                CompleteOutputRuntimeMetrics(instance, null);
            }
            catch (Exception ex)
            {
                (terminalFailures ??= []).Add(ex);
                // A metrics completion failure is folded into the stop failure so that the stop
                // transaction and the caller both see it.
                stopFailure = terminalFailures.Count == 1
                    ? terminalFailures[0]
                    : new AggregateException(
                        $"Output {instance.Kind}#{instance.Id} terminal stop failed.",
                        terminalFailures);
            }
        }
        else
        {
            FailOutputRuntimeMetrics(instance, outcomeFailure);
        }

        // The stop transaction closes before the rethrow, so anyone waiting on it is released even
        // when the stop fails.
        CompleteStopTransaction(instance, stopFailure);
        if (stopFailure != null)
            ExceptionDispatchInfo.Capture(stopFailure).Throw();
    }

    /// <summary>
    /// Releases the shared audio LevelTap, but only when this instance still owns it.
    /// </summary>
    private async Task ReleaseOutputInstanceAudioLevelTapOwnershipAsync(OutputInstance instance)
    {
        // Per-instance ownership flag is the SINGLE source of release truth: only the
        // instance that actually installed the LevelTap releases it, so a repeated
        // release can never leak a tap or double-release.
        if (instance.TryReleaseAudioLevelTapOwnership())
            await ReleaseAudioLevelTapAsync().ConfigureAwait(false);
    }

    private void ReleaseOutputInstanceAudioItemsOwnership(OutputInstance instance)
    {
        // Only the instance that owns the shared audio items releases them; a second call finds
        // the flag already cleared and returns.
        if (!instance.TryReleaseAudioItemsOwnership()) return;

        switch (instance.Kind)
        {
            case OutputKind.Recording:
                ReleaseAudioSceneItems(forRecording: true);
                break;
            case OutputKind.Streaming:
                ReleaseAudioSceneItems(forRecording: false);
                break;
            default:
                DiagnosticsLogger.Warn(
                    nameof(SceneGraphCaptureEngine),
                    $"Unexpected shared audio ownership on {instance.Kind}#{instance.Id}; ownership cleared.");
                break;
        }
    }

    private async Task StopInstanceCoreAsync(OutputInstance instance)
    {
        List<Exception>? phaseFailures = null;

        // Media admission ends before any drain/join; the cutoff timestamp is taken exactly once
        // and handed to the audio sinks below.
        long mediaCutoffTimestampNs = 0;
        // If this throws, the cutoff stays 0 and teardown goes on, with 0 passed to the video and
        // audio cutoff calls below.
        try { mediaCutoffTimestampNs = instance.StopMediaAdmissionAtCurrentTimestamp(); }
        catch (Exception ex) { (phaseFailures ??= []).Add(ex); }

        List<Task> pendingDrainTasks = [];
        // The drain stays proven unless a detach fallback or the drain wait itself fails;
        // an unproven drain retains the pipeline instead of disposing it.
        bool terminalDrainProven = true;
        // Per-phase outcome: the stopped one-line summary tells a supporter which phase ended
        // HOW — drained / timed-out / detach-failed / none.
        string audioStopOutcome = "none";
        string separateAudioStopOutcome = "none";
        string videoStopOutcome = "none";
        Task? audioLeaseDrain = null;
        bool hadSeparateAudioSink = instance.SeparateAudioSinkLease != null;

        if (instance.VideoSinkLease != null)
        {
            OutputSinkLease<IGpuOutputSink> videoLease = instance.VideoSinkLease;
            try
            {
                // The 2-second stop is a bounded wait. LateSink means the wait ran out, not that
                // the sink was torn down.
                OutputSinkLeaseStopResult videoStopResult = _compositorService != null
                    ? _compositorService.StopVideoSink(videoLease, TimeSpan.FromSeconds(2))
                    : videoLease.Stop(TimeSpan.FromSeconds(2));
                if (videoStopResult == OutputSinkLeaseStopResult.LateSink)
                {
                    // Callbacks still in flight: await their drain below.
                    pendingDrainTasks.Add(videoLease.DrainCompletion);
                    videoStopOutcome = "timed-out";
                }
                else
                {
                    videoStopOutcome = "drained";
                }
            }
            catch (Exception ex)
            {
                (phaseFailures ??= []).Add(ex);
                videoStopOutcome = "detach-failed";
                // Error-path fallback: stop accepting new frames AND still drain
                // callbacks that were already in-flight.
                try
                {
                    // Even after a failed detach, new frames are refused and in-flight callbacks
                    // are still awaited. Only when this fallback also throws is the drain treated
                    // as unproven.
                    videoLease.StopAccepting();
                    pendingDrainTasks.Add(videoLease.DrainCompletion);
                }
                catch (Exception inner)
                {
                    terminalDrainProven = false;
                    phaseFailures ??= [];
                    phaseFailures.Add(inner);
                }
            }
            finally
            {
                // The lease field is cleared on every path so that a repeated stop cannot detach
                // the same sink twice.
                instance.VideoSinkLease = null;
            }
        }

        if (instance.SharedSubmissionObserverLease != null)
        {
            try
            {
                DisposeSharedSubmissionObserverLease(instance);
            }
            catch (Exception ex)
            {
                terminalDrainProven = false;
                (phaseFailures ??= []).Add(ex);
                videoStopOutcome = "shared-observer-detach-failed";
            }
        }

        if (instance.SharedVideoSinkLease != null)
        {
            try
            {
                DisposeSharedVideoSinkLease(instance);
                videoStopOutcome = "shared-drained";
            }
            catch (Exception ex)
            {
                terminalDrainProven = false;
                (phaseFailures ??= []).Add(ex);
                videoStopOutcome = "shared-detach-failed";
            }
        }

        try
        {
            // The cutoff lets portable video stop at the same media timestamp as the audio sinks
            // below.
            await instance.Pipeline.StopPortableVideoAsync(mediaCutoffTimestampNs).ConfigureAwait(false);
            if (instance.Pipeline.IsPortableProgramDriven)
                videoStopOutcome = "portable-drained";
        }
        catch (Exception ex)
        {
            (phaseFailures ??= []).Add(ex);
            videoStopOutcome = "portable-cleanup-failed";
        }

        // Video admission is frozen before audio is stopped, so no video is admitted past the
        // cutoff once audio has ended.
        try { instance.Pipeline.FreezeVideoAdmission(); }
        catch (Exception ex) { (phaseFailures ??= []).Add(ex); }

        OutputSinkLease<IAudioOutputSink>? lease;
        if (instance.AudioSinkLease != null)
        {
            lease = instance.AudioSinkLease;
            try
            {
                var stopResult = _compositorService != null
                    ? await _compositorService.AudioMixDriver
                        .StopAudioSinkAtCutoffAsync(
                            lease,
                            mediaCutoffTimestampNs,
                            TimeSpan.FromSeconds(2))
                        .ConfigureAwait(false)
                    : lease.Stop(TimeSpan.FromSeconds(2));
                if (stopResult == OutputSinkLeaseStopResult.LateSink)
                {
                    pendingDrainTasks.Add(lease.DrainCompletion);
                    // audioLeaseDrain is kept apart from pendingDrainTasks because the program
                    // summary needs the main audio drain alone. The separate-audio lease below
                    // never sets it.
                    audioLeaseDrain = lease.DrainCompletion;
                    audioStopOutcome = "timed-out";
                }
                else
                {
                    audioLeaseDrain = Task.CompletedTask;
                    audioStopOutcome = "drained";
                }
            }
            catch (Exception ex)
            {
                (phaseFailures ??= []).Add(ex);
                audioStopOutcome = "detach-failed";
                try
                {
                    lease.StopAccepting();
                    pendingDrainTasks.Add(lease.DrainCompletion);
                    audioLeaseDrain = lease.DrainCompletion;
                }
                catch (Exception inner)
                {
                    terminalDrainProven = false;
                    phaseFailures ??= [];
                    phaseFailures.Add(inner);
                }
            }
            finally
            {
                instance.AudioSinkLease = null;
                // The sink count and spectrum tap are adjusted in finally, so the count drops
                // exactly once per audio lease, even when the stop throws.
                try { DecrementAudioOutputSinkCount(); }
                catch (Exception ex) { (phaseFailures ??= []).Add(ex); }
                try { ReleaseSpectrumTapIfIdle(); }
                catch (Exception ex) { (phaseFailures ??= []).Add(ex); }
            }
        }

        if (instance.SeparateAudioSinkLease != null)
        {
            lease = instance.SeparateAudioSinkLease;
            try
            {
                var stopResult = _compositorService != null
                    ? await _compositorService.AudioMixDriver
                        .StopAudioSinkAtCutoffAsync(
                            lease,
                            mediaCutoffTimestampNs,
                            TimeSpan.FromSeconds(2))
                        .ConfigureAwait(false)
                    : lease.Stop(TimeSpan.FromSeconds(2));
                if (stopResult == OutputSinkLeaseStopResult.LateSink)
                {
                    pendingDrainTasks.Add(lease.DrainCompletion);
                    separateAudioStopOutcome = "timed-out";
                }
                else
                {
                    separateAudioStopOutcome = "drained";
                }
            }
            catch (Exception ex)
            {
                (phaseFailures ??= []).Add(ex);
                separateAudioStopOutcome = "detach-failed";
                try { lease.StopAccepting(); pendingDrainTasks.Add(lease.DrainCompletion); }
                catch (Exception inner) { terminalDrainProven = false; phaseFailures ??= []; phaseFailures.Add(inner); }
            }
            finally
            {
                instance.SeparateAudioSinkLease = null;
            }
        }

        if (pendingDrainTasks.Count > 0)
        {
            DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                $"Output stop exceeded bounded callback diagnostic window; awaiting terminal drain: id={instance.Id}, kind={instance.Kind}");
            try
            {
                // Callbacks are awaited here with no timeout; the earlier 2-second waits only
                // chose whether to log the warning above.
                await Task.WhenAll(pendingDrainTasks).ConfigureAwait(false);
                // The drain completed after all: record that it was awaited.
                if (audioStopOutcome == "timed-out") audioStopOutcome = "timed-out→drain-awaited";
                if (audioStopOutcome == "detach-failed") audioStopOutcome = "detach-failed→drain-awaited";
                if (separateAudioStopOutcome == "timed-out") separateAudioStopOutcome = "timed-out→drain-awaited";
                if (separateAudioStopOutcome == "detach-failed") separateAudioStopOutcome = "detach-failed→drain-awaited";
                if (videoStopOutcome == "timed-out") videoStopOutcome = "timed-out→drain-awaited";
                if (videoStopOutcome == "detach-failed") videoStopOutcome = "detach-failed→drain-awaited";
            }
            catch (Exception ex)
            {
                terminalDrainProven = false;
                (phaseFailures ??= []).Add(ex);
            }
        }

        LogProgramSummary(instance, audioLeaseDrain);

        // Per-instance LevelTap ownership release: only the instance that installed the tap releases it.
        try { await ReleaseOutputInstanceAudioLevelTapOwnershipAsync(instance).ConfigureAwait(false); }
        catch (Exception ex) { (phaseFailures ??= []).Add(ex); }

        // The pipeline is stopped and disposed only when the callback drain is proven;
        // otherwise it is retained and the retention is logged.
        bool pipelineStopSucceeded = false;
        string pipelineStopOutcome;
        // A pipeline whose callbacks may still run is not disposed; it is retained and logged
        // instead, so no callback touches a disposed object.
        if (terminalDrainProven)
        {
            try
            {
                await StopAndDisposePipelineAsync(instance).ConfigureAwait(false);
                pipelineStopSucceeded = true;
                pipelineStopOutcome = "stopped+disposed";
            }
            catch (Exception ex)
            {
                (phaseFailures ??= []).Add(ex);
                // If the stop fails while the external renderer is still active, the outcome names
                // retention. Otherwise the stop failed but the pipeline was disposed.
                pipelineStopOutcome = instance.ExternalRendererRegistration?.IsActive == true
                    ? "retained-unproven-native-cleanup"
                    : "stop-failed+disposed";
            }
        }
        else
        {
            pipelineStopOutcome = "retained-unproven-drain";
            DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine),
                $"Output pipeline retained because callback drain was not proven: id={instance.Id}, kind={instance.Kind}");
        }

        if (hadSeparateAudioSink && terminalDrainProven)
        {
            // The separate-audio sink is published only after a clean stop with no phase or
            // terminal failure; otherwise it is rolled back.
            bool separatePublicationAllowed = pipelineStopSucceeded &&
                phaseFailures == null && instance.TerminalFailure == null;
            try
            {
                if (separatePublicationAllowed)
                {
                    await CompleteSeparateAudioSinkAsync(instance).ConfigureAwait(false);
                    separateAudioStopOutcome += "+published";
                }
                else
                {
                    await RollbackSeparateAudioSinkAsync(instance).ConfigureAwait(false);
                    separateAudioStopOutcome += "+rolled-back";
                }
            }
            catch (Exception ex)
            {
                (phaseFailures ??= []).Add(ex);
                separateAudioStopOutcome += separatePublicationAllowed
                    ? "+publish-failed"
                    : "+rollback-failed";
            }
        }
        else if (hadSeparateAudioSink)
        {
            // Drain unproven: the separate-audio sink is retained, neither published nor rolled back.
            separateAudioStopOutcome += "+retained-unproven-drain";
            DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine),
                $"Separate-audio sink retained because callback drain was not proven: id={instance.Id}");
        }

        // One stopped line per instance close: ids + phase outcomes in a fixed field order.
        // A supporter can tell from the log where teardown ended and how.
        DiagnosticsLogger.Log("StopReport",
            $"output={instance.Kind}#{instance.Id}: video={videoStopOutcome}, audio={audioStopOutcome}, " +
            $"separate-audio={separateAudioStopOutcome}, pipeline={pipelineStopOutcome}");

        Exception? teardownFailure;
        // Phase failures are thrown only after the StopReport line is written, so the log shows
        // how every phase ended even when teardown fails.
        if (phaseFailures != null)
        {
            Exception stopFailure = phaseFailures.Count == 1
                ? phaseFailures[0]
                : new AggregateException(
                    $"Output {instance.Kind}#{instance.Id} terminal teardown phases failed.",
                    phaseFailures);
            teardownFailure = stopFailure;
        }
        else
        {
            teardownFailure = null;
        }

        if (teardownFailure != null)
            ExceptionDispatchInfo.Capture(teardownFailure).Throw();
    }

    private static void LogProgramSummary(OutputInstance instance, Task? audioLeaseDrain)
    {
        // Nothing is logged when TakeProgramSummary returns null.
        if (TakeProgramSummary(instance, audioLeaseDrain) is not { } summary)
            return;

        if (summary.IsProblem)
            DiagnosticsLogger.Warn("AudioProgram", summary.Text);
        else
            DiagnosticsLogger.Log("AudioProgram", summary.Text);
    }
}
