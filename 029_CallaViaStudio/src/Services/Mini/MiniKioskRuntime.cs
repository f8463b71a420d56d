/*
 * Hosts the Mini kiosk's scenario workspace and take recording behind one lock, building a
 * scenario store and a take controller under one storage root from a recording service that
 * exposes the Mini output boundary. Every read and command takes _admissionGate and refuses work
 * once disposal has begun. Scenario-changing calls are refused while a take is not idle, and take
 * commands are refused while an async file operation is in flight. Async file activation and save
 * release the lock during I/O, mark the runtime busy, and on failure reopen the previous session
 * at its old scroll position. Two nested port classes hand the take controller and scenario
 * session to callers through the same gate.
 */
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Threading;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Services.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;
using CallaVia.Studio.Services.Mini.Takes;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Mini;

internal sealed class MiniKioskRuntime : IAsyncDisposable
{
    /// <summary>
    /// Display name given to every recording request built by CreateRecordingRequest.
    /// </summary>
    private const string RecordingDisplayName = "Primary recording";

    private readonly MiniScenarioStore _scenarioStore;
    private readonly MiniTakeController _takeController;
    private readonly RuntimeTakeControllerPort _takeControllerPort;
    private readonly RuntimeScenarioSessionPort _scenarioSessionPort;
    private readonly MiniPublishedTakeRegistry _publishedTakes;
    private readonly RecordSettingsViewModel _recordSettings;
    private readonly string _miniRoot;
    /// <summary>
    /// Single lock for all reads and commands, the busy flag and disposal admission; both nested
    /// ports lock it too.
    /// </summary>
    private readonly Lock _admissionGate = new();
    /// <summary>
    /// Allocates each take's primary output path inside CreateRecordingRequest.
    /// </summary>
    private readonly RecordingOutputPathAllocator _pathAllocator = new();
    /// <summary>
    /// Shared by every DisposeAsync caller; set only once, by the first call.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Set under the gate when disposal begins, so EnsureAdmissionOpen rejects work before disposal
    /// has finished.
    /// </summary>
    private bool _disposeStarted;
    /// <summary>
    /// True while an async file activation or save runs outside the lock; scenario and take
    /// commands see it and return Busy or TakeInProgress instead of acting.
    /// </summary>
    private bool _scenarioFileOperation;

    /// <summary>
    /// Passes a null root, so the second constructor picks the default application data directory.
    /// </summary>
    internal MiniKioskRuntime(
        IRecordingService recordingService,
        RecordSettingsViewModel recordSettings,
        Func<int, CancellationToken, Task>? reportCountdown = null)
        : this(recordingService, recordSettings, (string?)null, reportCountdown)
    {
    }

    internal MiniKioskRuntime(
        IRecordingService recordingService,
        RecordSettingsViewModel recordSettings,
        string? miniRootPath,
        Func<int, CancellationToken, Task>? reportCountdown = null)
    {
        ArgumentNullException.ThrowIfNull(recordingService);
        _recordSettings = recordSettings ?? throw new ArgumentNullException(nameof(recordSettings));
        // The service must also implement IMiniRecordingServiceOutput; otherwise construction
        // fails before any storage path is resolved.
        if (recordingService is not IMiniRecordingServiceOutput output)
        {
            throw new InvalidOperationException("The configured recording service does not expose the Mini output boundary.");
        }

        // A null root resolves to the Scenarios data directory, also given the Mini legacy
        // directory list; an explicit root must be absolute and is normalised, so
        // "C:\Kiosk\..\Mini" becomes "C:\Mini".
        if (miniRootPath is null)
        {
            _miniRoot = ApplicationDataStorage.GetDataDirectory(
                StudioDataPaths.Root,
                "Scenarios",
                LocalSyncTestLaunch.Profile.MiniLegacyDirectories(
                    StudioDataPaths.Root,
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
        }
        else
        {
            if (!Path.IsPathFullyQualified(miniRootPath))
            {
                throw new ArgumentException("Mini storage requires an absolute path.", nameof(miniRootPath));
            }

            _miniRoot = Path.GetFullPath(miniRootPath);
        }

        // The store keeps drafts under Workspace and autosaves under Autosave beneath the root;
        // cleanup failures are only logged, by exception type name.
        _scenarioStore = new MiniScenarioStore(
            Path.Combine(_miniRoot, "Workspace"),
            new MiniScenarioAutosaveOptions(Path.Combine(_miniRoot, "Autosave")),
            exception => DiagnosticsLogger.Warn(
                "MiniKioskRuntime",
                "Scenario store cleanup failed with " + exception.GetType().Name + "."),
            null,
            null);
        _publishedTakes = new MiniPublishedTakeRegistry();
        // One disposition instance is shared by the gateway and the executor, so both act on the
        // same published-take registry.
        var artifactDisposition = new MiniTakeArtifactDisposition(_publishedTakes);
        var capacityPreflight = new MiniRecordingCapacityPreflight(SystemRecordingVolumeSpaceReader.Instance);
        // The gateway calls back into CreateRecordingRequest for each take; reportCountdown is
        // optional and is handed straight to the executor.
        var effectExecutor = new MiniRecordingEffectExecutor(
            new RecordingServiceMiniOutputGateway(output, capacityPreflight, CreateRecordingRequest, artifactDisposition),
            _publishedTakes,
            artifactDisposition,
            TimeProvider.System,
            reportCountdown);
        // The take controller comes from the store itself, so takes run against the store's
        // scenario session.
        _takeController = _scenarioStore.CreateTakeController(effectExecutor, null);
        _takeControllerPort = new RuntimeTakeControllerPort(this);
        _scenarioSessionPort = new RuntimeScenarioSessionPort(this);
    }

    /// <summary>
    /// Callers get the port, not the raw controller, so every take command passes the gate and the
    /// busy check.
    /// </summary>
    internal IMiniTakeController TakeController => _takeControllerPort;

    /// <summary>
    /// Subscribes directly on the inner controller, without taking the gate or checking disposal.
    /// </summary>
    internal event Action TakeStateChanged
    {
        add => _takeController.StateChanged += value;
        remove => _takeController.StateChanged -= value;
    }

    internal IMiniScenarioSession ScenarioSession => _scenarioSessionPort;

    /// <summary>
    /// Like the other state reads below, this takes the gate and throws ObjectDisposedException
    /// once DisposeAsync has started.
    /// </summary>
    internal ScenarioDocument CurrentScenario
    {
        get
        {
            lock (_admissionGate)
            {
                EnsureAdmissionOpen();
                return _scenarioStore.CurrentDocument;
            }
        }
    }

    internal long ScenarioRevision
    {
        get
        {
            lock (_admissionGate)
            {
                EnsureAdmissionOpen();
                return _scenarioStore.Revision;
            }
        }
    }

    internal string? PrimaryScenarioPath
    {
        get
        {
            lock (_admissionGate)
            {
                EnsureAdmissionOpen();
                return _scenarioStore.PrimaryTarget;
            }
        }
    }

    internal ScenarioSessionState ScenarioState
    {
        get
        {
            lock (_admissionGate)
            {
                EnsureAdmissionOpen();
                return _scenarioStore.Session.State;
            }
        }
    }

    internal bool IsRecordingConfigurationBounded
    {
        get
        {
            lock (_admissionGate)
            {
                EnsureAdmissionOpen();
                // A missing recorder configuration throws instead of reporting false.
                return MiniRecordingCapacityPolicy.HasBoundedRates(
                    _recordSettings.RecorderConfiguration
                        ?? throw new InvalidOperationException("Recording configuration is unavailable."),
                    null);
            }
        }
    }

    internal int PublishedTakeCount
    {
        get
        {
            lock (_admissionGate)
            {
                EnsureAdmissionOpen();
                // Counts a snapshot of the registry, so the value can change as soon as the lock
                // is released.
                return _publishedTakes.Snapshot().Length;
            }
        }
    }

    /// <summary>
    /// Checks run in order: a running file operation or a non-idle take gives TakeInProgress, a
    /// revision mismatch gives StaleRevision, identical content gives Unchanged or Activated,
    /// otherwise Applied. For example, with the store at revision 4, a caller passing 3 gets
    /// StaleRevision and nothing changes.
    /// </summary>
    internal MiniScenarioApplyOutcome ApplyScenario(ScenarioDocument document, long expectedRevision)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedRevision);
        lock (_admissionGate)
        {
            EnsureAdmissionOpen();
            if (_scenarioFileOperation)
            {
                return MiniScenarioApplyOutcome.TakeInProgress;
            }

            if (_takeController.State.Phase != MiniTakePhase.Idle)
            {
                return MiniScenarioApplyOutcome.TakeInProgress;
            }

            var revision = _scenarioStore.Revision;
            if (revision != expectedRevision)
            {
                return MiniScenarioApplyOutcome.StaleRevision;
            }

            var current = _scenarioStore.CurrentDocument;
            var sessionState = _scenarioStore.Session.State;
            // An open session with no draft means the store is inconsistent, so this throws rather
            // than returning an outcome.
            if (current is null && sessionState.Snapshot is not null)
            {
                throw new InvalidOperationException("The Mini scenario session is open without a current draft.");
            }

            // Equal content leaves the draft alone: a closed session is reopened (Activated), an
            // open one is left untouched (Unchanged).
            if (DocumentsEqual(current, document))
            {
                if (sessionState.Snapshot is null)
                {
                    EnsureScenarioAccepted(_scenarioStore.Reopen(), "reopen unchanged");
                    return MiniScenarioApplyOutcome.Activated;
                }

                return MiniScenarioApplyOutcome.Unchanged;
            }

            // With no draft yet, the document is created as given and the resource check below is
            // not applied.
            if (current is null)
            {
                EnsureScenarioAccepted(_scenarioStore.Create(document), "create");
                return MiniScenarioApplyOutcome.Applied;
            }

            // The candidate may change name, text or attachments, but its resource list must match
            // the current one element by element and in order.
            EnsureResourcesUnchanged(current, document);
            var wasOpen = sessionState.Snapshot is not null;
            // Both limit checks run before anything is closed, so a session already at the limit
            // stays open and untouched.
            if (revision == long.MaxValue)
            {
                throw new OverflowException("The Mini scenario draft revision cannot advance further.");
            }

            if (sessionState.Snapshot?.Generation == long.MaxValue)
            {
                throw new OverflowException("The Mini scenario session generation cannot advance further.");
            }

            ReplaceAndActivateScenario(current, document, sessionState, wasOpen);
            return MiniScenarioApplyOutcome.Applied;
        }
    }

    /// <summary>
    /// Closes any open session under the lock, then opens the user file outside it; on failure, the
    /// previous session is reopened at its scroll position.
    /// </summary>
    internal async Task<MiniScenarioFileActivationOutcome> ActivateScenarioFileAsync(
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ScenarioSessionState previousState;
        lock (_admissionGate)
        {
            EnsureAdmissionOpen();
            if (_scenarioFileOperation)
            {
                return MiniScenarioFileActivationOutcome.Busy;
            }

            if (_takeController.State.Phase != MiniTakePhase.Idle)
            {
                return MiniScenarioFileActivationOutcome.TakeInProgress;
            }

            // Captured before the close, so the failure path knows whether and where to reopen.
            previousState = _scenarioStore.Session.State;
            if (previousState.Snapshot is not null)
            {
                EnsureScenarioAccepted(_scenarioStore.Close(), "close before file activation");
            }

            // Set before the lock is released; until the finally block clears it, other file
            // operations return Busy and take commands are rejected.
            _scenarioFileOperation = true;
        }

        try
        {
            // Only this open honours cancellation; a cancellation exception takes the same restore
            // path as any other failure.
            EnsureScenarioAccepted(
                await _scenarioStore.OpenUntrustedAsync(sourcePath, cancellationToken).ConfigureAwait(false),
                "open user scenario");
            return MiniScenarioFileActivationOutcome.Activated;
        }
        catch
        {
            lock (_admissionGate)
            {
                // Reopens the retained draft only if a session was open before and none is open
                // now.
                TryRestoreRetainedScenario(previousState);
            }

            throw;
        }
        finally
        {
            // Clears the flag on success, failure and cancellation alike.
            lock (_admissionGate)
            {
                _scenarioFileOperation = false;
            }
        }
    }

    /// <summary>
    /// Returns Deactivated even when no session was open, so repeated calls give the same outcome.
    /// </summary>
    internal MiniScenarioFileActivationOutcome DeactivateScenario()
    {
        lock (_admissionGate)
        {
            EnsureAdmissionOpen();
            if (_scenarioFileOperation)
            {
                return MiniScenarioFileActivationOutcome.Busy;
            }

            if (_takeController.State.Phase != MiniTakePhase.Idle)
            {
                return MiniScenarioFileActivationOutcome.TakeInProgress;
            }

            if (_scenarioStore.Session.State.Snapshot is not null)
            {
                EnsureScenarioAccepted(_scenarioStore.Close(), "deactivate scenario");
            }

            return MiniScenarioFileActivationOutcome.Deactivated;
        }
    }

    /// <summary>
    /// Builds a fresh document with a new id, empty text and no resources; it neither touches the
    /// store nor checks disposal.
    /// </summary>
    internal ScenarioDocument CreateEmptyScenario(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return new ScenarioDocument(
            Guid.NewGuid(),
            name,
            string.Empty,
            ImmutableArray<ScenarioResource>.Empty,
            ImmutableArray<ScenarioResourceId>.Empty);
    }

    /// <summary>
    /// Disposal is checked under the lock, but the session itself is created after the lock is
    /// released, with its files under EditSessions and its failures logged by
    /// ReportScenarioFailure.
    /// </summary>
    internal async Task<MiniScenarioFileEditSession> CreateScenarioEditSessionAsync(ScenarioDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_admissionGate)
        {
            EnsureAdmissionOpen();
        }

        return await MiniScenarioFileEditSession.CreateAsync(
            this,
            Path.Combine(_miniRoot, "EditSessions"),
            document,
            ReportScenarioFailure).ConfigureAwait(false);
    }

    /// <summary>
    /// Same admission check as creation, but returns the open task directly instead of awaiting it.
    /// </summary>
    internal Task<MiniScenarioFileEditSession> OpenScenarioEditSessionAsync(
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        lock (_admissionGate)
        {
            EnsureAdmissionOpen();
        }

        return MiniScenarioFileEditSession.OpenAsync(
            this,
            Path.Combine(_miniRoot, "EditSessions"),
            sourcePath,
            ReportScenarioFailure,
            cancellationToken);
    }

    /// <summary>
    /// Saves through the edit session, which must belong to this runtime, then closes any open
    /// session and opens the saved target as the active scenario.
    /// </summary>
    internal async Task<MiniScenarioFileActivationOutcome> SaveAndActivateScenarioAsync(
        MiniScenarioFileEditSession editSession,
        ScenarioDocument document,
        long expectedRevision,
        string targetPath,
        MiniScenarioSaveMode mode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(editSession);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        editSession.EnsureOwner(this);
        ScenarioSessionState previousState;
        lock (_admissionGate)
        {
            EnsureAdmissionOpen();
            if (_scenarioFileOperation)
            {
                return MiniScenarioFileActivationOutcome.Busy;
            }

            if (_takeController.State.Phase != MiniTakePhase.Idle)
            {
                return MiniScenarioFileActivationOutcome.TakeInProgress;
            }

            _scenarioFileOperation = true;
            previousState = _scenarioStore.Session.State;
        }

        // Records whether this call closed the session, so a failed save, which closes nothing,
        // skips the restore.
        var currentClosed = false;
        try
        {
            // The save runs outside the lock with the caller's token; failing here leaves the
            // session exactly as it was.
            await editSession.SaveAsync(document, expectedRevision, targetPath, mode, cancellationToken)
                .ConfigureAwait(false);
            lock (_admissionGate)
            {
                // Checked again after the await, because DisposeAsync may have started while the
                // save ran.
                EnsureAdmissionOpen();
                if (_scenarioStore.Session.State.Snapshot is not null)
                {
                    EnsureScenarioAccepted(_scenarioStore.Close(), "close before committed file activation");
                    currentClosed = true;
                }
            }

            // Opened with CancellationToken.None, so once the save has completed the caller's
            // token can no longer stop activation.
            EnsureScenarioAccepted(
                await _scenarioStore.OpenUntrustedAsync(targetPath, CancellationToken.None).ConfigureAwait(false),
                "open committed user scenario");
            return MiniScenarioFileActivationOutcome.Activated;
        }
        catch
        {
            if (currentClosed)
            {
                lock (_admissionGate)
                {
                    TryRestoreRetainedScenario(previousState);
                }
            }

            throw;
        }
        finally
        {
            lock (_admissionGate)
            {
                _scenarioFileOperation = false;
            }
        }
    }

    /// <summary>
    /// Logs only the exception's type name, never its message.
    /// </summary>
    private static void ReportScenarioFailure(Exception exception)
    {
        DiagnosticsLogger.Warn(
            "MiniKioskRuntime",
            "Scenario workspace operation failed with " + exception.GetType().Name + ".");
    }

    /// <summary>
    /// The first call sets _disposeStarted and creates the completion under the lock; later calls
    /// return the same task. RunContinuationsAsynchronously keeps awaiting code from running inline
    /// inside TrySetResult, and the disposal work starts only after the lock is released.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Task disposeTask;
        TaskCompletionSource? completion = null;
        lock (_admissionGate)
        {
            if (_disposeTask is null)
            {
                _disposeStarted = true;
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = completion.Task;
            }

            disposeTask = _disposeTask;
        }

        if (completion is not null)
        {
            // The returned task is discarded because its outcome reaches callers through the
            // completion.
            _ = CompleteDisposeAsync(completion);
        }

        return new ValueTask(disposeTask);
    }

    /// <summary>
    /// Disposes the take controller first, then the store even if the controller failed. If both
    /// fail, the completion faults with an AggregateException holding both, controller first; if
    /// one fails, with that exception alone; otherwise it succeeds.
    /// </summary>
    private async Task CompleteDisposeAsync(TaskCompletionSource completion)
    {
        Exception? controllerFailure = null;
        try
        {
            await _takeController.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            controllerFailure = exception;
        }

        try
        {
            await _scenarioStore.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (controllerFailure is not null)
        {
            completion.TrySetException(new AggregateException(controllerFailure, exception));
            return;
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
            return;
        }

        if (controllerFailure is not null)
        {
            completion.TrySetException(controllerFailure);
            return;
        }

        completion.TrySetResult();
    }

    /// <summary>
    /// Called by the gateway once per take; the generation must be at least 1. Reads the current
    /// configuration, resolves the output directory for the captured origin, allocates a fresh
    /// primary plan there and passes the configuration for both quality parameters.
    /// </summary>
    private MiniRecordingOutputRequest CreateRecordingRequest(long sessionGeneration, MiniTakeId takeId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sessionGeneration);
        ArgumentNullException.ThrowIfNull(takeId);
        var configuration = _recordSettings.RecorderConfiguration
            ?? throw new InvalidOperationException("Recording configuration is unavailable.");
        var settings = configuration.ToRecorderSettings();
        var origin = _recordSettings.CaptureTakeOrigin();
        var plan = _pathAllocator.AllocatePrimaryPlan(
            _recordSettings.ResolveOutputDirectory(configuration.OutputDirectory, origin, true),
            settings,
            settings.EnableSubtitleStream);
        return RecordingServiceMiniOutputGateway.CreateQualityDerivedRequest(
            configuration,
            configuration,
            plan,
            RecordingDisplayName,
            null,
            origin);
    }

    /// <summary>
    /// Always ends with the session reopened on the candidate, even if it was closed before. On
    /// failure, the previous draft and session are restored; if that also fails, both exceptions
    /// are thrown together, otherwise the original is rethrown with its stack trace intact.
    /// </summary>
    private void ReplaceAndActivateScenario(
        ScenarioDocument currentDocument,
        ScenarioDocument candidate,
        ScenarioSessionState previousSessionState,
        bool wasOpen)
    {
        if (wasOpen)
        {
            EnsureScenarioAccepted(_scenarioStore.Close(), "close before replace");
        }

        try
        {
            _scenarioStore.ReplaceDraft(candidate);
            EnsureScenarioAccepted(_scenarioStore.Reopen(), "reopen replaced");
        }
        catch (Exception exception)
        {
            var recoveryFailure = TryRecoverScenario(currentDocument, previousSessionState);
            if (recoveryFailure is not null)
            {
                throw new AggregateException(exception, recoveryFailure);
            }

            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    /// <summary>
    /// Returns the failure instead of throwing it, so the caller can pair it with the original
    /// exception. It closes any open session, puts back the previous draft only if it differs, and
    /// reopens with the old scroll position only if a session had been open.
    /// </summary>
    private Exception? TryRecoverScenario(ScenarioDocument previousDocument, ScenarioSessionState previousSessionState)
    {
        try
        {
            if (_scenarioStore.Session.State.Snapshot is not null)
            {
                EnsureScenarioAccepted(_scenarioStore.Close(), "close during recovery");
            }

            if (!DocumentsEqual(_scenarioStore.CurrentDocument, previousDocument))
            {
                _scenarioStore.ReplaceDraft(previousDocument);
            }

            if (previousSessionState.Snapshot is not null)
            {
                EnsureScenarioAccepted(_scenarioStore.Reopen(), "reopen during recovery");
                // A rejected scroll position counts as a failed recovery.
                var rejection = _scenarioStore.Session.ReportScrollPosition(previousSessionState.Position);
                if (rejection != ScenarioSessionRejectionReason.None)
                {
                    throw new InvalidOperationException(
                        $"Mini scenario recovery rejected its scroll position with {rejection}.");
                }
            }

            return null;
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    /// <summary>
    /// The caller must hold the gate. Does nothing when no session was open before or one is
    /// already open again; otherwise it reopens the retained draft and restores its scroll
    /// position, throwing if either step is rejected.
    /// </summary>
    private void TryRestoreRetainedScenario(ScenarioSessionState previousState)
    {
        if (previousState.Snapshot is null || _scenarioStore.Session.State.Snapshot is not null)
        {
            return;
        }

        EnsureScenarioAccepted(_scenarioStore.Reopen(), "restore after file activation failure");
        var rejection = _scenarioStore.Session.ReportScrollPosition(previousState.Position);
        if (rejection != ScenarioSessionRejectionReason.None)
        {
            throw new InvalidOperationException(
                $"Restoring the Mini scenario scroll position was rejected with {rejection}.");
        }
    }

    /// <summary>
    /// Uses the flag rather than the dispose task, so admission closes as soon as disposal begins,
    /// not when it completes.
    /// </summary>
    private void EnsureAdmissionOpen()
    {
        ObjectDisposedException.ThrowIf(_disposeStarted, this);
    }

    /// <summary>
    /// Turns a rejected session command into an exception that names the operation and the
    /// rejection reason.
    /// </summary>
    private static void EnsureScenarioAccepted(ScenarioSessionCommandResult result, string operation)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!result.IsAccepted)
        {
            throw new InvalidOperationException(
                $"Mini scenario operation '{operation}' was rejected with {result.RejectionReason}.");
        }
    }

    /// <summary>
    /// A null current document never matches. Strings compare ordinally, so the names "Intro" and
    /// "intro" differ; both lists compare element by element and in order, using each element's own
    /// equality.
    /// </summary>
    private static bool DocumentsEqual(ScenarioDocument? current, ScenarioDocument candidate)
    {
        return current is not null
            && current.ScenarioId == candidate.ScenarioId
            && string.Equals(current.Name, candidate.Name, StringComparison.Ordinal)
            && string.Equals(current.Text, candidate.Text, StringComparison.Ordinal)
            && current.Resources.SequenceEqual(candidate.Resources)
            && current.AttachmentResourceIds.SequenceEqual(candidate.AttachmentResourceIds);
    }

    /// <summary>
    /// Order matters: the same two resources in swapped order count as a change and throw.
    /// </summary>
    private static void EnsureResourcesUnchanged(ScenarioDocument current, ScenarioDocument candidate)
    {
        if (!current.Resources.SequenceEqual(candidate.Resources))
        {
            throw new ArgumentException(
                "Applying a Mini scenario cannot replace the current resource workspace.",
                nameof(candidate));
        }
    }

    /// <summary>
    /// Forwards each take command under the owner's gate; while a file operation runs, a command
    /// returns Busy with the current state and never reaches the controller.
    /// </summary>
    private sealed class RuntimeTakeControllerPort : IMiniTakeController
    {
        private readonly MiniKioskRuntime _owner;

        internal RuntimeTakeControllerPort(MiniKioskRuntime owner)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        public MiniTakeLifecycleState State
        {
            get
            {
                lock (_owner._admissionGate)
                {
                    _owner.EnsureAdmissionOpen();
                    return _owner._takeController.State;
                }
            }
        }

        public MiniTakeCommandResult Start(int countdownSeconds)
        {
            lock (_owner._admissionGate)
            {
                _owner.EnsureAdmissionOpen();
                if (_owner._scenarioFileOperation)
                {
                    return MiniTakeCommandResult.Rejected(_owner._takeController.State, MiniTakeRejectionReason.Busy);
                }

                return _owner._takeController.Start(countdownSeconds);
            }
        }

        public MiniTakeCommandResult CancelCountdown()
        {
            lock (_owner._admissionGate)
            {
                _owner.EnsureAdmissionOpen();
                if (_owner._scenarioFileOperation)
                {
                    return MiniTakeCommandResult.Rejected(_owner._takeController.State, MiniTakeRejectionReason.Busy);
                }

                return _owner._takeController.CancelCountdown();
            }
        }

        public MiniTakeCommandResult Stop()
        {
            lock (_owner._admissionGate)
            {
                _owner.EnsureAdmissionOpen();
                if (_owner._scenarioFileOperation)
                {
                    return MiniTakeCommandResult.Rejected(_owner._takeController.State, MiniTakeRejectionReason.Busy);
                }

                return _owner._takeController.Stop();
            }
        }

        public MiniTakeCommandResult StartOver(int countdownSeconds)
        {
            lock (_owner._admissionGate)
            {
                _owner.EnsureAdmissionOpen();
                if (_owner._scenarioFileOperation)
                {
                    return MiniTakeCommandResult.Rejected(_owner._takeController.State, MiniTakeRejectionReason.Busy);
                }

                return _owner._takeController.StartOver(countdownSeconds);
            }
        }
    }

    /// <summary>
    /// Exposes the store's session under the owner's gate. Open and Close guard only on the take
    /// phase, and Open can only reopen the retained draft, throwing for any other document.
    /// </summary>
    private sealed class RuntimeScenarioSessionPort : IMiniScenarioSession
    {
        private readonly MiniKioskRuntime _owner;

        internal RuntimeScenarioSessionPort(MiniKioskRuntime owner)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        public ScenarioSessionState State
        {
            get
            {
                lock (_owner._admissionGate)
                {
                    _owner.EnsureAdmissionOpen();
                    return _owner._scenarioStore.Session.State;
                }
            }
        }

        public ScenarioSessionCommandResult Open(ScenarioDocument document)
        {
            ArgumentNullException.ThrowIfNull(document);
            lock (_owner._admissionGate)
            {
                _owner.EnsureAdmissionOpen();
                var state = _owner._scenarioStore.Session.State;
                if (_owner._takeController.State.Phase != MiniTakePhase.Idle)
                {
                    return ScenarioSessionCommandResult.Rejected(state, ScenarioSessionRejectionReason.TakeInProgress);
                }

                if (!DocumentsEqual(_owner._scenarioStore.CurrentDocument, document))
                {
                    throw new InvalidOperationException("The runtime scenario port can only activate its retained draft.");
                }

                return _owner._scenarioStore.Reopen();
            }
        }

        public ScenarioSessionCommandResult Close()
        {
            lock (_owner._admissionGate)
            {
                _owner.EnsureAdmissionOpen();
                var state = _owner._scenarioStore.Session.State;
                if (_owner._takeController.State.Phase != MiniTakePhase.Idle)
                {
                    return ScenarioSessionCommandResult.Rejected(state, ScenarioSessionRejectionReason.TakeInProgress);
                }

                return _owner._scenarioStore.Close();
            }
        }

        /// <summary>
        /// Scroll reports and resets go straight to the session under the gate, with no take-phase
        /// check.
        /// </summary>
        public ScenarioSessionRejectionReason ReportScrollPosition(ScenarioTeleprompterPosition position)
        {
            lock (_owner._admissionGate)
            {
                _owner.EnsureAdmissionOpen();
                return _owner._scenarioStore.Session.ReportScrollPosition(position);
            }
        }

        public ScenarioSessionCommandResult ResetScroll()
        {
            lock (_owner._admissionGate)
            {
                _owner.EnsureAdmissionOpen();
                return _owner._scenarioStore.Session.ResetScroll();
            }
        }
    }
}
