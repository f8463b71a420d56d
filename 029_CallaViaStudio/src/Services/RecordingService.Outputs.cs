/*
 * Starts and stops the engine outputs behind the recording service: the primary stream, extra
 * stream outputs, and recording outputs for the Graph, Mini and Agent audiences. Each start first
 * takes a project live-output start token, then ensures a capture service. It wires recorder
 * events to get a recorder generation, asks the engine for an output id, and publishes an output
 * session into the shared `_sessions` list, tied by `_sessionRecorderOwners` to that generation.
 * Stops act through the session owner's recorder, then remove the session through the terminal
 * latch and raise a sessions-changed event; recording stops run single-flight per generation and
 * id, and may start a post-stop remux.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Avalonia.Threading;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.Services.LocalNetwork;

namespace CallaVia.Studio.Services;

public sealed partial class RecordingService : IRecordingService, IAsyncDisposable,
    IRecordingArtifactCompletionSource,
    IMiniRecordingServiceOutput,
    IAgentRecordingServiceOutput
{
    /// <summary>
    /// Starts the primary stream from the stored streaming settings. It returns without a result
    /// when a start is not admitted, when the settings cannot stream, or when no capture service
    /// exists. Only a GpuOutputCapabilityException escapes; every other failure is logged and shown
    /// in the streaming status.
    /// </summary>
    private async Task StartPrimaryStreamingCoreAsync()
    {
        using var liveOutputStart = await TryBeginLiveOutputStartAsync(ProjectSync.Workspace.ProjectLiveOutputKind.Streaming);
        // When project live outputs are tracked, a null token means the start was not admitted, so
        // this method quietly returns; the `using` disposes a granted token when the method exits.
        if (_projectLiveOutputs is not null && liveOutputStart is null)
            return;
        // An explicit start switches the setting on before CanStream is checked, so the setting
        // stays enabled even if CanStream then refuses.
        if (!_streamingSettings.IsEnabled)
            _streamingSettings.IsEnabled = true;
        if (!_streamingSettings.CanStream)
            return;

        var recorder = await EnsureCaptureServiceAsync();
        if (recorder == null)
            return;

        // The generation names this recorder instance. The session below is keyed by it, so a
        // later removal only matches sessions created against the same recorder.
        var recorderGeneration = WireRecorderEvents(recorder);
        // A disposed CaptureService can flush still-active output runtimes after
        // its native sink closes. Retain their completion until those callbacks
        // retire that session; this does not resurrect the service.
        using var startGenerationLease = _recorderEvents.Retain(recorderGeneration);
        // Stays 0 until the engine hands back a real id; the catch uses `engineId > 0` to decide
        // whether there is an engine output to roll back.
        int engineId = 0;
        try
        {
            DispatchUI(() => _streamingStatus.MarkConnecting());

            var id = await recorder.EnableStreamingAsync(_streamingSettings.Settings).ConfigureAwait(false);
            // A zero id is turned into an exception so the catch below logs it and sets the
            // failure status; no rollback runs because engineId is still 0.
            if (id == 0)
                throw new InvalidOperationException("Streaming did not start (engine returned id=0).");

            engineId = id;
            // A null Settings gives an empty URL, which is then stored both on the session and in
            // the status.
            var publicEndpoint = _streamingSettings.Settings?.GetPublicEndpoint() ?? string.Empty;
            // A false result means the output reached a terminal state before its session was
            // published. A null terminalFailure means the output had already completed, so the log
            // falls back to that text.
            if (!TryCreateEngineSession(
                    recorderGeneration,
                    recorder,
                    OutputSessionKind.Streaming,
                    engineId,
                    session =>
                    {
                        session.StreamUrl = publicEndpoint;
                        session.EngineOutputId = engineId;
                    },
                    out var terminalFailure))
            {
                DiagnosticsLogger.Error("RecordingService", $"Streaming id={engineId} terminated before primary session publication: {terminalFailure?.Message ?? "output already completed"}");
                return;
            }
            // Observers hear about the stream only after the session exists, so a handler that
            // queries sessions will find it.
            _observerEvents.Post(StreamingStateChanged, true, "streaming state");
            DispatchUI(() =>
            {
                _streamingStatus.MarkStreaming();
                _streamingStatus.StreamUrl = publicEndpoint;
            });
        }
        catch (Exception ex)
        {
            if (engineId > 0)
            {
                // Rollback removes the session first, passing the failure as its terminal cause,
                // and only then stops the engine output. A failed stop is only warned about, so
                // the original exception is the one reported.
                RemoveStreamingSessionByEngineId(recorderGeneration, engineId, ex);
                try { await recorder.StopStreamingOutputById(engineId).ConfigureAwait(false); }
                catch (Exception cleanupEx) { DiagnosticsLogger.Warn("RecordingService", $"Streaming start rollback failed for id={engineId}: {cleanupEx.Message}"); }
            }

            DiagnosticsLogger.Error("RecordingService", $"StartStreamingAsync failed: {ex.Message}");
            DispatchUI(() => _streamingStatus.SetFailure(ex));
            // Only GPU capability failures reach the caller; every other start error stays in the
            // log and the UI status.
            if (ex is Engine.Output.GpuOutputCapabilityException) throw;
        }
    }

    /// <summary>
    /// Public stop that logs engine failures instead of throwing them.
    /// </summary>
    public async Task StopStreamingAsync()
        => await StopStreamingCoreAsync(propagateFailure: false).ConfigureAwait(false);

    /// <summary>
    /// Stops primary streaming through the current recorder, or the provider's capture service when
    /// there is none. With neither, it returns before any status or event change.
    /// </summary>
    private async Task StopStreamingCoreAsync(bool propagateFailure)
    {
        using var finalization = _projectLiveOutputs?.BeginFinalization();
        var recorder = _recorder ?? _captureProvider.CaptureService;
        if (recorder == null) return;

        try
        {
            // Whether this succeeds or throws, the finally below still removes the streaming
            // sessions, posts a false state and clears the URL, so the UI always shows stopped.
            await recorder.DisableStreamingAsync();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("RecordingService", $"StopStreamingAsync failed: {ex.Message}");
            if (propagateFailure)
                throw;
        }
        finally
        {
            // Primary streaming only; Mini and Alice sink outputs have a separate lifecycle.
            RemoveSessions(OutputSessionKind.Streaming);
            _observerEvents.Post(StreamingStateChanged, false, "streaming state");
            DispatchUI(() =>
            {
                _streamingStatus.MarkStopped();
                _streamingStatus.StreamUrl = string.Empty;
            });
        }
    }

    /// <summary>
    /// Starts a Graph-audience recording output and returns its engine id. Unlike the core start,
    /// it throws the failure instead of returning it.
    /// </summary>
    public async Task<int> StartRecordingOutputAsync(
        RecorderSettings settings,
        string? outputDirectory,
        string? fileBaseName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A plain variable instead of `using`, so the token is disposed in the finally after the
        // whole start, failed or not.
        var liveOutputStart = await TryBeginLiveOutputStartAsync(ProjectSync.Workspace.ProjectLiveOutputKind.Recording, cancellationToken);
        try
        {
            if (_projectLiveOutputs is not null && liveOutputStart is null)
                throw new InvalidOperationException("Project replacement is in progress; recording cannot start.");
            // Refuses settings that need a remux the platform cannot provide, before any capture
            // or file work begins.
            EnsurePostRecordingRemuxAvailable(settings, _remuxService is not null);
            var mainVideoConfiguration = _recordSettings.RecorderConfiguration
                ?? throw new InvalidOperationException("Main video configuration is unavailable for Output Graph recording.");
            // The origin is captured once and used both to resolve the output directory and by the
            // core start, so both see the same origin.
            var takeOrigin = _takeOrigins?.Capture();
            var outputPath = GenerateNamedOutputPath(
                _recordSettings.ResolveGraphOutputDirectory(outputDirectory, takeOrigin),
                fileBaseName,
                settings);

            var outcome = await StartCallaViaRecordingCoreAsync(
                    settings,
                    mainVideoConfiguration,
                    outputPath,
                    fileBaseName,
                    cancellationToken,
                    RecordingOutputAudience.Graph,
                    takeOrigin)
                .ConfigureAwait(false);
            if (outcome.Failure is not null)
            {
                DiagnosticsLogger.Error("RecordingService", $"StartRecordingOutputAsync failed: {FormatTelemetryFailure(outcome.Failure)}");
                // Rethrows the returned failure with its original stack trace; the return below is
                // reached only on success.
                ExceptionDispatchInfo.Capture(outcome.Failure).Throw();
            }
            return outcome.EngineId;
        }
        finally
        {
            if (liveOutputStart is not null)
                liveOutputStart.Dispose();
        }
    }

    /// <summary>
    /// Mini start. Steps are taken in this order: the live-output token, optional document
    /// validation, a provisional MainRecording start slot, the `_isChangingState` flag, then a
    /// check that no primary recording is active. Each step is released in reverse order by the
    /// nested finally blocks.
    /// </summary>
    private async Task<RecordingOutputOperation> StartMiniRecordingOutputCoreAsync(
        RecorderSettings settings,
        RecorderConfiguration mainVideoConfiguration,
        string outputPath,
        string? displayName,
        CancellationToken cancellationToken,
        RecordedTakeOrigin? takeOrigin,
        Func<CancellationToken, Task>? validateDocument)
    {
        var liveOutputStart = await TryBeginLiveOutputStartAsync(ProjectSync.Workspace.ProjectLiveOutputKind.Recording, cancellationToken);
        try
        {
            if (_projectLiveOutputs is not null && liveOutputStart is null)
                throw new InvalidOperationException("Project replacement is in progress; recording cannot start.");
            if (validateDocument is not null)
                await validateDocument(cancellationToken).ConfigureAwait(false);
            // Fails when another primary start or stop already holds the slot; startOperation's
            // token lets that slot cancel this start.
            if (!_provisionalStarts.TryBegin(
                    OutputSessionKind.MainRecording,
                    out var startOperation))
            {
                throw new InvalidOperationException("A primary recording start or stop operation is already in progress.");
            }
            try
            {
                // Moves the flag from 0 to 1 only when it is 0, so only one state change runs at a
                // time; the finally puts it back to 0.
                if (Interlocked.CompareExchange(ref _isChangingState, 1, 0) != 0)
                    throw new InvalidOperationException("The primary recording state is already changing.");
                DispatchUI(() => _recordingStatus.IsChangingState = true);
                try
                {
                    if (IsPrimaryRecording)
                        throw new InvalidOperationException("A primary recording is already active.");
                    // Cancels the core start when either the caller's token or the provisional
                    // start operation is cancelled.
                    using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        startOperation.Token);
                    var outcome = await StartCallaViaRecordingCoreAsync(
                            settings,
                            mainVideoConfiguration,
                            outputPath,
                            displayName,
                            linkedCancellation.Token,
                            RecordingOutputAudience.Mini,
                            takeOrigin)
                        .ConfigureAwait(false);
                    if (outcome.Failure is not null)
                        ExceptionDispatchInfo.Capture(outcome.Failure).Throw();
                    // For the Mini audience the core start registers an operation on success, so a
                    // null here breaks that contract.
                    var operation = outcome.Operation
                        ?? throw new InvalidOperationException("Mini recording start completed without an exact terminal operation.");
                    // The status is reset before the source and state are set, so no field from an
                    // earlier recording remains.
                    DispatchUI(() =>
                    {
                        _recordingStatus.Reset();
                        _recordingStatus.RecordingSource = RecordingSource.Mini;
                        _recordingStatus.Status = RecordingStatus.Recording;
                    });
                    _observerEvents.Post(StatusChanged, RecordingStatus.Recording, "recording status");
                    return operation;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || startOperation.Token.IsCancellationRequested)
                {
                    DispatchUI(() => _recordingStatus.Reset());
                    throw;
                }
                catch (Exception exception)
                {
                    DispatchUI(() => _recordingStatus.SetFailure(exception));
                    _observerEvents.Post(RecordingError, exception, "recording error");
                    throw;
                }
                finally
                {
                    Interlocked.Exchange(ref _isChangingState, 0);
                    DispatchUI(() => _recordingStatus.IsChangingState = false);
                }
            }
            finally
            {
                _provisionalStarts.Complete(OutputSessionKind.MainRecording, startOperation);
            }
        }
        finally
        {
            if (liveOutputStart is not null)
                liveOutputStart.Dispose();
        }
    }

    /// <summary>
    /// Routes through `_miniRecordingOutputs` instead of calling the core Mini start here directly.
    /// </summary>
    Task<RecordingOutputOperation> IMiniRecordingServiceOutput.StartMiniRecordingOutputAsync(
        RecorderSettings settings,
        RecorderConfiguration mainVideoConfiguration,
        string outputPath,
        string? displayName,
        CancellationToken cancellationToken,
        RecordedTakeOrigin? origin)
        => _miniRecordingOutputs.StartAsync(
            settings, mainVideoConfiguration, outputPath, displayName, cancellationToken, origin);

    /// <summary>
    /// Awaits the stop outcome and hands back only its artifact bundle.
    /// </summary>
    async Task<Engine.Output.RecordingArtifactBundle> IMiniRecordingServiceOutput.StopMiniRecordingOutputAsync(
        RecordingOutputOperation operation,
        CancellationToken cancellationToken)
    {
        var outcome = await _miniRecordingOutputs
            .StopAsync(operation, cancellationToken)
            .ConfigureAwait(false);
        return outcome.Artifacts;
    }

    /// <summary>
    /// Starts one recording output (its own settings, the shared capture). A failure is not thrown
    /// but returned in the outcome together with whether its cleanup was confirmed.
    /// </summary>
    private async Task<RecordingStartOutcome> StartCallaViaRecordingCoreAsync(
        RecorderSettings settings,
        RecorderConfiguration mainVideoConfiguration,
        string outputPath,
        string? displayName,
        CancellationToken cancellationToken = default,
        RecordingOutputAudience audience = RecordingOutputAudience.Graph,
        RecordedTakeOrigin? takeOrigin = null)
    {
        // Warning level only: with 3 hardware recordings already active, starting a 4th logs a
        // warning but still goes ahead.
        const int hardwareRecordingWarningThreshold = 3;
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(mainVideoConfiguration);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // Missing origins are captured now. BeginRecording registers the path, and the catch calls
        // EndRecording only when native cleanup is confirmed, so an unconfirmed cleanup leaves the
        // path registered.
        takeOrigin ??= _takeOrigins?.Capture();
        if (takeOrigin is not null) _takeOrigins?.BeginRecording(outputPath, takeOrigin);

        MediaCaptureService? capture = null;
        long rgen = 0; int id = 0;
        RecordingOutputOperation? operation = null;
        RecordingOutputStartAdmission? nativeAdmission = null;
        var harness = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Disk-space admission takes the paths of the other active recordings into account,
            // not just this new output.
            RecordingDiskSpaceAdmission.EnsureCanStart(_volumeSpace, outputPath, GetActiveRecordingPaths());
            capture = await EnsureCaptureServiceAsync().ConfigureAwait(false)
                ?? throw new InvalidOperationException("CaptureService is unavailable.");
            cancellationToken.ThrowIfCancellationRequested();
            // A warning that the encoder may fall back to the CPU; it never blocks the start.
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
            // Held only until the session is published; the inner finally disposes it on success
            // and on failure.
            var lease = _recorderEvents.Retain(rgen);

            try
            {
                // Starts the shared capture at the main video size and this output's frame rate,
                // then adds a separate encoder and file for the output.
                await capture.StartCaptureAsync(mainVideoConfiguration.Width, mainVideoConfiguration.Height,
                    settings.FrameRate, ct: cancellationToken).ConfigureAwait(false);

                // AddRecordingOutput — дополнительный кодировщик + файл.
                nativeAdmission = new RecordingOutputStartAdmission(publishedId => id = publishedId);
                var addedId = await capture.AddRecordingOutput(outputPath, settings, cancellationToken, nativeAdmission).ConfigureAwait(false);
                // The returned id must be positive and equal to the id published through the
                // admission callback.
                if (addedId <= 0) throw new InvalidOperationException("Recording engine returned an invalid output id.");
                if (id != addedId)
                    throw new InvalidOperationException("Native output publication changed its assigned identity.");
                cancellationToken.ThrowIfCancellationRequested();
                // Stored on the session so that a later stop knows which file to remux; null when
                // the settings need no remux.
                var pendingRemuxMkv = settings.NeedsPostRecordingRemux
                    ? outputPath
                    : null;
                if (!TryCreateEngineSession(rgen, capture, OutputSessionKind.Recording, id,
                        session =>
                        {
                            session.EngineOutputId = id;
                            // Primary, Graph and Mini sessions are primary; Agent sessions are
                            // not.
                            session.IsPrimary = audience == RecordingOutputAudience.Primary || IsPrimaryAudience(audience);
                            session.Source = RecordingSource.CallaVia;
                            session.OutputPath = outputPath;
                            session.PendingRemuxMkvPath = pendingRemuxMkv;
                            session.RecorderSettings = settings;
                        },
                        out var engineSessionException))
                {
                    // Set only when publication failed with a reported exception rather than
                    // because the output had already completed.
                    harness = engineSessionException != null;
                    throw engineSessionException ?? new InvalidOperationException($"Recording id={id} completed before service-session publication.");
                }
                // The Mini and Agent audiences own the output's exact terminal operation.
                if (audience is RecordingOutputAudience.Mini or RecordingOutputAudience.Agent)
                    operation = OwnedRecordingCoordinator(audience).Register(rgen, id);
                // A cancellation after registration lands in the catch, which fails the registered
                // operation and rolls the output back.
                cancellationToken.ThrowIfCancellationRequested();

                // Success outcome: no failure and cleanup confirmed. The operation is null for the
                // Graph and Primary audiences.
                return new(id, rgen, capture, null!, false, operation!, true);
            }
            finally { lease?.Dispose(); }
        }
        catch (Exception ex)
        {
            // Cleanup counts as confirmed when no native admission was created or it reports a
            // confirmed abort. After a rollback, both must agree: a rollback returning true with
            // AbortCleanupConfirmed null gives true, while AbortCleanupConfirmed false gives
            // false.
            var nativeCleanupConfirmed = nativeAdmission is null || nativeAdmission.AbortCleanupConfirmed == true;
            if (id > 0 && rgen > 0 && capture != null)
                nativeCleanupConfirmed = await RollbackStartedRecordingOutputAsync(
                    rgen, capture, id, ex).ConfigureAwait(false) & (nativeAdmission?.AbortCleanupConfirmed != false);
            // Fails the operation the Mini or Agent owner is waiting on, passing along whether
            // native cleanup was confirmed.
            if (operation != null)
                OwnedRecordingCoordinator(audience).FailAndForget(operation, ex, nativeCleanupConfirmed);
            if (nativeCleanupConfirmed) _takeOrigins?.EndRecording(outputPath);
            return new(id, rgen, capture!, ex, harness, operation!, nativeCleanupConfirmed);
        }
    }

    /// <summary>
    /// Removes the session, claiming the failure as its terminal cause, then stops the engine
    /// output. Returns true only when that stop completed without throwing.
    /// </summary>
    private async Task<bool> RollbackStartedRecordingOutputAsync(
        long recorderGeneration,
        MediaCaptureService recorder,
        int engineId,
        Exception failure)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(failure);

        RemoveSessionByEngineId(recorderGeneration, engineId, failure);
        try
        {
            await recorder.StopRecordingOutputById(engineId).ConfigureAwait(false);
            return true;
        }
        catch (Exception cleanupFailure)
        {
            DiagnosticsLogger.Warn(
                "RecordingService",
                $"Recording start rollback failed for id={engineId}: {FormatTelemetryFailure(cleanupFailure)}");
            return false;
        }
    }

    /// <summary>
    /// Stops a recording output by id, optionally checking its recorder generation. The session
    /// lookup and single-flight registration happen together under `_sessionsLock`. A session found
    /// under another generation throws before anything stops.
    /// </summary>
    private async Task StopRecordingOutputByIdentityAsync(int outputId, long? expectedGeneration)
    {
        if (outputId == 0) return;
        using var finalization = _projectLiveOutputs?.BeginFinalization();
        RecorderSessionOwner? owner;
        RecordingStopSingleFlight.Registration? stopRegistration = null;
        using (_sessionsLock.EnterScope())
        {
            var session = FindByEngineIdLocked(outputId);
            if (session is not null && _sessionRecorderOwners.TryGetValue(session, out var exactOwner))
            {
                if (expectedGeneration is { } generation && exactOwner.Generation != generation)
                    throw new InvalidOperationException(
                        "The recording id belongs to a different recorder generation.");
                owner = exactOwner;
                stopRegistration = _recordingStopSingleFlight.Register(
                    exactOwner.Generation,
                    outputId);
            }
            else
                owner = null;
        }
        if (stopRegistration is not null && owner is { } exactRecordingOwner)
        {
            await _recordingStopSingleFlight.Start(
                    stopRegistration,
                    () => StopRecordingOutputCoreAsync(exactRecordingOwner, outputId));
            return;
        }

        // With no session left, a stop already running for this id may have removed it; the caller
        // waits for it. With no expected generation, a running stop of any generation matches.
        var activeStop = expectedGeneration is { } expected
            ? _recordingStopSingleFlight.TryGetActive(expected, outputId, out var operation)
            : _recordingStopSingleFlight.TryGetActive(outputId, out operation);
        // Returns at once when nothing is stopping the id.
        await (activeStop ? operation : Task.CompletedTask);
    }

    /// <summary>
    /// Snapshots the remux inputs under the lock, only from a session whose owner generation
    /// matches. Otherwise they stay null and no remux starts.
    /// </summary>
    private async Task StopRecordingOutputCoreAsync(RecorderSessionOwner owner, int outputId)
    {
        string? pendingMkv = null;
        RecorderSettings? recSettings = null;
        OutputSession? stoppingSession = null;
        using (_sessionsLock.EnterScope())
        {
            var session = FindByEngineIdLocked(outputId);
            if (session is not null
                && _sessionRecorderOwners.TryGetValue(session, out var sessionOwner)
                && sessionOwner.Generation == owner.Generation)
            {
                stoppingSession = session;
                pendingMkv = session.PendingRemuxMkvPath;
                recSettings = session.RecorderSettings;
            }
        }

        bool stopSucceeded = false;
        try
        {
            var stop = owner.Recorder.StopRecordingOutputById(outputId);
            // Waits at most StopObservationTimeout before warning. The warning does not end the
            // stop: the await below still waits for it to finish, and its failure reaches the
            // outer catch.
            try { await stop.WaitAsync(StopObservationTimeout).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                if (!stop.IsCompleted)
                {
                    DiagnosticsLogger.Warn("RecordingService", $"Recording output {outputId} is still finalizing.");
                    DispatchUI(() => _notifications?.ShowWarning(LocalizationManager.Instance.Get("Taskbar_StopRecording"),
                        LocalizationManager.Instance.Get("RecordingFinalizationDelayed")));
                }
                await stop.ConfigureAwait(false);
            }
            stopSucceeded = true;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("RecordingService", $"StopRecordingOutputAsync: сбой остановки id={outputId} — {FormatTelemetryFailure(ex)}");
            throw;
        }
        finally
        {
            // The session is removed whether the stop succeeded or threw.
            RemoveSessionByEngineId(owner.Generation, outputId);
        }

        // A stop that threw has already left via the rethrow, so a remux only follows a completed
        // stop.
        if (ShouldStartPostStopRemux(stopSucceeded, pendingMkv, recSettings, _remuxService is not null))
        {
            // The remux needs the completion from the snapshot session; without it a contract
            // exception is thrown after the session was already removed.
            var completion = stoppingSession?.RecordingCompletion;
            if (completion is null)
                throw new Engine.Output.RecordingOutputCompletionContractException(
                    Engine.Output.RecordingOutputCompletionFailure.Incomplete,
                    outputId,
                    runtimeSessionId: 0,
                    pendingMkv,
                    $"Recording output {outputId} completed without an immutable runtime-session artifact binding.");

            // Deterministic Mini/Alice adapters own a dedicated id. Everything
            // else uses the next primary remux id. Assigning an identity before
            // ownership resolves could make a newly enrolled agent/mini
            // operation look like primary and would require retroactive state mutation.
            var runId = _agentRecordingOutputs.IsAudience(owner.Generation, outputId)
                ? Volatile.Read(ref _remuxSessionId)
                : Interlocked.Increment(ref _remuxSessionId);
            // The null-forgiving operators hold because ShouldStartPostStopRemux required
            // pendingMkv to be set and settings to need remux. The remux is awaited, so the stop
            // completes only after it.
            await AutoRemuxAsync(
                    completion,
                    owner.Generation,
                    pendingMkv!,
                    recSettings!.GetTargetExtension(),
                    recSettings.DeleteSourceAfterRemux,
                    runId)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// All four must hold. For example, a successful stop with an MKV path but no remux service
    /// gives false.
    /// </summary>
    internal static bool ShouldStartPostStopRemux(
        bool stopSucceeded,
        string? pendingMkv,
        RecorderSettings? settings,
        bool hasRemuxService)
        => stopSucceeded && pendingMkv is not null && settings?.NeedsPostRecordingRemux == true && hasRemuxService;

    /// <summary>
    /// Graph and Mini count as primary and Agent does not; the Primary value itself is checked
    /// separately where sessions are created.
    /// </summary>
    internal static bool IsPrimaryAudience(RecordingOutputAudience audience)
        => audience is RecordingOutputAudience.Graph or RecordingOutputAudience.Mini;

    /// <summary>
    /// Throws PlatformNotSupportedException when the settings need a post-recording remux and no
    /// remux service exists.
    /// </summary>
    internal static void EnsurePostRecordingRemuxAvailable(RecorderSettings settings, bool hasRemuxService)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.NeedsPostRecordingRemux && !hasRemuxService)
            throw new PlatformNotSupportedException(
                "The selected recording settings require post-recording remux, but no remux service is available on this platform. Disable auto-remux or record directly to MKV before starting.");
    }

    /// <summary>
    /// Logs only the exception type name and HResult, never the message, formatted with the
    /// invariant culture. For example, an HResult of 5 is shown as hresult=0x00000005.
    /// </summary>
    private static string FormatTelemetryFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return string.Create(CultureInfo.InvariantCulture,
            $"type={failure.GetType().Name}, hresult=0x{failure.HResult:X8}");
    }

    /// <summary>
    /// A successful remux is always published, but the latest status is updated only when the
    /// completion is not stale.
    /// </summary>
    internal static RemuxCompletionRouting RouteSuccessfulRemuxCompletion(bool isStale)
        => new(PublishCompleted: true, UpdateLatestStatus: !isStale);

    /// <summary>
    /// True only while a MainRecording session with this id is in the list; id 0 is always false.
    /// </summary>
    public bool IsRecordingOutputActive(int outputId)
    {
        if (outputId == 0) return false;
        using (_sessionsLock.EnterScope()) return FindByEngineIdLocked(outputId) != null;
    }

    /// <summary>
    /// Linear scan that returns the first MainRecording session with the id; the caller must hold
    /// `_sessionsLock`.
    /// </summary>
    private OutputSession? FindByEngineIdLocked(int engineId)
    {
        for (int i = 0; i < _sessions.Count; i++)
            if (_sessions[i].Kind == OutputSessionKind.MainRecording && _sessions[i].EngineOutputId == engineId)
                return _sessions[i];
        return null;
    }

    /// <summary>
    /// Scans backward and removes the first match of kind, id and owner generation from both the
    /// list and the owner map. It passes back the owner's subscription lease instead of disposing
    /// it, so the caller disposes it once the claim returns.
    /// </summary>
    private bool RemoveEngineSessionLocked(
        long recorderGeneration,
        OutputSessionKind kind,
        int engineId,
        out IDisposable? subscriptionLease)
    {
        subscriptionLease = null;
        for (int i = _sessions.Count - 1; i >= 0; i--)
        {
            var session = _sessions[i];
            if (session.Kind != kind || session.EngineOutputId != engineId
                || !_sessionRecorderOwners.TryGetValue(session, out var owner)
                || owner.Generation != recorderGeneration)
                continue;

            _sessions.RemoveAt(i);
            _sessionRecorderOwners.Remove(session);
            subscriptionLease = owner.SubscriptionLease;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Removal runs inside the terminal latch claim for this generation, kind and id. The lease is
    /// disposed even if the claim throws, and sessions-changed is raised only when a session was
    /// actually removed.
    /// </summary>
    private OutputTerminalClaimResult RemoveSessionByEngineId(
        long recorderGeneration,
        int engineId,
        Exception? terminalFailure = null)
    {
        IDisposable? subscriptionLease = null;
        OutputTerminalClaimResult result;
        try
        {
            result = _outputStartTerminalLatch.ClaimTerminal(
                recorderGeneration,
                OutputSessionKind.MainRecording,
                engineId,
                terminalFailure,
                () => RemoveEngineSessionLocked(
                    recorderGeneration,
                    OutputSessionKind.MainRecording,
                    engineId,
                    out subscriptionLease));
        }
        finally
        {
            subscriptionLease?.Dispose();
        }
        if (result.SessionRemoved)
        {
            RaiseOutputSessionsChanged();
        }
        return result;
    }

    /// <summary>
    /// Counts MainRecording sessions whose settings request hardware encoding, under the lock;
    /// sessions without settings are skipped.
    /// </summary>
    private int CountActiveHardwareRecordings()
    {
        using var _ = _sessionsLock.EnterScope();
        int count = 0;
        for (int i = 0; i < _sessions.Count; i++)
        {
            if (_sessions[i].Kind != OutputSessionKind.MainRecording) continue;
            var rs = _sessions[i].RecorderSettings;
            if (rs is not null && IsHardwareRecording(rs))
                count++;
        }
        return count;
    }

    private static bool IsHardwareRecording(RecorderSettings settings) =>
        HardwareEncoderChoiceMap.IsHardwareEncodingRequested(settings);

    /// <summary>
    /// Starts an extra stream output and returns its engine id, or 0 on most failures. It throws
    /// for an AV1 refusal, for a refused start token, and for a NotSupportedException from the
    /// engine.
    /// </summary>
    public async Task<int> StartStreamingOutputAsync(StreamingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The codec refusal is checked before any start token or capture service is taken.
        if (GetLocalStreamingRefusal(settings) is { } refusal) throw refusal;
        using var liveOutputStart = await TryBeginLiveOutputStartAsync(ProjectSync.Workspace.ProjectLiveOutputKind.Streaming);
        if (_projectLiveOutputs is not null && liveOutputStart is null)
            throw new InvalidOperationException("Project replacement is in progress; streaming cannot start.");
        var recorder = await EnsureCaptureServiceAsync();
        if (recorder == null)
        {
            DiagnosticsLogger.Error("RecordingService", "StartStreamingOutputAsync: CaptureService is null");
            return 0;
        }

        var recorderGeneration = WireRecorderEvents(recorder);
        // A disposed CaptureService can flush still-active output runtimes after
        // its native sink closes. Retain their completion until those callbacks
        // retire that session; this does not resurrect the service.
        using var startGenerationLease = _recorderEvents.Retain(recorderGeneration);
        int engineId;
        try
        {
            engineId = await recorder.EnableStreamingAsync(settings).ConfigureAwait(false);
        }
        catch (Exception startFailure)
        {
            // NotSupportedException is rethrown; any other failure is logged and turned into 0.
            return ResolveStreamingStartFailure(startFailure);
        }
        // A zero id from the engine is logged and returned as 0.
        if (engineId == 0)
        {
            DiagnosticsLogger.Warn("RecordingService", "Трансляция не стартовала (engine вернул id=0)");
            return 0;
        }

        var publicEndpoint = settings.GetPublicEndpoint();

        // A false result means the output ended before publication; the caller gets 0.
        if (!TryCreateEngineSession(
                recorderGeneration,
                recorder,
                OutputSessionKind.Streaming,
                engineId,
                session =>
                {
                    session.StreamUrl = publicEndpoint;
                    session.EngineOutputId = engineId;
                },
                out var terminalFailure))
        {
            DiagnosticsLogger.Error("RecordingService", $"Streaming id={engineId} terminated before service-session publication: {terminalFailure?.Message ?? "output already completed"}");
            return 0;
        }
        _observerEvents.Post(StreamingStateChanged, true, "streaming state");
        return engineId;
    }

    /// <summary>
    /// Passes the settings and the local publish port, or null when no port delegate is set, to the
    /// AV1 policy. Returns the localized exception to throw, or null.
    /// </summary>
    private NotSupportedException? GetLocalStreamingRefusal(StreamingSettings settings)
    {
        return LocalStreamingCodecPolicy.ShouldRejectAv1(settings, _localStreamingPublishPort?.Invoke())
            ? new(LocalizationManager.Instance.Get("LocalStream_Av1Unsupported"))
            : null;
    }

    internal static int ResolveStreamingStartFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        if (failure is NotSupportedException)
        {
            // Rethrows with the original stack; the next line is needed only because a non-void
            // method must end in a return or throw.
            ExceptionDispatchInfo.Capture(failure).Throw();
            throw new UnreachableException();
        }

        DiagnosticsLogger.Error("RecordingService", $"StartStreamingOutputAsync failed: {failure.Message}");
        return 0;
    }

    public async Task StopStreamingOutputAsync(int outputId)
        => await StopStreamingOutputCoreAsync(outputId, propagateFailure: false).ConfigureAwait(false);

    /// <summary>
    /// Finds the streaming session and its owner under the lock. An unknown id returns without
    /// stopping anything or posting an event.
    /// </summary>
    private async Task StopStreamingOutputCoreAsync(int outputId, bool propagateFailure)
    {
        if (outputId == 0) return;
        using var finalization = _projectLiveOutputs?.BeginFinalization();
        RecorderSessionOwner owner;
        using (_sessionsLock.EnterScope())
        {
            var session = FindStreamingByEngineIdLocked(outputId);
            if (session is null || !_sessionRecorderOwners.TryGetValue(session, out owner))
                return;
        }

        try
        {
            await owner.Recorder.StopStreamingOutputById(outputId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("RecordingService", $"StopStreamingOutputAsync: сбой остановки id={outputId} — {ex.Message}");
            // Whether the engine stop succeeds or fails, the finally removes the session and posts
            // a false streaming state.
            if (propagateFailure) throw;
        }
        finally
        {
            RemoveStreamingSessionByEngineId(owner.Generation, outputId);
            _observerEvents.Post(StreamingStateChanged, false, "streaming state");
        }
    }

    /// <summary>
    /// True only while a Streaming session with this id is in the list; id 0 is always false.
    /// </summary>
    public bool IsStreamingOutputActive(int outputId)
    {
        if (outputId == 0) return false;
        using (_sessionsLock.EnterScope()) return FindStreamingByEngineIdLocked(outputId) != null;
    }

    /// <summary>
    /// Linear scan that returns the first Streaming session with the id; the caller must hold
    /// `_sessionsLock`.
    /// </summary>
    private OutputSession? FindStreamingByEngineIdLocked(int engineId)
    {
        for (int i = 0; i < _sessions.Count; i++)
            if (_sessions[i].Kind == OutputSessionKind.Streaming && _sessions[i].EngineOutputId == engineId)
                return _sessions[i];
        return null;
    }

    /// <summary>
    /// Streaming counterpart of RemoveSessionByEngineId: the claim is made under the Streaming
    /// kind, the lease is disposed even on failure, and the event is raised only when a session was
    /// removed.
    /// </summary>
    private OutputTerminalClaimResult RemoveStreamingSessionByEngineId(
        long recorderGeneration,
        int engineId,
        Exception? terminalFailure = null)
    {
        IDisposable? subscriptionLease = null;
        OutputTerminalClaimResult result;
        try
        {
            result = _outputStartTerminalLatch.ClaimTerminal(
                recorderGeneration,
                OutputSessionKind.Streaming,
                engineId,
                terminalFailure,
                () => RemoveEngineSessionLocked(
                    recorderGeneration,
                    OutputSessionKind.Streaming,
                    engineId,
                    out subscriptionLease));
        }
        finally
        {
            subscriptionLease?.Dispose();
        }
        if (result.SessionRemoved)
        {
            RaiseOutputSessionsChanged();
        }
        return result;
    }

}
