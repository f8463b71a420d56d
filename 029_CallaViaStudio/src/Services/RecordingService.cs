/*
 * Coordinates main recording, streaming and Mini/Agent recording outputs over one shared capture
 * recorder. It keeps a registry of output sessions guarded by _sessionsLock. Starts pass through
 * several guards in turn: the provisional-start tracker, the _isChangingState flag and an optional
 * project live-output gate. Engine sessions enter the registry through a terminal latch, each
 * paired with a recorder subscription lease, and each add or remove here notifies the disk-space
 * guard, the gate and subscribers. Stops either stop the primary session's engine output precisely
 * or disable recording on the capture service; remuxed completions are then routed to the Agent or
 * Mini coordinator, the public events, or only the status view model.
 */
using System.Globalization;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.Services.LocalNetwork;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>
/// Унифицированный сервис записи и вещания. Подписывается на события рекордера и проецирует
/// их в VM, выглядящие одинаково для UI.
/// </summary>
public sealed partial class RecordingService : IRecordingService, IAsyncDisposable, IRecordingArtifactCompletionSource, IMiniRecordingServiceOutput, IAgentRecordingServiceOutput  
{
    /// <summary>
    /// Maps an audience to the coordinator that owns its outputs; any value other than Mini or
    /// Agent yields null.
    /// </summary>
    private RecordingServiceOutputCoordinator OwnedRecordingCoordinator(RecordingOutputAudience audience) =>
        audience switch
        {
            RecordingOutputAudience.Mini => _miniRecordingOutputs,
            RecordingOutputAudience.Agent => _agentRecordingOutputs,
            _ => null!,
        };

    /// <summary>
    /// Delegates to the agent coordinator with no take origin. Once past the null check, failures
    /// reach the caller as AgentRecordingStartException.
    /// </summary>
    async Task<RecordingOutputOperation> IAgentRecordingServiceOutput.StartAgentRecordingOutputAsync(
        RecorderSettings settings,
        Engine.RecorderConfiguration mainVideoConfiguration,
        string outputPath,
        string displayName,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task> validateDocument)
    {
        // Checked outside the try, so a null validator escapes as a plain ArgumentNullException
        // rather than being wrapped.
        ArgumentNullException.ThrowIfNull(validateDocument);
        try {
            return await _agentRecordingOutputs
                .StartAsync(
                    settings,
                    mainVideoConfiguration,
                    outputPath,
                    displayName,
                    cancellationToken,
                    origin: null,
                    validateDocument)
                .ConfigureAwait(false);
        }
        catch (AgentRecordingStartException) {
            // Exceptions that are already typed pass through unchanged, which keeps the
            // cleanupConfirmed value they were built with.
            throw;
        }
        catch (Exception ex) {
            // Any other exception is wrapped with cleanupConfirmed set to true.
            throw new AgentRecordingStartException(ex, cleanupConfirmed: true);
        }
    }

    /// <summary>
    /// Goes straight to the agent coordinator, which was built with StopRecordingOutputExactAsync
    /// as its stop callback.
    /// </summary>
    Task<RecordingOutputCompletion> IAgentRecordingServiceOutput.StopAgentRecordingOutputAsync(
        RecordingOutputOperation operation, CancellationToken cancellationToken) =>
        _agentRecordingOutputs.StopAsync(operation, cancellationToken);

    /// <summary>
    /// Start callback handed to the agent coordinator in the constructor. It holds the live-output
    /// start scope, runs document validation, starts the engine output with the Agent audience, and
    /// turns a failed or empty result into AgentRecordingStartException.
    /// </summary>
    private async Task<RecordingOutputOperation> StartAgentRecordingOutputCoreAsync(
        RecorderSettings settings,
        Engine.RecorderConfiguration mainVideoConfiguration,
        string outputPath,
        string displayName,
        CancellationToken cancellationToken,
        RecordedTakeOrigin origin,
        Func<CancellationToken, Task> validateDocument)
    {
        // With no gate configured this completes with null; with a gate, null means the gate
        // refused the start.
        var liveOutputStart = await TryBeginLiveOutputStartAsync(
            ProjectLiveOutputKind.Recording,
            cancellationToken).ConfigureAwait(false);
        try {
            // Null means that Project synchronization is disabled.
            if (_projectLiveOutputs is not null && liveOutputStart is null)
                throw new InvalidOperationException(
                    "Project replacement is in progress; recording cannot start.");
            // Validation runs only after the gate check, so a throwing validator stops the start
            // before StartCallaViaRecordingCoreAsync is reached.
            ArgumentNullException.ThrowIfNull(validateDocument);
            await validateDocument(cancellationToken).ConfigureAwait(false);
            var result = await StartCallaViaRecordingCoreAsync(
                settings,
                mainVideoConfiguration,
                outputPath,
                displayName,
                cancellationToken,
                RecordingOutputAudience.Agent,
                origin).ConfigureAwait(false);
            // The cleanup flag is taken from the result, not assumed.
            if (result.Failure is { } failure)
                throw new AgentRecordingStartException(
                    failure,
                    result.FailureCleanupConfirmed);
            // A result with neither a failure nor an operation is reported as a failure with
            // cleanupConfirmed false.
            return result.Operation ??
                throw new AgentRecordingStartException(
                    new InvalidOperationException(
                        "Agent recording did not publish an exact owned operation."),
                    cleanupConfirmed: false);
        }
        finally {
            // Runs on success and on every throw above, so the gate scope never outlives this
            // call.
            if (liveOutputStart is not null)
                liveOutputStart.Dispose();
        }
    }

    /// <summary>
    /// Stops by the CallaVia engine output id.
    /// </summary>
    public Task StopRecordingOutputAsync(int outputId) =>
        StopRecordingOutputByIdentityAsync(outputId, expectedGeneration: null);
    /// <summary>
    /// Shared stop callback of both coordinators. It passes the generation as expectedGeneration,
    /// whereas the public StopRecordingOutputAsync passes null.
    /// </summary>
    private Task StopRecordingOutputExactAsync(long generation, int outputId)
    {
        // Zero or negative generations throw, so this path can never fall through to the
        // null-generation form.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(generation);
        return StopRecordingOutputByIdentityAsync(outputId, generation);
    }

    /// <summary>True while any main-recording session runs.</summary>
    public bool IsRecording => HasSession(OutputSessionKind.MainRecording);

    /// <summary>True while the primary recording runs.</summary>
    public bool IsPrimaryRecording => HasPrimarySession(OutputSessionKind.MainRecording);

    /// <summary>True while at least one streaming destination runs.</summary>
    public bool IsStreaming => HasSession(OutputSessionKind.Stream);

    /// <summary>Recording source (None if nothing runs).</summary>
    public RecordingSource ActiveSource {
        // Only the primary main-recording session counts, so a non-primary main recording still
        // reads as None.
        get {
            using var _ = _sessionsLock.EnterScope();
            return FindPrimarySession(_sessions, OutputSessionKind.MainRecording)?.Source
                ?? RecordingSource.None;
        }
    }

    /// <summary>True while a start/stop is in flight.</summary>
    public bool IsChangingState => Volatile.Read(ref _isChangingState) != 0;

    /// <summary>
    /// True while a session of the given kind is active, whatever its state reporting.
    /// </summary>
    private bool HasSession(OutputSessionKind kind)
    {
        using var _ = _sessionsLock.EnterScope();
        return FindLocked(kind) is not null; // any active session of this kind
    }

    /// <summary>
    /// True while a session of the given kind has been promoted as Primary.
    /// </summary>
    private bool HasPrimarySession(OutputSessionKind kind)
    {
        using var _ = _sessionsLock.EnterScope();
        // Unlike HasSession this requires IsPrimary. StartRecordingAsync and StopRecordingAsync
        // test this, so a non-primary main-recording session neither blocks a start nor is picked
        // by that stop.
        return FindPrimarySession(_sessions, kind) is not null;
    }

    /// <summary>
    /// The first primary entry of the given kind, in registry order.
    /// </summary>
    internal static OutputSession? FindPrimarySession(
        IReadOnlyList<OutputSession> sessions,
        OutputSessionKind kind)
    {
        // Static and lock-free. Callers passing _sessions must hold _sessionsLock. Example: for
        // [Stream primary, MainRecording non-primary, MainRecording primary], asking for
        // MainRecording returns the third entry.
        ArgumentNullException.ThrowIfNull(sessions);
        for (var i = 0; i < sessions.Count; i++)
        {
            var s = sessions[i];
            if (s.Kind == kind && s.IsPrimary) return s;
        }
        return null;
    }

    /// <summary>Lookup by kind; caller holds _sessionsLock.</summary>
    private OutputSession? FindLocked(OutputSessionKind kind)
    {
        // Returns the first session of the kind whether primary or not, and takes no lock itself.
        for (var i = 0; i < _sessions.Count; i++)
            if (_sessions[i].Kind == kind) return _sessions[i];
        return null;
    }

    /// <summary>
    /// Retains a recorder event lease for the generation, then asks the latch, which was built over
    /// _sessionsLock, to publish. The callback adds the session and its owner entry. If the latch
    /// declines, terminalFailure carries its reason and the lease is released.
    /// </summary>
    private bool TryCreateEngineSession(
        long recorderGeneration,
        MediaCaptureService recorder,
        OutputSessionKind kind,
        int engineId,
        Action<OutputSession> configure,
        out Exception? terminalFailure)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(configure);
        var sessionLease = _recorderEvents.Retain(recorderGeneration);
        try {
            var published = _outputStartTerminalLatch.TryPublish(
                recorderGeneration, kind, engineId, () => {
                    var session = new OutputSession(++_nextSessionId, kind);
                    // configure runs before Add, so the registry only ever receives an already
                    // configured session.
                    configure(session);
                    _sessions.Add(session);
                    _sessionRecorderOwners.Add(
                        session,
                        new RecorderSessionOwner(
                            recorderGeneration, recorder, sessionLease));
                }, out terminalFailure);
            if (published) {
                // Clearing the local moves lease ownership to the _sessionRecorderOwners entry, so
                // the finally below skips disposal; the change event fires only for a published
                // session.
                sessionLease = null;
                RaiseOutputSessionsChanged();
            }
            return published;
        }
        finally {
            sessionLease?.Dispose();
        }
    }

    /// <summary>
    /// Drops every session of a kind.
    /// </summary>
    private void RemoveSessions(OutputSessionKind kind)
    {
        // Collects leases while holding the lock, then disposes them and raises the change event
        // after the lock scope ends. The event is raised only when at least one session was
        // removed.
        var removed = 0;
        List<IDisposable>? releases = null;
        using (var _ = _sessionsLock.EnterScope()) {
            // Walking backwards keeps unvisited indices stable: with three entries, removing index
            // 2 leaves indices 0 and 1 unchanged.
            for (var i = _sessions.Count - 1; i >= 0; i--) {
                var session = _sessions[i];
                if (session.Kind != kind) continue;
                _sessions.RemoveAt(i);
                if (_sessionRecorderOwners.Remove(session, out var recorderOwner)) {
                    (releases ??= []).Add(recorderOwner.SubscriptionLease);
                }
                removed++;
            }
        }
        if (releases is not null) foreach (var release in releases) release.Dispose();
        if (removed > 0) RaiseOutputSessionsChanged();
    }

    /// <summary>
    /// Releases the lease only when the session was still in the list, so a second call for the
    /// same session changes nothing and raises no event.
    /// </summary>
    private void RemoveSession(OutputSession session)
    {
        IDisposable? release = null;
        bool removed;
        using (var _ = _sessionsLock.EnterScope()) {
            removed = _sessions.Remove(session);
            if (removed && _sessionRecorderOwners.Remove(
                session, out var recorderOwner)) {
                release = recorderOwner.SubscriptionLease;
            }
        }
        if (release is not null) release.Dispose();
        if (removed) RaiseOutputSessionsChanged();
    }

    private void RaiseOutputSessionsChanged()
    {
        // The guard is told first so its targets match the new registry, then both gate kinds are
        // refreshed with live predicates, and subscribers are called last.
        _diskSpaceGuard.OnTargetsChanged();
        _projectLiveOutputs?.Refresh(
            ProjectLiveOutputKind.Recording,
            () => IsRecording);
        _projectLiveOutputs?.Refresh(
            ProjectLiveOutputKind.Streaming,
            () => IsStreaming);
        // A throwing subscriber is logged as a warning and swallowed; the registry change already
        // made stays in place.
        try { OutputSessionsChanged?.Invoke(); }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn(
                nameof(RecordingService),
                $"Подписчик OutputSessionsChanged бросил: {ex.Message} — уведомление пропущено, реестр консистентен");
        }
    }

    /// <summary>
    /// Because of the null-conditional call, the kind switch is evaluated only when a gate exists,
    /// so an unsupported kind throws ArgumentOutOfRangeException only in that case.
    /// </summary>
    private Task<ProjectLiveOutputStartScope?> TryBeginLiveOutputStartAsync(
        ProjectLiveOutputKind kind,
        CancellationToken cancellationToken = default) =>
        (_projectLiveOutputs?.TryBeginStartAsync(
            kind,
            kind switch
            {
                ProjectLiveOutputKind.Recording => () => IsRecording,
                ProjectLiveOutputKind.Streaming => () => IsStreaming,
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
            },
            cancellationToken)) ?? Task.FromResult<ProjectLiveOutputStartScope?>(null);

    /// <summary>
    /// Срабатывает при каждом изменении реестра выходных сессий.
    /// </summary>
    public event Action? OutputSessionsChanged;

    /// <summary>
    /// RecordingArtifactsCompleted and RecordingCompleted are handed to the completion publisher in
    /// AutoRemuxAsync, which raises them for remuxed outputs.
    /// </summary>
    public event Action<RecordingStatus>? StatusChanged;
    public event Action<RecordingProgress>? ProgressUpdated;
    public event Action<RecordingArtifactBundle>? RecordingArtifactsCompleted;
    public event Action<string>? RecordingCompleted;
    public event Action<Exception>? RecordingError;
    public event Action<double>? AudioLevelUpdated;
    public event Action<bool>? StreamingStateChanged;
    public event Action<Exception>? StreamingError;

    /// <summary>
    /// Forwards to the internal constructor with the system volume reader and no notifications or
    /// take origins. An optional local server becomes a port lookup that reads Current on each call
    /// and yields null while no instance is current.
    /// </summary>
    public RecordingService(
        RecordingStatusViewModel recordingStatus,
        StreamingStatusViewModel streamingStatus,
        AppSettings appSettings,
        MediaCaptureServiceProvider captureProvider,
        RecordSettingsViewModel recordSettings,
        StreamingSettingsViewModel streamingSettings,
        VirtualCameraViewModel virtualCamera,
        NdiOutputViewModel ndiOutput,
        IMediaRemuxService? remuxService = null,
        CallaVia.Studio.Subtitles.SubtitleOverlayService? subtitleOverlay = null,
        ProjectLiveOutputActivityGate? projectLiveOutputs = null,
        LocalStreamingServer? localStreamingServer = null)
        : this(
            recordingStatus,
            streamingStatus,
            appSettings,
            captureProvider,
            recordSettings,
            streamingSettings,
            virtualCamera,
            ndiOutput,
            remuxService,
            subtitleOverlay,
            projectLiveOutputs,
            SystemRecordingVolumeSpaceReader.Instance,
            notifications: null,
            takeOrigins: null,
            localStreamingPublishPort: localStreamingServer is null
                ? null
                : () => localStreamingServer.Current?.PublishPort)
    {
    }

    /// <summary>
    /// Required dependencies throw ArgumentNullException when null; remux, subtitles, gate,
    /// notifications, take origins and the port lookup may stay null.
    /// </summary>
    internal RecordingService(
        RecordingStatusViewModel recordingStatus,
        StreamingStatusViewModel streamingStatus,
        AppSettings appSettings,
        MediaCaptureServiceProvider captureProvider,
        RecordSettingsViewModel recordSettings,
        StreamingSettingsViewModel streamingSettings,
        VirtualCameraViewModel virtualCamera,
        NdiOutputViewModel ndiOutput,
        IMediaRemuxService? remuxService,
        CallaVia.Studio.Subtitles.SubtitleOverlayService? subtitleOverlay,
        ProjectLiveOutputActivityGate? projectLiveOutputs,
        IRecordingVolumeSpaceReader volumeSpace,
        INotificationService? notifications,
        RecordedTakeOrigins? takeOrigins = null,
        Func<int?>? localStreamingPublishPort = null)
    {
        _takeOrigins = takeOrigins;
        _notifications = notifications;
        _recordingStatus = recordingStatus ?? throw new ArgumentNullException(nameof(recordingStatus));
        _streamingStatus = streamingStatus ?? throw new ArgumentNullException(nameof(streamingStatus));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _captureProvider = captureProvider ?? throw new ArgumentNullException(nameof(captureProvider));
        _recordSettings = recordSettings ?? throw new ArgumentNullException(nameof(recordSettings));
        _streamingSettings = streamingSettings ?? throw new ArgumentNullException(nameof(streamingSettings));
        _virtualCamera = virtualCamera ?? throw new ArgumentNullException(nameof(virtualCamera));
        _ndiOutput = ndiOutput ?? throw new ArgumentNullException(nameof(ndiOutput));
        // The latch is given _sessionsLock, the same lock that guards registry reads.
        _outputStartTerminalLatch = new OutputStartTerminalLatch(_sessionsLock);
        _recordingCompletionPublisher = new Recording.RecordingCompletionPublisher(_observerEvents);
        _remuxService = remuxService;
        _subtitleOverlay = subtitleOverlay;
        _projectLiveOutputs = projectLiveOutputs;
        _localStreamingPublishPort = localStreamingPublishPort;
        // Both coordinators share the exact-stop callback and differ only in their start callback;
        // the flag passed last records whether a remux service exists.
        _miniRecordingOutputs = new RecordingServiceOutputCoordinator(
            StartMiniRecordingOutputCoreAsync,
            StopRecordingOutputExactAsync,
            remuxService is not null);
        _agentRecordingOutputs = new RecordingServiceOutputCoordinator(
            StartAgentRecordingOutputCoreAsync,
            StopRecordingOutputExactAsync,
            remuxService is not null);
        _volumeSpace = volumeSpace ?? throw new ArgumentNullException(nameof(volumeSpace));
        // The guard reads targets and requests stops through the two methods below, and its
        // snapshots reach the status view model through DispatchUI.
        _diskSpaceGuard = new RecordingDiskSpaceGuard(
            _volumeSpace,
            GetDiskSpaceTargets,
            StopForDiskSpaceAsync,
            publish: snapshot => DispatchUI(() => _recordingStatus.ApplyDiskSpace(snapshot)),
            notifications: notifications);
    }

    /// <summary>
    /// One guard target per live recording session with an engine output and a path,
    /// keyed by its unique session Id.
    /// </summary>
    private IReadOnlyList<RecordingDiskSpaceTarget> GetDiskSpaceTargets()
    {
        // Session fields are read under the lock so a session cannot be removed halfway through
        // the scan.
        using var _ = _sessionsLock.EnterScope();
        List<RecordingDiskSpaceTarget>? targets = null;
        foreach (var session in _sessions) {
            // Only CallaVia main recordings that have a positive engine output id and a non-empty
            // path are watched. Sessions still starting, with id 0, or without a file are skipped.
            if (session.Kind != OutputSessionKind.MainRecording
                || session.Source != RecordingSource.CallaVia
                || session.EngineOutputId <= 0
                || string.IsNullOrEmpty(session.OutputPath)) continue;
            (targets ??= []).Add(
                new RecordingDiskSpaceTarget(session.Id, session.OutputPath));
        }
        // Returns an empty list rather than null when no session qualifies.
        return targets ?? [];
    }

    /// <summary>
    /// Uses the same filter as the disk-space targets and keeps registry order; duplicate paths are
    /// kept.
    /// </summary>
    private List<string> GetActiveRecordingPaths()
    {
        var targets = GetDiskSpaceTargets();
        var paths = new List<string>(targets.Count);
        foreach (var target in targets) paths.Add(target.Path);
        return paths;
    }

    /// <summary>
    /// Critical-threshold handoff: stop ONLY the recording that owns the failing
    /// volume, by its own entry. Nothing is stopped when the target is gone.
    /// </summary>
    private Task StopForDiskSpaceAsync(RecordingDiskSpaceTarget target)
    {
        // The lookup uses the target key, the session Id. A session already removed, or one with
        // no owner entry, leads to no stop.
        int engineOutputId;
        bool stopAll;
        using (var _ = _sessionsLock.EnterScope()) {
            var session = _sessions.Find(s => s.Id == target.Key);
            if (session is null
                || !_sessionRecorderOwners.TryGetValue(
                    session, out var recorderOwner)) return Task.CompletedTask;
            engineOutputId = session.EngineOutputId;
            // A primary session that is not a Mini output stops through StopRecordingAsync.
            stopAll = session.IsPrimary && !_miniRecordingOutputs.IsAudience(
                recorderOwner.Generation, engineOutputId);
        }
        // The stop is started after the lock scope has ended.
        return stopAll
            ? StopRecordingAsync()
            : StopRecordingOutputAsync(engineOutputId);
    }

    /// <summary>
    /// Инициализирует рекордер, подписывается на его события и передаёт его виртуальной камере и NDI-выходу.
    /// </summary>
    public async Task SetVisualTargetAsync()
    {
        var recorder = await _captureProvider.InitializeAsync();
        // Events are wired before _recorder is assigned, so the recorder is hooked up before other
        // code can pick it up.
        WireRecorderEvents(recorder);
        _recorder = recorder;
        _virtualCamera.SetCaptureService(recorder, _recordSettings);
        _ndiOutput.SetCaptureService(recorder, _recordSettings);
        // Not awaited; the virtual camera auto-start runs in the background.
        _ = AutoStartVirtualCameraAsync();
    }

    private async Task AutoStartVirtualCameraAsync()
    {
        try
        {
            // Waits one second before the auto-start; any exception is caught and dropped, so the
            // discarded task never faults.
            await Task.Delay(1000);
            await _virtualCamera.AutoStartIfEnabledAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs four guards in order: the provisional-start tracker, the _isChangingState flag, an
    /// existing primary recording and the live-output gate. It then runs the kiosk countdown and
    /// starts the recording. A cancellation requested through the start token ends the call
    /// quietly; other exceptions propagate after the flags are reset.
    /// </summary>
    public async Task StartRecordingAsync()
    {
        // A second concurrent start returns here without touching any flag.
        if (!_provisionalStarts.TryBegin(OutputSessionKind.MainRecording, out var startOperation)) return;
        try {
        // Moves the flag from 0 to 1; if a start or stop already holds it, this returns and the
        // outer finally still completes the provisional operation.
        if (Interlocked.CompareExchange(ref _isChangingState, 1, 0) != 0) return;

        if (IsPrimaryRecording)
        {
            Interlocked.Exchange(ref _isChangingState, 0);
            return;
        }

        // Declared with using, so the gate scope covers both the countdown and the engine start.
        using var liveOutputStart = await TryBeginLiveOutputStartAsync(
            ProjectLiveOutputKind.Recording,
            startOperation.Token);
        if (_projectLiveOutputs is not null && liveOutputStart is null)
        {
            Interlocked.Exchange(ref _isChangingState, 0);
            return;
        }

        // Set directly on the calling thread; the reset in the finally below goes through
        // DispatchUI.
        _recordingStatus.IsChangingState = true;

        try
        {
            // Publishes the remaining seconds of KioskRecordingDelaySeconds to the status view
            // model and can be cancelled through the start token.
            await RecordingStartCountdown.RunAsync(
                    _appSettings.KioskRecordingDelaySeconds,
                    TimeProvider.System,
                    (seconds, token) => RecordingStartCountdown.PublishAsync(
                        _recordingStatus, seconds, token),
                    startOperation.Token)
                .ConfigureAwait(false);
            DispatchUI(() => _recordingStatus.CountdownSeconds = 0);

            // A cancellation requested during countdown must not publish START.
            startOperation.Token.ThrowIfCancellationRequested();
            // If the countdown was cancelled, the token check just above throws before this start
            // runs.
            await StartCallaViaRecording(startOperation.Token);
        }
        catch (OperationCanceledException) when (startOperation.Token.IsCancellationRequested)
        {
        }
        finally
        {
            // Resets the countdown, the flag and the UI state on every path past the gate check.
            DispatchUI(() => _recordingStatus.CountdownSeconds = 0);
            Interlocked.Exchange(ref _isChangingState, 0);
            DispatchUI(() => _recordingStatus.IsChangingState = false);
        }
        } finally {
            // Always runs, so a StopRecordingAsync waiting on this start is released once the
            // flags above are reset.
            _provisionalStarts.Complete(OutputSessionKind.MainRecording, startOperation);
        }
    }

    public async Task StopRecordingAsync()
    {
        // The finalization scope from the gate, if any, is held for the whole stop.
        using var finalization = _projectLiveOutputs?.BeginFinalization();
        // Cancels any provisional start still in progress and waits for it. The start resets
        // _isChangingState before completing, so the compare-exchange below does not collide with
        // it.
        var provisionalStart = _provisionalStarts
            .RequestCancellationAndGetCompletion(OutputSessionKind.MainRecording);
        if (provisionalStart is not null)
            await provisionalStart.ConfigureAwait(false);
        if (Interlocked.CompareExchange(ref _isChangingState, 1, 0) != 0) return;

        if (!IsPrimaryRecording)
        {
            Interlocked.Exchange(ref _isChangingState, 0);
            return;
        }

        _recordingStatus.IsChangingState = true;

        RecordingSource source;
        int engineId;
        RecorderSessionOwner? sessionOwner;
        OutputSession? primarySession;
        // Snapshots the primary session, its source, engine id and owner under the lock; the stop
        // itself runs outside it.
        using (var _ = _sessionsLock.EnterScope())
        {
                    // The configured primary entry of the registry.
                    var primary = FindPrimarySession(_sessions, OutputSessionKind.MainRecording);
                    primarySession = primary;
                    source = primary?.Source ?? RecordingSource.None;
                    engineId = primary?.EngineOutputId ?? 0;
                    sessionOwner = primary is not null
                        && _sessionRecorderOwners.TryGetValue(primary, out var owner)
                        ? owner : null;
        }

        var preciseCallaViaStop = false;
        try
        {
            if (source != RecordingSource.None)
            {
                // In both stop paths the subtitle overlay is stopped before the recording output.
                await StopSubtitleOverlayAsync().ConfigureAwait(false);
                // A precise stop needs a positive engine id and a known recorder owner; otherwise
                // recording is disabled on the capture service.
                if (engineId > 0 && sessionOwner is { } recorderOwner) {
                    preciseCallaViaStop = true;
                    // Keyed by recorder generation and engine id; removal from the registry is
                    // left to this path, so the finally skips RemoveSession.
                    await _recordingStopSingleFlight.RunAsync(
                        recorderOwner.Generation,
                        engineId,
                        () => StopRecordingOutputCoreAsync(recorderOwner, engineId)).ConfigureAwait(false);
                    return;
                }
                // Falls back to the provider's capture service when no recorder has been assigned
                // yet.
                var capture = _recorder ?? _captureProvider.CaptureService;
                if (capture is not null)
                    await capture.DisableRecordingAsync();
            }
        }
        finally
        {
            // In the non-precise paths, including a primary whose source is None, the snapshot
            // session is removed here.
            if (!preciseCallaViaStop && primarySession is not null)
                RemoveSession(primarySession);
            Interlocked.Exchange(ref _isChangingState, 0);
            DispatchUI(() => _recordingStatus.IsChangingState = false);
        }
    }

    /// <summary>
    /// Remuxes a stopped recording and routes its completion. Status view model updates are skipped
    /// for Agent outputs. After the free-space check and a successful remux, take origins receive
    /// the remuxed artifacts, then the completion goes to the Agent coordinator, to the public
    /// events for Mini outputs or when routing allows, or is only bound. On failure, the source
    /// artifacts are reported and the exception is rethrown.
    /// </summary>
    private async Task AutoRemuxAsync(
        RecordingOutputCompletion sourceCompletion,
        long recorderGeneration,
        string mkvPath,
        string targetExtension,
        bool deleteSource,
        long sessionId)
    {
        ArgumentNullException.ThrowIfNull(sourceCompletion);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(recorderGeneration);

        // Replaces the last extension, for example take.mkv with mp4 becomes take.mp4.
        var mp4Path = Path.ChangeExtension(mkvPath, "." + targetExtension);
        var isAgentAudience = _agentRecordingOutputs.IsAudience(recorderGeneration, sourceCompletion.OutputId);
        _ = _miniRecordingOutputs.IsAudience(recorderGeneration, sourceCompletion.OutputId);
        if (!isAgentAudience)
        {
            DispatchUI(() =>
            {
                _recordingStatus.Status = Engine.RecordingStatus.Remuxing;
                _recordingStatus.RemuxProgress = 0d;
            });
        }

        try
        {
            RecordingDiskSpaceAdmission.EnsureCanRemux(_volumeSpace, mkvPath, targetExtension);
            var progress = new Progress<double>(p =>
            {
                if (!isAgentAudience)
                    DispatchUI(() => _recordingStatus.RemuxProgress = p);
            });
            // Passed CancellationToken.None, so the remux cannot be cancelled from here.
            var remuxSucceeded = await _remuxService.RemuxAsync(
                mkvPath,
                mp4Path,
                new MediaRemuxOptions(deleteSource) { UseAacPresentationTiming = true },
                progress,
                CancellationToken.None);
            // Read after the remux finishes: a newer _remuxSessionId marks this remux as
            // superseded for routing.
            var superseded = Volatile.Read(ref _remuxSessionId) != sessionId;
            RequireSuccessfulPostStopRemux(remuxSucceeded, mkvPath, mp4Path);

            // Take origins receive the remuxed artifacts before any routing or publication.
            if (_takeOrigins != null)
            {
                await _takeOrigins.CompleteAsync(
                        RecordingCompletionPublisher.BindRemuxCompletion(sourceCompletion, mkvPath, mp4Path).Artifacts)
                    .ConfigureAwait(false);
            }

            var routing = RouteSuccessfulRemuxCompletion(superseded);
            // Evaluated for every completion; a non-null result marks a Mini-owned output, whose
            // completion is published through the public events below.
            var miniCompletion = _miniRecordingOutputs.CompleteRemuxIfOwned(
                recorderGeneration,
                sourceCompletion,
                mkvPath,
                mp4Path);
            RecordingOutputCompletion targetCompletion;
            if (isAgentAudience)
            {
                // An Agent completion must still have its owner; if it does not, the throw lands
                // in the catch below.
                targetCompletion = _agentRecordingOutputs.CompleteRemuxIfOwned(
                                       recorderGeneration,
                                       sourceCompletion,
                                       mkvPath,
                                       mp4Path)
                                   ?? throw new InvalidOperationException(
                                       "Agent recording lost its committed remux owner.");
            }
            else if (miniCompletion is not null)
            {
                targetCompletion = _recordingCompletionPublisher.PublishRemuxCompletion(
                    sourceCompletion,
                    mkvPath,
                    mp4Path,
                    RecordingArtifactsCompleted,
                    RecordingCompleted);
            }
            else if (routing.PublishCompleted)
            {
                targetCompletion = _recordingCompletionPublisher.PublishRemuxCompletion(
                    sourceCompletion,
                    mkvPath,
                    mp4Path,
                    RecordingArtifactsCompleted,
                    RecordingCompleted);
            }
            else
            {
                // Neither Mini-owned nor routed for publication: artifacts are bound to the
                // remuxed path without raising events.
                targetCompletion = RecordingCompletionPublisher.BindRemuxCompletion(sourceCompletion, mkvPath, mp4Path);
            }

            // The status view model shows the result only when routing allows it and the output is
            // not an Agent one.
            if (routing.UpdateLatestStatus && !isAgentAudience)
            {
                DispatchUI(() =>
                {
                    _recordingStatus.Status = Engine.RecordingStatus.Completed;
                    _recordingStatus.SetLastRecordingArtifacts(targetCompletion.Artifacts);
                    _recordingStatus.RemuxProgress = 1d;
                });
            }
        }
        catch (Exception ex)
        {
            // On failure, origins are completed with the original source artifacts, since the
            // source file is kept.
            if (_takeOrigins != null)
                await _takeOrigins.CompleteAsync(sourceCompletion.Artifacts).ConfigureAwait(false);

            DiagnosticsLogger.Error(
                "RecordingService",
                "AutoRemux failed; recoverable source retained: " + FormatTelemetryFailure(ex));
            // Checked in order: Mini owner, then Agent owner, then whether this is still the
            // latest remux session. Only a failure that none of these claims is shown in the
            // status view model.
            if (!_miniRecordingOutputs.TryFail(recorderGeneration, sourceCompletion.OutputId, ex) &&
                !_agentRecordingOutputs.TryFail(recorderGeneration, sourceCompletion.OutputId, ex) &&
                Volatile.Read(ref _remuxSessionId) == sessionId)
            {
                DispatchUI(() =>
                {
                    _recordingStatus.SetFailure(ex);
                    _recordingStatus.SetLastRecordingArtifacts(sourceCompletion.Artifacts);
                });
            }

            // Rethrown after reporting, so callers still observe the failure.
            throw;
        }
    }

    /// <summary>
    /// Blank paths throw ArgumentException before success is checked; a false success throws
    /// InvalidOperationException naming both paths.
    /// </summary>
    internal static void RequireSuccessfulPostStopRemux(
        bool success,
        string sourcePath,
        string targetPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        if (!success)
            throw new InvalidOperationException(
                "Post-stop remux failed: source retained at " +
                $"'{sourcePath}', verified target missing at '{targetPath}'.");
    }

    public async Task StartStreamingAsync()
    {
        // A concurrent start returns before the try, so it does not clear the flag held by the
        // running call.
        if (Interlocked.CompareExchange(ref _isStartingStreaming, 1, 0) != 0) return;
        try
        {
        // This early return still runs the finally, which resets both the UI state and the flag.
        if (IsStreaming) return;

        // A refused local streaming setup is logged and shown as a failure without starting any
        // output.
        var localStreamingRefusal = GetLocalStreamingRefusal(_streamingSettings.Settings);
        if (localStreamingRefusal is not null)
        {
            DiagnosticsLogger.Warn(nameof(RecordingService), localStreamingRefusal.Message);
            DispatchUI(() => _streamingStatus.SetFailure(localStreamingRefusal));
            return;
        }

        // Dispatched to the UI, like its reset in the finally.
        DispatchUI(() => _streamingStatus.IsChangingState = true);

        await StartPrimaryStreamingCoreAsync();
        }
        finally
        {
            DispatchUI(() => _streamingStatus.IsChangingState = false);
            Volatile.Write(ref _isStartingStreaming, 0);
        }
    }
}
