/*
 * Starts three kinds of output on one shared capture service: an RTMP/SRT stream, the main
 * recording, and extra recording outputs with their own settings. Each path gets the capture
 * service, wires recorder events before asking the engine to start, and holds a lease on that
 * event generation while starting. It then publishes the engine id through TryCreateEngineSession.
 * Failures in the recording paths roll back an output that already started, and take-origin
 * tracking is ended only once cleanup is confirmed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.Services.Windows;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

public sealed partial class RecordingService : IRecordingService, IAsyncDisposable, IRecordingArtifactCompletionSource, IMiniRecordingServiceOutput, IAgentRecordingServiceOutput
{
    #region 远程输出（RTMP 推流 + SRT 监看）

    /// <summary>Запускает трансляцию (RTMP/SRT) через общий захват (тот же, что у записи).
    /// Возвращает engine id (0 — не стартовало).</summary>
    public async Task<int> StartStreamingOutputAsync(StreamingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A refusal that can be decided from the settings alone is thrown before any live-output
        // slot or capture service is taken.
        if (GetLocalStreamingRefusal(settings) is { } early) throw early;
        using var preStart = await TryBeginLiveOutputStartAsync(ProjectLiveOutputKind.Streaming);
        // The start guard may be null only when no project live-output coordinator exists; with a
        // coordinator, null means a project swap is running, so starting is refused.
        if (_projectLiveOutputs is not null && preStart is null) throw new InvalidOperationException("Project replacement is in progress; streaming cannot start.");
        var capture = await EnsureCaptureServiceAsync();
        if (capture == null) { DiagnosticsLogger.Error(nameof(RecordingService), "StartStreamingOutputAsync: CaptureService is null"); return 0; }
        // Подписываем RecorderId-aware handler ДО enable — иначе RecorderStarted/RecorderError выстрелит
        // раньше.
        var rgen = WireRecorderEvents(capture);
        // The lease keeps this generation's event wiring alive until the finally block, which
        // covers the window in which the engine can report start or error.
        var lease = _recorderEvents.Retain(rgen);
        try
        {
            int eid;
            try { eid = await capture.EnableStreamingAsync(settings).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // Engine exceptions are not rethrown here; ResolveStreamingStartFailure decides
                // the returned id, so callers only need to check for 0.
                return ResolveStreamingStartFailure(ex);
            }
            if (eid == 0)
            {
                DiagnosticsLogger.Warn(nameof(RecordingService), "Трансляция не стартовала (engine вернул id=0)");
                return 0;
            }
            var publicEndpoint = settings.GetPublicEndpoint();
            // Publication runs inside the session callback with the public endpoint taken from the
            // settings; if the output has already ended, no session is created and the caller gets
            // 0.
            if (!TryCreateEngineSession(rgen, capture, OutputSessionKind.Streaming, eid,
                    handle => _ = handle.AcceptPublicationAsync(new OutputServicePublication(ServiceId.Streaming, OutputOwnerPurpose.Streaming, publicEndpoint)),
                    out var engineException))
            {
                DiagnosticsLogger.Error(nameof(RecordingService),
                    $"Streaming id={eid} terminated before service-session publication: {engineException?.Message ?? "output already completed"}");
                return 0;
            }
            // The state change is posted only after the session exists, so observers never see
            // streaming as on for an output with no session.
            _observerEvents.Post(StreamingStateChanged, true, "streaming state");
            return eid;
        }
        finally { lease?.Dispose(); }
    }

    #endregion

    #region основная запись

    /// <summary>Запускает основную запись по текущей конфигурации записи.</summary>
    public async Task StartRecordingAsync(CancellationToken cancellationToken = default)
    {
        var config = _recordSettings.RecorderConfiguration;
        // With no recorder configuration the call returns quietly, with no UI state change and no
        // exception.
        if (config is null) return;
        var settings = config.ToRecorderSettings();
        // Checked before any path or engine work, so a configuration that needs post-recording
        // remux fails early when no remux service is registered.
        EnsurePostRecordingRemuxAvailable(settings, _remuxService is not null);
        var subtitles = _appSettings.SubtitleSettings;
        if (subtitles.RecordSubtitleTrack)
        {
            settings.EnableSubtitleStream = true;
            settings.SubtitleLanguage = LanguageCodeMapper.ToIso639_2(subtitles.Language);
            settings.SubtitleTitle = "Live captions";
        }
        // The origin is captured once and used both to resolve the directory and by the start
        // call, so both use the same take origin.
        var takeOrigin = _takeOrigins?.Capture();
        var outputDirectory = _recordSettings.ResolveOutputDirectory(config.OutputDirectory, takeOrigin, true);
        var outputPath = GenerateOutputPath(outputDirectory, settings);
        RecordingStartOutcome outcome = default;
        try
        {
            // The start runs on the thread pool. Its failures come back inside the outcome, not as
            // exceptions.
            outcome = await Task.Run(() => StartMainRecordingOutputAsync(config, settings, outputPath, takeOrigin, cancellationToken), cancellationToken).ConfigureAwait(false);
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace. Because
            // outcome.Failure is set, the rollback branch below is skipped for it.
            if (outcome.Failure is not null) ExceptionDispatchInfo.Capture(outcome.Failure).Throw();
            DispatchUI(() => ApplyRecordingStartedState(cancellationToken));
            _observerEvents.Post(StatusChanged, RecordingStatus.Recording, "recording status");
            // The overlay gets the output path and a Stopwatch timestamp taken right after the
            // recording status is posted.
            StartSubtitleOverlay(outputPath, Stopwatch.GetTimestamp());
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of this call's own token counts as a cancelled start; any other
            // OperationCanceledException falls through to the failure path.
            DispatchUI(() => ApplyRecordingStartCancelledState(cancellationToken));
            throw;
        }
        catch (Exception ex)
        {
            // Выход уже стартовал, но дальнейший шаг упал — откатываем его.
            if (outcome.Failure is null && outcome.EngineId > 0 && outcome.Recorder is not null)
            {
                // Take-origin tracking is ended only when rollback reports confirmed cleanup;
                // otherwise the path stays registered.
                if (await RollbackStartedRecordingOutputAsync(outcome.RecorderGeneration, outcome.Recorder, outcome.EngineId, ex).ConfigureAwait(false))
                    _takeOrigins?.EndRecording(outputPath);
            }
            DispatchUI(() => ApplyRecordingStartFailedState(ex, outputPath));
            throw;
        }
    }

    #endregion

    #region отдельные выходы

    /// <summary>Запускает отдельный выход записи (своя конфигурация, общий захват экрана).
    /// Ошибка не выбрасывается, а возвращается в результате вместе с признаком подтверждённой очистки.</summary>
    private async Task<RecordingStartOutcome> StartRecordingOutputCoreAsync(Guid audience, RecordingSettings settings, VideoEncoderSettings mainVideoConfiguration, string outputPath, string displayName, RecordedTakeOrigin? takeOrigin, CancellationToken cancellationToken)
    {
        // Example: with 3 hardware recordings already active the warning is logged; with 2 it is
        // not. This only logs and never blocks the start.
        const int hardwareRecordingWarningThreshold = 3;
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(mainVideoConfiguration);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        takeOrigin ??= _takeOrigins?.Capture();
        // The path is registered under its origin before any checks, so every failure below must
        // decide whether to end it.
        if (takeOrigin is not null) _takeOrigins?.BeginRecording(outputPath, takeOrigin);

        MediaCaptureService? capture = null;
        long rgen = 0; int id = 0;
        RecordingOperationHandle? operation = null;
        RecordingOutputStartAdmission? nativeAdmission = null;
        var harness = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The paths of the recordings already running are passed in, so the disk-space check
            // counts space they may still need.
            RecordingDiskSpaceAdmission.EnsureCanStart(_volumeSpace, outputPath, GetActiveRecordingPaths());
            capture = await EnsureCaptureServiceAsync().ConfigureAwait(false)
                ?? throw new InvalidOperationException("CaptureService is unavailable.");
            cancellationToken.ThrowIfCancellationRequested();
            if (IsHardwareRecording(settings))
            {
                var activeHw = CountActiveHardwareRecordings();
                if (activeHw >= hardwareRecordingWarningThreshold)
                    DiagnosticsLogger.Warn(nameof(RecordingService),
                        $"Запуск записи «{displayName}»: уже активно {activeHw} HW-записей " +
                        $"(≥{hardwareRecordingWarningThreshold}). Возможен лимит NVENC-сессий → запись может " +
                        "перейти на программный энкодер (CPU). Это ожидаемо, не ошибка.");
            }

            // Subscribe RECORDER-ID-aware handler ДО первого Start call so RecorderStarted /
            // RecorderError events arrive в the global router.
            rgen = WireRecorderEvents(capture);
            // Disposed by the inner finally on both success and failure, so the event generation
            // is not kept past the start attempt.
            var lease = _recorderEvents.Retain(rgen);

            try
            {
                await capture.StartCaptureAsync(mainVideoConfiguration.Width, mainVideoConfiguration.Height,
                    settings.FrameRate, allowCanvasResize: true, cancellationToken: cancellationToken).ConfigureAwait(false);

                // AddRecordingOutput — дополнительный кодировщик + файл.
                nativeAdmission = new RecordingOutputStartAdmission(publishedId => id = publishedId);
                var addedId = await capture.AddRecordingOutput(outputPath, settings, cancellationToken, nativeAdmission).ConfigureAwait(false);
                if (addedId <= 0) throw new InvalidOperationException("Recording engine returned an invalid output id.");
                // The id from the callback and the returned id must match; a mismatch is treated
                // as a failed start and rolled back.
                if (id != addedId)
                    throw new InvalidOperationException("Native output publication changed its assigned identity.");
                cancellationToken.ThrowIfCancellationRequested();
                // The remux path is set only when the settings need post-recording remux;
                // otherwise null is published.
                var pendingRemuxMkv = settings.NeedsPostRecordingRemux
                    ? outputPath
                    : null;
                if (!TryCreateEngineSession(rgen, capture, OutputSessionKind.Recording, id,
                        handle => _ = handle.AcceptPublicationAsync(new OutputServicePublication(ToOutputServiceId(audience), Purpose: default, null, takeOrigin, pendingRemuxMkv, operation?.CompletionStore, RetainedArtifactRequirement.Required)),
                        out var engineSessionException))
                {
                    // The harness flag is set only when the engine gave an exception. An output
                    // that just completed early gets a generic exception and leaves the flag
                    // false.
                    harness = engineSessionException != null;
                    throw engineSessionException ?? new InvalidOperationException($"Recording id={id} completed before service-session publication.");
                }
                cancellationToken.ThrowIfCancellationRequested();

                return new(id, rgen, capture, null, false, operation, true);
            }
            finally { lease?.Dispose(); }
        }
        catch (Exception ex)
        {
            // Example: if an admission exists but its AbortCleanupConfirmed is null and no id was
            // published, cleanup counts as unconfirmed. With no admission it counts as confirmed.
            var nativeCleanupConfirmed = nativeAdmission is null || nativeAdmission.AbortCleanupConfirmed == true;
            // Rollback needs all three values; the single & evaluates both sides, and a null
            // AbortCleanupConfirmed does not veto a successful rollback.
            if (id > 0 && rgen > 0 && capture != null)
                nativeCleanupConfirmed = await RollbackStartedRecordingOutputAsync(
                    rgen, capture, id, ex).ConfigureAwait(false) & (nativeAdmission?.AbortCleanupConfirmed != false);
            if (operation != null)
                OwnedRecordingCoordinator(audience).FailAndForget(operation, ex, nativeCleanupConfirmed);
            if (nativeCleanupConfirmed) _takeOrigins?.EndRecording(outputPath);
            // The exception is returned, not thrown, so the caller sees the id, generation and
            // cleanup result together.
            return new(id, rgen, capture, ex, harness, operation, nativeCleanupConfirmed);
        }
    }

    #endregion
}
