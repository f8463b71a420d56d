/*
 * Runs agent-requested native recordings behind an MCP diagnostics authority. A start is admitted
 * only after the session, the active document's token and revision, and a hash of the recorder
 * configuration all match what the caller expects. StartAsync reserves native control on the UI
 * thread, registers a Job under a random handle and launches RunAsync in the background. RunAsync
 * starts the native output, waits for native termination, an explicit stop or the duration limit,
 * then stops it and publishes a terminal snapshot. GetAsync and StatusAsync read that snapshot,
 * optionally waiting for terminal status through a shared waiter. _gate guards job bookkeeping,
 * while _disposed and _lifetime drive shutdown, which stops every job and waits up to ten seconds.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Mcp.UiDiagnostics;
using CallaVia.Studio.Services.Mcp.UiDiagnostics;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.Services.Mcp;

internal sealed class McpRecordingController : IAsyncDisposable
{
    /// <summary>
    /// Counts jobs whose snapshot lacks confirmed cleanup, so a job stuck in cleanup_pending keeps
    /// holding a slot just like one that is still recording.
    /// </summary>
    internal const int MaximumActive = 2;
    /// <summary>
    /// Because at most one unconfirmed job can exist when a start passes the active check, a full
    /// table of 64 holds at least 63 evictable jobs, so the count stays at this cap.
    /// </summary>
    internal const int MaximumRetained = 64;
    /// <summary>
    /// 14,400,000 ms is four hours, the upper bound StartOnUi accepts for durationMs.
    /// </summary>
    internal const int MaximumDurationMs = 14_400_000;

    /// <summary>
    /// Guards _jobs and _sequence; snapshots themselves are published through volatile writes
    /// inside Job.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Job> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled by DisposeAsync; its token is linked into the start and recording budgets and
    /// passed to status waits so they end when the owner closes.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly McpStudioBridge bridge;
    private readonly ProjectViewModel project;
    private readonly ViewModels.RecordSettingsViewModel settings;
    private readonly IAgentRecordingServiceOutput recording;
    private readonly McpUiDiagnosticsBridge authority;
    private readonly McpRecordingStatusWaiter _statusWaiter = new();
    /// <summary>
    /// Incremented under _gate for each new job, so a larger value means a newer job; used for
    /// newest-first listing and oldest-first eviction.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Set from 0 to 1 exactly once by DisposeAsync; every entry point reads it to refuse work
    /// while closing.
    /// </summary>
    private int _disposed;

    public McpRecordingController(
        McpStudioBridge bridge, ProjectViewModel project, ViewModels.RecordSettingsViewModel settings,
        IAgentRecordingServiceOutput recording, McpUiDiagnosticsBridge authority)
    {
        this.bridge = bridge;
        this.project = project;
        this.settings = settings;
        this.recording = recording;
        this.authority = authority;
    }

    /// <summary>
    /// Runs on the UI thread because it reads the live record settings; the configurationToken it
    /// reports is the value StartAsync requires as ExpectedConfigurationToken.
    /// </summary>
    internal Task<McpUiDiagnosticsResult> StateAsync(string session, CancellationToken token) =>
        bridge.InvokeOnUiThreadAsync(() =>
        {
            if (Denied(session) is { } denied) return denied;
            var configuration = CaptureConfiguration();
            lock (_gate)
            {
                var result = McpUiDiagnosticsResult.Success(new
                {
                    activeLimit = MaximumActive,
                    retainedLimit = MaximumRetained,
                    agentFrameQueue = 10_000,
                    busyWaiters = 8,
                    activeStatusWaiters = _statusWaiter.Active,
                    maximumWaitMs = 1000,
                    maximumDurationMs = MaximumDurationMs,
                    configurationToken = configuration.Token,
                    configuration = new
                    {
                        mainWidth = configuration.Main.Width,
                        mainHeight = configuration.Main.Height,
                        recordingWidth = configuration.Settings.OutputWidth,
                        recordingHeight = configuration.Settings.OutputHeight,
                        frameRate = configuration.Settings.FrameRate,
                        codec = configuration.Settings.Codec.ToString(),
                        container = configuration.Settings.ContainerFormat.ToString(),
                        hasFinalizingRemux = configuration.Settings.NeedsPostRecordingRemux,
                    },
                    operations = _jobs.Values.OrderByDescending(job => job.Sequence).Take(16).Select(job => new
                    {
                        handle = job.Handle,
                        state = job.Snapshot.State,
                        cleanupConfirmed = job.Snapshot.CleanupConfirmed,
                        nativeCompletionConfirmed = job.Snapshot.NativeCompletionConfirmed,
                    }).ToArray(),
                    retained = _jobs.Count,
                    truncated = _jobs.Count > 16,
                    exceptionDetailsExposed = false,
                });
                // Authority is checked again after the result is built, so a session revoked or an
                // owner disposed during the build yields a denial instead of state.
                return Denied(session) ?? result;
            }
        }, token);

    /// <summary>
    /// Full snapshot, including video and audio paths, gated by the caller's native-control
    /// session.
    /// </summary>
    internal Task<McpUiDiagnosticsResult> GetAsync(
        string session, string handle, int waitForTerminalMs, CancellationToken token) =>
        authority.ReadNativeControlSnapshotAsync(session, () => ReadSnapshotAsync(handle, waitForTerminalMs, true, token));

    /// <summary>
    /// Metadata-only read without a session check; file paths are left out of the response.
    /// </summary>
    internal Task<McpUiDiagnosticsResult> StatusAsync(
        string handle, int waitForTerminalMs, CancellationToken token) =>
        authority.ReadNativeMetadataAsync(() => ReadSnapshotAsync(handle, waitForTerminalMs, false, token));

    private async Task<McpUiDiagnosticsResult> ReadSnapshotAsync(
        string handle, int waitForTerminalMs, bool includeArtifacts, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Zero skips waiting and returns the snapshot as it is now; the upper bound caps a single
        // poll at ten seconds.
        if (waitForTerminalMs is < 0 or > 10_000)
            return McpUiDiagnosticsResult.Error(
                "RECORDING_WAIT_ARGUMENT", "Use waitForTerminalMs0..10000; zero returns the current snapshot.");
        Job job;
        CancellationToken lifetime;
        lock (_gate)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return McpUiDiagnosticsResult.Error("RECORDING_OWNER_DISPOSED", "The recording owner is closing.");
            // Malformed handles get the same answer as unknown or evicted ones.
            if (!Guid.TryParseExact(handle, "N", out _) ||
                !_jobs.TryGetValue(handle, out job!))
                return McpUiDiagnosticsResult.Error(
                    "RECORDING_OPERATION_UNKNOWN", "Unknown or evicted recording handle; no replay is authorized.");
            // Captured under the lock after the disposal check, so the wait observes a later
            // shutdown.
            lifetime = _lifetime.Token;
        }

        var outcome = waitForTerminalMs == 0
            ? McpRecordingStatusWaitOutcome.Completed
            : await _statusWaiter.WaitAsync(job.TerminalStatus, waitForTerminalMs, token, lifetime)
                .ConfigureAwait(false);
        if (outcome == McpRecordingStatusWaitOutcome.Busy)
            return McpUiDiagnosticsResult.Error(
                "RECORDING_STATUS_BUSY", "The bounded terminal wait capacity is busy; no recording was changed.");
        // Disposal is rechecked because it may have begun while the caller was waiting.
        if (outcome == McpRecordingStatusWaitOutcome.OwnerClosed || Volatile.Read(ref _disposed) != 0)
            return McpUiDiagnosticsResult.Error("RECORDING_OWNER_DISPOSED", "The recording owner is closing.");
        var snapshot = job.Snapshot;
        // A timeout is not an error: the current snapshot is returned with terminalWaitTimedOut
        // set.
        var timedOut = outcome == McpRecordingStatusWaitOutcome.TimedOut;
        return includeArtifacts
            ? McpUiDiagnosticsResult.Success(snapshot with
            {
                WaitForTerminalMs = waitForTerminalMs,
                TerminalWaitTimedOut = timedOut,
            })
            : McpUiDiagnosticsResult.Success(new
            {
                handle = snapshot.Handle,
                state = snapshot.State,
                cleanupConfirmed = snapshot.CleanupConfirmed,
                nativeCompletionConfirmed = snapshot.NativeCompletionConfirmed,
                outputId = snapshot.OutputId,
                recorderGeneration = snapshot.RecorderGeneration,
                runtimeSessionId = snapshot.RuntimeSessionId,
                encodedFrames = snapshot.EncodedFrames,
                errorType = snapshot.ErrorType,
                errorHResult = snapshot.ErrorHResult,
                artifactContentsExposed = false,
                runtime = true,
                waitForTerminalMs,
                terminalWaitTimedOut = timedOut,
            });
    }

    internal Task<McpUiDiagnosticsResult> StartAsync(
        McpRecordingStartRequest request, CancellationToken token) =>
        bridge.InvokeOnUiThreadAsync(() => StartOnUi(request, token), token);

    /// <summary>
    /// Checks run cheapest first: argument bounds, session, reservation, document, configuration,
    /// directory, then capacity under the lock. Every failure after reservation goes through the
    /// receipt.
    /// </summary>
    private McpUiDiagnosticsResult StartOnUi(McpRecordingStartRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A length of 64 matches the lowercase hex SHA-256 digest produced by
        // CaptureConfiguration.
        if (request.DurationMs is < 1000 or > MaximumDurationMs ||
            request.DocumentToken is not { Length: >= 1 and <= 160 } || request.ExpectedRevision < 0 ||
            request.ExpectedConfigurationToken is not { Length: 64 } ||
            request.OutputDirectory is not { Length: >= 1 and <= 4096 })
            return McpUiDiagnosticsResult.Error(
                "RECORDING_ARGUMENT", "Use bounded identity/configuration/path and durationMs1000..14400000.");
        if (Denied(request.ControlSession) is { } denied) return denied;
        const string tool = "recording_start";
        var diagnosticRequest = new McpUiDiagnosticsRequest(
            tool, null, "visual", 3, 100, 0, null, null, null,
            JsonSerializer.Serialize(request), null, 1,
            request.ControlSession, request.OperationId, null, null, 64 * 1024);
        // A non-null result means the reservation was refused; otherwise accepted carries the
        // receipt and the revocation signal used for the rest of this start.
        if (authority.ReserveNativeControl(diagnosticRequest, out var accepted) is { } reservationResult)
            return reservationResult;
        try
        {
            var document = project.ActiveDocument;
            // An open text edit counts as a conflict, as does any change of document token or
            // content revision since the caller read them.
            if (document is null || document.IsClosing || document.StorageContext.IsClosed ||
                bridge.GetProjectWorkspace().ActiveDocumentToken != request.DocumentToken ||
                document.Project.ContentVersion != request.ExpectedRevision ||
                document.TextEditing.Active is { IsClosed: false })
                return accepted.Receipt.Fail(new InvalidOperationException("Document conflict"), "RECORDING_DOCUMENT_CONFLICT");
            var configuration = CaptureConfiguration();
            // Any change to recorder settings or main dimensions since StateAsync alters the hash
            // and rejects the start.
            if (configuration.Token != request.ExpectedConfigurationToken)
                return accepted.Receipt.Fail(
                    new InvalidOperationException("Configuration conflict"), "RECORDING_CONFIGURATION_CONFLICT");
            // A path the policy rejects throws, which lands in the catch below as
            // RECORDING_PREFLIGHT_FAILED.
            var directory = RecordingOutputPathPolicy.EnsureSupported(request.OutputDirectory);
            if (!Directory.Exists(directory))
                return accepted.Receipt.Fail(new DirectoryNotFoundException(), "RECORDING_DIRECTORY_REQUIRED");
            var handle = Guid.NewGuid().ToString("N");
            // The handle doubles as the file name stem, giving mcp-<32 hex digits>.<extension>.
            var path = Path.Combine(directory, $"mcp-{handle}.{configuration.Settings.GetFileExtension()}");
            Job job;
            lock (_gate)
            {
                // The reservation may have been revoked while the checks above ran, so currency
                // and disposal are rechecked under the lock.
                if (Volatile.Read(ref _disposed) != 0 || !accepted.IsCurrent)
                    return accepted.Receipt.Fail(new InvalidOperationException("Authority retired"), "RECORDING_ACCESS_CHANGED");
                if (_jobs.Values.Count(job => !job.Snapshot.CleanupConfirmed) >= MaximumActive)
                    return accepted.Receipt.Fail(new InvalidOperationException("Recording capacity"), "RECORDING_ACTIVE_LIMIT");
                // Only cleanup-confirmed jobs are evicted, oldest first; their handles then answer
                // as unknown.
                if (_jobs.Count >= MaximumRetained)
                {
                    var evictable = _jobs.Values.Where(job => job.Snapshot.CleanupConfirmed).MinBy(job => job.Sequence);
                    if (evictable is not null) _jobs.Remove(evictable.Handle);
                }
                // The pre-increment under the lock gives the first job sequence 1 and keeps
                // sequences unique.
                job = new Job(handle, ++_sequence, request.DocumentToken, request.ExpectedRevision);
                _jobs.Add(handle, job);
                // Work is assigned under the lock so DisposeAsync always sees it. The job runs
                // with CancellationToken.None and stops only through the permit, lifetime,
                // duration or Stop signals.
                job.Work = Task.Run(
                    () => RunAsync(job, request, configuration, path, accepted, cancellation =>
                        bridge.InvokeOnUiThreadAsync(() =>
                        {
                            // This callback runs on the UI thread right before native start, and
                            // throwing here aborts the start.
                            cancellation.ThrowIfCancellationRequested();
                            // ReferenceEquals requires the very document instance admitted above,
                            // not merely one with the same token.
                            if (!accepted.IsCurrent || !ReferenceEquals(project.ActiveDocument, document) ||
                                document.IsClosing || document.StorageContext.IsClosed ||
                                bridge.GetProjectWorkspace().ActiveDocumentToken != request.DocumentToken ||
                                document.Project.ContentVersion != request.ExpectedRevision)
                                throw new InvalidOperationException(
                                    "The admitted document or authority changed before native start.");
                            return true;
                        }, cancellation)),
                    CancellationToken.None);
            }
            // The receipt records acceptance only; the outcome is collected later by polling the
            // handle.
            var completion = accepted.Receipt.Complete(new
            {
                handle,
                accepted = true,
                physicallyCompleted = false,
                nativeCompletionPending = false,
                collection = "studio_get_recording_operation",
            });
            // If authority was revoked after completion, the background job sees the revoked
            // permit through its linked budgets, and the caller is told not to start again.
            return accepted.IsCurrent
                ? completion
                : McpUiDiagnosticsResult.Error(
                    "RECORDING_ACCESS_CHANGED", "Accepted work is being stopped under revoked authority. Do not replay the start.");
        }
        catch (Exception exception)
        {
            return accepted.Receipt.Fail(exception, "RECORDING_PREFLIGHT_FAILED");
        }
    }

    /// <summary>
    /// Only signals the job and returns at once; the stop itself happens in RunAsync, and later
    /// snapshots show its outcome.
    /// </summary>
    internal Task<McpUiDiagnosticsResult> StopAsync(
        string session, string operationId, string handle, CancellationToken token) =>
        bridge.InvokeOnUiThreadAsync(() =>
        {
            token.ThrowIfCancellationRequested();
            if (Denied(session) is { } denied) return denied;
            if (!Guid.TryParseExact(handle, "N", out _))
                return McpUiDiagnosticsResult.Error("RECORDING_OPERATION_UNKNOWN", "Use an issued opaque recording handle.");
            var diagnosticRequest = new McpUiDiagnosticsRequest(
                "recording_stop", null, "visual", 3, 100, 0, null, null, null,
                handle, null, 1, session, operationId,
                null, null, 64 * 1024);
            if (authority.ReserveNativeControl(diagnosticRequest, out var accepted) is { } reservationResult)
                return reservationResult;
            lock (_gate)
            {
                if (!_jobs.TryGetValue(handle, out var job))
                    return accepted.Receipt.Fail(new InvalidOperationException("Unknown handle"), "RECORDING_OPERATION_UNKNOWN");
                // TrySetResult makes repeated stops harmless, and it has no effect on a job that
                // has already finished.
                job.Stop.TrySetResult();
                return accepted.Receipt.Complete(
                    new { handle, stopRequested = true, nativeCompletionConfirmed = job.Snapshot.NativeCompletionConfirmed });
            }
        }, token);

    /// <summary>
    /// Null means the session may proceed; after disposal every caller gets the closing error
    /// instead.
    /// </summary>
    private McpUiDiagnosticsResult? Denied(string session) =>
        Volatile.Read(ref _disposed) == 0
            ? authority.CheckNativeControl(session)
            : McpUiDiagnosticsResult.Error("RECORDING_OWNER_DISPOSED", "The recording owner is closing.");

    /// <summary>
    /// Hashes the JSON of the derived recorder settings plus the main width and height, so two
    /// equal configurations yield the same 64-character lowercase token.
    /// </summary>
    private Configuration CaptureConfiguration()
    {
        var main = settings.RecorderConfiguration ??
            throw new InvalidOperationException("Native recording configuration is unavailable.");
        var captured = main.ToRecorderSettings();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { captured, main.Width, main.Height });
        return new Configuration(main, captured, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    private async Task RunAsync(
        Job job, McpRecordingStartRequest request, Configuration configuration, string path,
        Services.Mcp.UiDiagnostics.McpUiDiagnosticsBridge.NativeControlReservation permit,
        Func<CancellationToken, Task> validateDocument)
    {
        RecordingOutputOperation? native = null;
        try
        {
            // The start gets 30 seconds at most and is also cancelled by permit revocation or
            // owner disposal.
            using (var startBudget = CancellationTokenSource.CreateLinkedTokenSource(
                permit.Revoked, _lifetime.Token))
            {
                startBudget.CancelAfter(TimeSpan.FromSeconds(30));
                native = await recording.StartAgentRecordingOutputAsync(
                    configuration.Settings, configuration.Main, path, $"MCP {job.Handle}",
                    startBudget.Token, validateDocument).ConfigureAwait(false);
            }
            // Binding before publishing lets the Snapshot getter see native cleanup confirmation
            // even if a later publish fails.
            job.BindNative(native);
            job.Publish(job.Snapshot with
            {
                State = "recording",
                OutputId = native.EngineId,
                RecorderGeneration = native.RecorderGeneration.ToString(CultureInfo.InvariantCulture),
            });
            using var recordingBudget = CancellationTokenSource.CreateLinkedTokenSource(
                permit.Revoked, _lifetime.Token);
            // When the budget is cancelled, this delay completes as cancelled, so revocation or
            // disposal also ends the wait below.
            var maximum = Task.Delay(request.DurationMs, recordingBudget.Token);
            // Whichever finishes first (native end, stop request, or duration or budget) leads to
            // the same stop sequence.
            _ = await Task.WhenAny(native.Terminal, job.Stop.Task, maximum).ConfigureAwait(false);
            // Cancelling releases the duration timer once recording has ended for another reason.
            await recordingBudget.CancelAsync().ConfigureAwait(false);
            // A faulted or cancelled native run is rethrown here so the catch block reports it.
            if (native.Terminal.IsFaulted || native.Terminal.IsCanceled) await native.Terminal.ConfigureAwait(false);
            job.Publish(job.Snapshot with { State = "stopping" });
            // The normal stop path must always reach a durable lifecycle
            // decision, so the stop runs without a cancellation token;
            // otherwise the job can remain physically nonterminal forever.
            var completed = await recording.StopAgentRecordingOutputAsync(native, CancellationToken.None)
                .ConfigureAwait(false);
            PublishCompleted(job, completed, null);
        }
        catch (Exception exception)
        {
            // If native output is still running, a finalizing stop is tried; on success the run
            // counts as completed, with the exception type kept as a warning.
            if (native is not null && !native.Terminal.IsCompleted)
            {
                try
                {
                    var completed = await recording.StopAgentRecordingOutputAsync(native, CancellationToken.None)
                        .ConfigureAwait(false);
                    PublishCompleted(job, completed, exception.GetType().Name);
                    return;
                }
                catch (Exception finalizationException)
                {
                    DiagnosticsLogger.Error("McpRecordingController", finalizationException);
                }
            }
            // The native run ended successfully by itself, so its own completion is published.
            if (native?.Terminal.IsCompletedSuccessfully == true)
            {
                PublishCompleted(job, await native.Terminal.ConfigureAwait(false), exception.GetType().Name);
            }
            else
            {
                // Cleanup is proven either by the native operation or, when start failed before
                // returning one, by a start exception that confirms cleanup.
                var cleanupProven = native?.CleanupConfirmed == true ||
                    native is null && exception is AgentRecordingStartException { CleanupConfirmed: true };
                // The native fault is preferred over the outer exception, then the start
                // exception's cause, so the reported type names the root failure.
                var terminal = native?.Terminal.Exception?.InnerException ??
                    (exception is AgentRecordingStartException start ? start.InnerException : null) ??
                    exception;
                // Both states are terminal and release status waiters; cleanup_pending later reads
                // as failed once native cleanup is confirmed.
                job.Publish(job.Snapshot with
                {
                    State = cleanupProven ? "failed" : "cleanup_pending",
                    CleanupConfirmed = cleanupProven,
                    ErrorType = terminal.GetType().Name,
                    ErrorHResult = terminal.HResult.ToString("X8", CultureInfo.InvariantCulture),
                });
                DiagnosticsLogger.Error("McpRecordingController", exception);
            }
        }
    }

    /// <summary>
    /// A completed run still carries a warning in ErrorType when it finished through the exception
    /// path.
    /// </summary>
    private static void PublishCompleted(
        Job job, RecordingOutputCompletion completed, string? warning) =>
        job.Publish(job.Snapshot with
        {
            State = "completed",
            OutputId = completed.OutputId,
            RuntimeSessionId = completed.RuntimeMetrics.SessionId.ToString(CultureInfo.InvariantCulture),
            VideoPath = completed.Artifacts.VideoPath,
            AudioPaths = completed.Artifacts.AudioTrackPaths.ToArray(),
            EncodedFrames = completed.RuntimeMetrics.Snapshot.Encoded,
            NativeCompletionConfirmed = true,
            CleanupConfirmed = true,
            ErrorType = warning,
        });

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Task[] work;
        lock (_gate)
        {
            // Signals every job, including already finished ones, and collects their work under
            // the lock so no job is missed.
            foreach (var job in _jobs.Values) job.Stop.TrySetResult();
            work = _jobs.Values.Select(job => job.Work).ToArray();
        }
        var lifetimeCancellation = _lifetime.CancelAsync();
        var cleanup = Task.WhenAll(work.Append(lifetimeCancellation));
        try
        {
            // A ten-second bound keeps shutdown from hanging on native cleanup; _lifetime is
            // disposed only after the work settles.
            await cleanup.WaitAsync(TimeSpan.FromSeconds(10), CancellationToken.None).ConfigureAwait(false);
            _lifetime.Dispose();
        }
        catch (TimeoutException)
        {
            DiagnosticsLogger.Warn(nameof(McpRecordingController),
                "Owned native recording cleanup is pending; no physical completion is claimed.");
            // On timeout, disposal of _lifetime is deferred until the jobs finish, because their
            // linked budgets still use its token.
            _ = FinishLifetimeAsync(cleanup);
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(McpRecordingController), exception);
            _lifetime.Dispose();
        }
    }

    /// <summary>
    /// Logs any failure of the pending cleanup and then disposes _lifetime whatever the outcome.
    /// </summary>
    private async Task FinishLifetimeAsync(Task cleanup)
    {
        try { await cleanup.ConfigureAwait(false); }
        catch (Exception exception) { DiagnosticsLogger.Error(nameof(McpRecordingController), exception); }
        finally { _lifetime.Dispose(); }
    }

    private sealed record Configuration(
        RecorderConfiguration Main, RecorderSettings Settings, string Token);

    /// <summary>
    /// An immutable record, so every change uses with and is published as a whole, and readers
    /// never see a half-updated snapshot.
    /// </summary>
    private sealed record Snapshot(
        string Handle,
        string DocumentToken,
        long ContentRevision,
        string State,
        bool CleanupConfirmed = false,
        bool NativeCompletionConfirmed = false,
        int? OutputId = null,
        string? RecorderGeneration = null,
        string? RuntimeSessionId = null,
        string? VideoPath = null,
        string[]? AudioPaths = null,
        long? EncodedFrames = null,
        string? ErrorType = null,
        string? ErrorHResult = null,
        bool ArtifactBytesVerified = false,
        int WaitForTerminalMs = 0,
        bool TerminalWaitTimedOut = false);

    private sealed class Job(string handle, long sequence, string documentToken, long revision)
    {
        private Snapshot _snapshot =
            new(handle, documentToken, revision, "starting");
        private RecordingOutputOperation? _native;
        /// <summary>
        /// Asynchronous continuations keep waiters from running inline inside Publish on the
        /// recording task.
        /// </summary>
        private readonly TaskCompletionSource _terminalStatus = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        internal string Handle { get; } = handle;
        internal long Sequence { get; } = sequence;
        internal TaskCompletionSource Stop { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Task TerminalStatus => _terminalStatus.Task;
        internal Task Work { get; set; } = Task.CompletedTask;
        internal Snapshot Snapshot
        {
            // A cleanup_pending snapshot is reported as failed with cleanup confirmed once the
            // bound native operation confirms cleanup, without publishing again.
            get
            {
                var snapshot = Volatile.Read(ref _snapshot);
                var native = Volatile.Read(ref _native);
                return snapshot.State == "cleanup_pending" && native?.CleanupConfirmed == true
                    ? snapshot with { State = "failed", CleanupConfirmed = true }
                    : snapshot;
            }
        }
        internal void BindNative(RecordingOutputOperation operation) => Volatile.Write(ref _native, operation);
        internal void Publish(Snapshot state)
        {
            Volatile.Write(ref _snapshot, state);
            // Only the first terminal state completes the signal, though later publishes still
            // replace the snapshot, such as a cleanup_pending run becoming completed.
            if (state.State is "completed" or "failed" or "cleanup_pending")
                _terminalStatus.TrySetResult();
        }
    }
}
