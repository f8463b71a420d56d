/*
 * Runs background application jobs requested over MCP. Starting and cancelling happen on the UI
 * thread through the host bridge, after the diagnostics authority checks and reserves a
 * native-control permit. The handler's work runs on the thread pool. Jobs live in a handle-keyed
 * dictionary guarded by one lock, and each job publishes its state as an immutable snapshot that
 * status reads take after leaving the lock. A job whose handler raised a cleanup exception stays
 * "cleanup_pending" and holds a debt object until a cancel call or disposal retries disposing it.
 * Disposal closes new starts, cancels the shared lifetime token, retries those debts, waits up to
 * ten seconds for job work, and throws if any job still lacks confirmed cleanup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Mcp.UiDiagnostics;
using CallaVia.Studio.Services.Mcp.UiDiagnostics;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>
/// Owns durable MCP application jobs at the narrow UI/process boundary.
/// </summary>
internal sealed class McpApplicationJobController : IAsyncDisposable
{
    /// <summary>
    /// Counts jobs whose cleanup is not yet confirmed, which covers both running and
    /// cleanup_pending jobs; while two such jobs exist, a third start fails with
    /// APPLICATION_JOB_ACTIVE_LIMIT.
    /// </summary>
    internal const int MaximumActive = 2;
    /// <summary>
    /// At most two stored jobs can be unconfirmed, so a full dictionary of 64 always holds a
    /// confirmed job to evict, and the count stays at this bound.
    /// </summary>
    internal const int MaximumRetained = 64;

    /// <summary>
    /// Status record that is replaced whole on every change, so readers see one consistent set of
    /// fields; WaitForTerminalMs and TerminalWaitTimedOut are set only on the copy returned by a
    /// private read.
    /// </summary>
    private sealed record Snapshot(
        string Handle,
        string Kind,
        string State,
        bool CleanupConfirmed = false,
        bool CompletionConfirmed = false,
        int Current = 0,
        int Total = 0,
        JsonElement? Result = null,
        string? ErrorType = null,
        string? ErrorHResult = null,
        int WaitForTerminalMs = 0,
        bool TerminalWaitTimedOut = false);

    private readonly IMcpHostBridge _bridge;
    private readonly Func<PresentationDocumentSession?> _getActiveDocument;
    private readonly McpUiDiagnosticsBridge _authority;
    /// <summary>
    /// Guards _jobs, _sequence and _disposed; job snapshots are swapped outside it through volatile
    /// and interlocked writes.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, McpApplicationJobHandler> _handlers;
    private readonly Dictionary<string, Job> _jobs = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly McpRecordingStatusWaiter _waiter = new();
    /// <summary>
    /// Incremented for each accepted start; eviction removes the confirmed job with the lowest
    /// value, that is, the oldest one.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// An int so it can be read with Volatile; set to 1 by DisposeAsync and checked by starts under
    /// the gate.
    /// </summary>
    private int _closing;
    /// <summary>
    /// Created by the first DisposeAsync call only, so a repeated disposal awaits the same lifetime
    /// cancellation instead of starting another.
    /// </summary>
    private Task? _shutdownCancellation;
    private bool _disposed;

    public McpApplicationJobController(
        IMcpHostBridge bridge,
        Func<PresentationDocumentSession?> getActiveDocument,
        McpUiDiagnosticsBridge authority,
        IEnumerable<McpApplicationJobHandler> handlers)
    {
        _bridge = bridge;
        _getActiveDocument = getActiveDocument;
        _authority = authority;
        // ToDictionary throws if two handlers share a Kind; kinds match ordinally, so letter case
        // matters.
        _handlers = handlers.ToDictionary(handler => handler.Kind, StringComparer.Ordinal);
    }

    internal Task<McpUiDiagnosticsResult> StartAsync(
        McpApplicationJobRequest request,
        CancellationToken token) =>
        _bridge.InvokeOnUiThreadAsync(() => StartOnUi(request, token), token);

    private McpUiDiagnosticsResult StartOnUi(
        McpApplicationJobRequest request,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // ParametersJson must be 1 to 16384 characters, and the pattern also rejects null; a null
        // DocumentToken passes because a null length is not greater than 160.
        if (string.IsNullOrWhiteSpace(request.Kind) ||
            !_handlers.TryGetValue(request.Kind, out var handler) ||
            request.ParametersJson is not { Length: > 0 and <= 16384 } ||
            request.DocumentToken?.Length > 160 ||
            request.ExpectedRevision < 0)
        {
            return McpUiDiagnosticsResult.Error(
                "APPLICATION_JOB_ARGUMENT",
                "Use a declared job kind and bounded parameters/document identity.");
        }
        try
        {
            // Parsing only validates the shape; nesting deeper than 16 throws JsonException, which
            // the catch below reports.
            using var document = JsonDocument.Parse(
                request.ParametersJson,
                new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return McpUiDiagnosticsResult.Error(
                    "APPLICATION_JOB_ARGUMENT",
                    "Job parameters must be a JSON object.");
            }
        }
        catch (JsonException)
        {
            return McpUiDiagnosticsResult.Error(
                "APPLICATION_JOB_ARGUMENT",
                "Job parameters must be valid bounded JSON.");
        }
        // A non-null result here is a rejection that is returned unchanged; null means control is
        // allowed.
        var accepted = _authority.CheckNativeControl(request.ControlSession);
        if (accepted is not null) return accepted;
        var wire = new McpUiDiagnosticsRequest(
            Operation: "application_job_start",
            Tree: "visual",
            Limit: 100,
            ValueJson: JsonSerializer.Serialize(request),
            ControlSession: request.ControlSession,
            OperationId: request.OperationId);
        // Once a permit is reserved, every exit below reports through permit.Receipt, either Fail
        // or Complete.
        var reservation = _authority.ReserveNativeControl(
            wire,
            out var permit);
        if (reservation is not null) return reservation;
        try
        {
            var document = handler.RequiresDocument ? _getActiveDocument() : null;
            // Preflight context with a no-op progress callback, used only to validate the document
            // before any job exists.
            var preflight = new McpApplicationJobContext(_bridge, request, document, () => permit.IsCurrent, (_, _) => { });
            if (handler.RequiresDocument && document is null)
                throw new InvalidOperationException("An active document is required.");
            preflight.ValidateDocument();
            lock (_gate)
            {
                // Checked under the gate so a start cannot slip past disposal or a revoked permit
                // between the check and the insert.
                if (Volatile.Read(ref _closing) != 0 || !permit.IsCurrent)
                    return permit.Receipt.Fail(new InvalidOperationException("Authority retired"), "APPLICATION_JOB_ACCESS_CHANGED");
                if (_jobs.Values.Count(job => !job.Snapshot.CleanupConfirmed) >= MaximumActive)
                    return permit.Receipt.Fail(new InvalidOperationException("Job capacity"), "APPLICATION_JOB_ACTIVE_LIMIT");
                // Eviction also disposes the evicted job's linked token source, since no later
                // call can reach that job.
                if (_jobs.Count >= MaximumRetained)
                {
                    var evictable = _jobs.Values
                        .Where(job => job.Snapshot.CleanupConfirmed)
                        .MinBy(job => job.Sequence);
                    if (evictable is not null)
                    {
                        _jobs.Remove(evictable.Handle);
                        evictable.Cancellation.Dispose();
                    }
                }
                // The "N" format gives 32 hex digits with no dashes, which is the only form
                // ReadAsync accepts.
                var handle = Guid.NewGuid().ToString("N");
                var job = new Job(
                    handle,
                    ++_sequence,
                    request,
                    CancellationTokenSource.CreateLinkedTokenSource(permit.Revoked, _lifetime.Token));
                _jobs.Add(job.Handle, job);
                // Owner context whose progress callback writes into this job's snapshot.
                var owner = new McpApplicationJobContext(
                    _bridge,
                    request,
                    document,
                    () => permit.IsCurrent,
                    (current, total) => job.Progress(current, total));
                // Work is assigned while the gate is held, so cancel and dispose, which chain onto
                // Work under the same gate, see this task rather than the initial completed one.
                job.Work = Task.Run(() => RunAsync(job, owner, handler));
                return permit.Receipt.Complete(new
                {
                    handle,
                    accepted = true,
                    cleanupConfirmed = false,
                    completionConfirmed = false,
                    statusOperation = "studio_get_application_job",
                    maximumActive = MaximumActive,
                    retained = MaximumRetained
                });
            }
        }
        catch (Exception ex)
        {
            // Covers a missing active document, a failed document validation and any other
            // preflight exception after reservation.
            return permit.Receipt.Fail(ex, "APPLICATION_JOB_PREFLIGHT_FAILED");
        }
    }

    /// <summary>
    /// Session-scoped read: the caller must own the job, and the full snapshot, including Result,
    /// is returned.
    /// </summary>
    internal Task<McpUiDiagnosticsResult> GetAsync(
        string? session,
        string handle,
        int waitForTerminalMs,
        CancellationToken token) =>
        _authority.ReadNativeControlSnapshotAsync(
            session, () => ReadAsync(session, handle, waitForTerminalMs, true, token));

    /// <summary>
    /// Metadata read with no owner check; its response always leaves out the result.
    /// </summary>
    internal Task<McpUiDiagnosticsResult> StatusAsync(
        string handle,
        int waitForTerminalMs,
        CancellationToken token) =>
        _authority.ReadNativeMetadataAsync(
            () => ReadAsync(null, handle, waitForTerminalMs, false, token));

    private async Task<McpUiDiagnosticsResult> ReadAsync(
        string? session,
        string handle,
        int waitForTerminalMs,
        bool privateResult,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (waitForTerminalMs is < 0 or > 10000)
            return McpUiDiagnosticsResult.Error("APPLICATION_JOB_WAIT_ARGUMENT", "Use waitForTerminalMs0..10000.");
        Job? job;
        lock (_gate)
        {
            // A malformed handle, an unknown or evicted handle, and a session mismatch on private
            // reads all return the same error code.
            if (!Guid.TryParseExact(handle, "N", out _) ||
                !_jobs.TryGetValue(handle, out job) ||
                privateResult && job.Request.ControlSession != session)
                return McpUiDiagnosticsResult.Error("APPLICATION_JOB_UNKNOWN", "Unknown, evicted or differently owned application job.");
        }
        // Zero skips waiting and is treated as Completed; otherwise the waiter may return Busy,
        // TimedOut or Completed within the given milliseconds.
        var outcome = waitForTerminalMs == 0
            ? McpRecordingStatusWaitOutcome.Completed
            : await _waiter.WaitAsync(job.Terminal, waitForTerminalMs, token, CancellationToken.None).ConfigureAwait(false);
        if (outcome == McpRecordingStatusWaitOutcome.Busy) return McpUiDiagnosticsResult.Error("APPLICATION_JOB_STATUS_BUSY", "Terminal wait capacity is busy; no operation was changed.");
        // The snapshot is read after the wait, so a job that finished during the wait is reported
        // in its terminal state.
        var snapshot = job.Snapshot;
        var timedOut = outcome == McpRecordingStatusWaitOutcome.TimedOut;
        // The public shape sets terminalObserved for any state other than "running", so
        // cleanup_pending also counts as terminal.
        return privateResult
            ? McpUiDiagnosticsResult.Success(snapshot with { WaitForTerminalMs = waitForTerminalMs, TerminalWaitTimedOut = timedOut })
            : McpUiDiagnosticsResult.Success(new
            {
                handle = snapshot.Handle,
                kind = snapshot.Kind,
                state = snapshot.State,
                cleanupConfirmed = snapshot.CleanupConfirmed,
                completionConfirmed = snapshot.CompletionConfirmed,
                current = snapshot.Current,
                total = snapshot.Total,
                errorType = snapshot.ErrorType,
                errorHResult = snapshot.ErrorHResult,
                terminalObserved = snapshot.State != "running",
                resultIncluded = false,
                waitForTerminalMs,
                terminalWaitTimedOut = timedOut
            });
    }

    internal Task<McpUiDiagnosticsResult> CancelAsync(
        string? session,
        string operationId,
        string handle,
        CancellationToken token) =>
        _bridge.InvokeOnUiThreadAsync(() =>
        {
            token.ThrowIfCancellationRequested();
            var accepted = _authority.CheckNativeControl(session);
            if (accepted is not null) return accepted;
            var wire = new McpUiDiagnosticsRequest(
                Operation: "application_job_cancel",
                Tree: "visual",
                Limit: 100,
                ValueJson: JsonSerializer.Serialize(new { handle }),
                ControlSession: session,
                OperationId: operationId);
            var reservation = _authority.ReserveNativeControl(
                wire,
                out var permit);
            if (reservation is not null) return reservation;
            try
            {
                lock (_gate)
                {
                    // Only the session that started the job may cancel it.
                    if (!_jobs.TryGetValue(handle, out var job) ||
                        job.Request.ControlSession != session)
                        return permit.Receipt.Fail(new InvalidOperationException("Unknown owner"), "APPLICATION_JOB_UNKNOWN");
                    // For a job whose cleanup is already confirmed, nothing is changed and only
                    // its current state is reported.
                    if (!job.Snapshot.CleanupConfirmed)
                    {
                        // Cleanup retry: the state returns to "running" with a fresh terminal
                        // signal, and the new work first awaits the earlier work and then disposes
                        // the debt.
                        if (job.Snapshot.State == "cleanup_pending" && job.Debt is not null)
                        {
                            var previousWork = job.Work;
                            job.BeginRetry();
                            job.Work = Task.Run(async () =>
                            {
                                await previousWork.ConfigureAwait(false);
                                await RetireDebtAsync(job).ConfigureAwait(false);
                            });
                        }
                        else
                            job.RequestCancellation();
                    }
                    // Reports the state at this moment; cancellation completes later, so state may
                    // still read "running".
                    return permit.Receipt.Complete(new
                    {
                        handle,
                        accepted = true,
                        state = job.Snapshot.State,
                        cleanupConfirmed = job.Snapshot.CleanupConfirmed,
                        completionConfirmed = job.Snapshot.CompletionConfirmed,
                        statusOperation = "studio_get_application_job"
                    });
                }
            }
            catch (Exception ex)
            {
                return permit.Receipt.Fail(ex, "APPLICATION_JOB_CANCEL_FAILED");
            }
        }, token);

    private static async Task RunAsync(Job job, McpApplicationJobContext context, McpApplicationJobHandler handler)
    {
        Exception? failure = null;
        JsonElement? result = null;
        IAsyncDisposable? debt = null;
        try
        {
            // A token already cancelled, for example by a revoked permit, ends the job before the
            // handler runs.
            job.Cancellation.Token.ThrowIfCancellationRequested();
            var value = await handler.ExecuteAsync(
                    context, job.Request.ParametersJson, job.Cancellation.Token)
                .ConfigureAwait(false);
            result = JsonSerializer.SerializeToElement(value, JsonSerializerOptions.Web);
            // Success is not published with an oversized result.
            if (result.Value.GetRawText().Length > 262_144)
            {
                result = null;
                throw new InvalidOperationException("Job result exceeds its publication budget.");
            }
        }
        catch (McpApplicationJobCleanupException ex)
        {
            // Cleanup failure: the exception's Owner becomes the debt, and the inner exception, if
            // any, is reported as the error.
            debt = ex.Owner;
            failure = ex.InnerException ?? ex;
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        try
        {
            // Cancels the job token after every run, successful ones too, and blocks any later
            // RequestCancellation from starting another cancel; errors from cancel callbacks join
            // the recorded failure.
            await job.SettleCancellationAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(McpApplicationJobController), ex);
            failure = failure is null ? ex : new AggregateException(failure, ex);
        }
        job.Debt = debt;
        // A result committed through the context takes precedence over the serialized return
        // value.
        var committed = context.CommittedResult;
        var finalResult = committed ?? result;
        // Debt outranks the failure type: a cleanup exception wrapping an
        // OperationCanceledException gives "cleanup_pending", not "cancelled".
        var state = debt is not null ? "cleanup_pending" :
            failure is null ? "completed" :
            failure is OperationCanceledException ? "cancelled" : "failed";
        // CompletionConfirmed follows whether a result exists, so a failed job that committed a
        // result still reports completion.
        var snapshot = job.Snapshot with
        {
            State = state,
            CleanupConfirmed = debt is null,
            CompletionConfirmed = finalResult is not null,
            Result = finalResult
        };
        if (failure is not null)
            snapshot = snapshot with
            {
                ErrorType = failure.GetType().Name,
                ErrorHResult = failure.HResult.ToString("X8", CultureInfo.InvariantCulture)
            };
        // Publishing a terminal state completes the job's terminal signal and releases waiting
        // readers.
        job.Publish(snapshot);
    }

    /// <summary>
    /// Retries disposal of a job's cleanup debt. On success the state becomes "completed" or
    /// "failed" according to CompletionConfirmed, and earlier error fields stay in place. On a new
    /// failure the job stays "cleanup_pending" with the debt kept, so a later cancel or disposal
    /// can retry.
    /// </summary>
    private static async Task RetireDebtAsync(Job job)
    {
        try
        {
            await job.Debt!.DisposeAsync().ConfigureAwait(false);
            job.Debt = null;
            job.Publish(job.Snapshot with
            {
                State = job.Snapshot.CompletionConfirmed ? "completed" : "failed",
                CleanupConfirmed = true
            });
        }
        catch (Exception ex)
        {
            job.Publish(Failed(job, ex, "cleanup_pending", false));
        }
    }

    /// <summary>
    /// Copies the current snapshot with the given state, cleanup flag and the error's type name and
    /// eight-digit hex HResult.
    /// </summary>
    private static Snapshot Failed(
        Job job,
        Exception error,
        string state,
        bool cleanupConfirmed) =>
        job.Snapshot with
        {
            State = state,
            CleanupConfirmed = cleanupConfirmed,
            ErrorType = error.GetType().Name,
            ErrorHResult = error.HResult.ToString("X8", CultureInfo.InvariantCulture)
        };

    public async ValueTask DisposeAsync()
    {
        Task retained;
        using (_gate.EnterScope())
        {
            // Returns only after an earlier call fully finished; a call that threw leaves
            // _disposed false and may run again.
            if (_disposed) return;
            Volatile.Write(ref _closing, 1);
            _shutdownCancellation ??= CancelLifetimeAndObserveCallbacksAsync();
            // Every job that still holds debt gets a disposal retry chained after its current
            // work.
            foreach (var job in _jobs.Values)
            {
                if (job.Snapshot.State != "cleanup_pending" ||
                    job.Debt is null) continue;
                var previous = job.Work;
                job.BeginRetry();
                job.Work = Task.Run(async () =>
                {
                    await previous.ConfigureAwait(false);
                    await RetireDebtAsync(job).ConfigureAwait(false);
                });
            }
            // The wait set is built under the gate, so no work can be added or replaced while it
            // is collected.
            retained = Task.WhenAll(_jobs.Values
                .Select(job => job.Work)
                .Append(_shutdownCancellation));
        }
        // No gate lock is held while waiting for final job work.
        await retained.WaitAsync(TimeSpan.FromSeconds(10), CancellationToken.None)
            .ConfigureAwait(false);
        lock (_gate)
        {
            // Throws while debt remains, without disposing token sources, so a later call can
            // retry.
            if (_jobs.Values.Any(job => !job.Snapshot.CleanupConfirmed))
                throw new InvalidOperationException("Application job cleanup remains owned.");
            foreach (var job in _jobs.Values) job.Cancellation.Dispose();
            _lifetime.Dispose();
            _disposed = true;
        }
    }

    private async Task CancelLifetimeAndObserveCallbacksAsync()
    {
        try
        {
            // Do not hold the controller gate across callbacks registered by
            // lifetime or individual-job cancellation tokens: those callbacks
            // may enter terminal publication and would otherwise create an
            // application-level deadlock.  New calls are closed by _closing
            // before _disposed is set.
            await _lifetime.CancelAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Logged rather than rethrown, so this task completes and does not fault the WhenAll
            // in DisposeAsync.
            DiagnosticsLogger.Error(nameof(McpApplicationJobController), ex);
        }
    }

    /// <summary>
    /// Mutable per-job state shared between the controller's calls and the background work.
    /// </summary>
    private sealed class Job
    {
        private Snapshot _snapshot;
        /// <summary>
        /// Replaced by BeginRetry for each cleanup retry; asynchronous continuations keep waiting
        /// readers from running inline on the publishing thread.
        /// </summary>
        private TaskCompletionSource _terminal = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Tail of the job's work chain; each retry awaits the previous value before running.
        /// </summary>
        internal Task Work = Task.CompletedTask;
        private readonly Lock _cancellationGate = new();
        /// <summary>
        /// Stores the one cancel operation so the token source is cancelled at most once.
        /// </summary>
        private Task? _cancelWork;
        /// <summary>
        /// Set once the run has finished, after which a cancel request cannot start a cancel.
        /// </summary>
        private bool _settling;
        /// <summary>
        /// Cleanup owner left by a failed handler; non-null only while cleanup is pending.
        /// </summary>
        internal IAsyncDisposable? Debt;
        public Job(
            string handle,
            long sequence,
            McpApplicationJobRequest request,
            CancellationTokenSource cancellation)
        {
            _snapshot = new Snapshot(handle, request.Kind, "running", CompletionConfirmed: false);
            Handle = handle;
            Sequence = sequence;
            Request = request;
            Cancellation = cancellation;
        }
        internal string Handle { get; }
        internal long Sequence { get; }
        internal McpApplicationJobRequest Request { get; }
        internal CancellationTokenSource Cancellation { get; }

        internal void RequestCancellation()
        {
            using (_cancellationGate.EnterScope())
            {
                // Ignored once settling has begun, since the run's own settle step has already
                // cancelled or will cancel.
                if (!_settling)
                    _cancelWork ??= Cancellation.CancelAsync();
            }
        }

        internal Task SettleCancellationAsync()
        {
            using (_cancellationGate.EnterScope())
            {
                _settling = true;
                // Returns the cancel already requested, if any, so the run awaits that same
                // operation.
                return _cancelWork ??= Cancellation.CancelAsync();
            }
        }

        internal Snapshot Snapshot => Volatile.Read(ref _snapshot);
        /// <summary>
        /// Reads the current completion source, so a wait that starts after BeginRetry waits for
        /// the retry rather than the earlier finish.
        /// </summary>
        internal Task Terminal => Volatile.Read(ref _terminal).Task;

        internal void BeginRetry()
        {
            // The new terminal source is installed before the state changes to "running", so a
            // reader who sees "running" waits on the new signal.
            Volatile.Write(ref _terminal, new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously));
            Volatile.Write(ref _snapshot, Snapshot with { State = "running" });
        }

        internal void Progress(int current, int total)
        {
            // Out-of-range reports are dropped: for example (5, 3) has current above total, and
            // any total above 1,000,000 is ignored.
            if (current < 0 || total < 0 || current > total || total > 1_000_000) return;
            Snapshot before, after;
            do
            {
                before = Snapshot;
                // Late progress must not overwrite a cleanup-confirmed or
                // cleanup-pending status.
                if (before.CleanupConfirmed || before.State == "cleanup_pending") return;
                after = before with { Current = current, Total = total };
            }
            while (ReferenceEquals(Interlocked.CompareExchange(ref _snapshot, after, before), before) == false);
        }
        internal void Publish(Snapshot snapshot)
        {
            Volatile.Write(ref _snapshot, snapshot);
            // TrySetResult ignores repeated terminal publications for the same terminal source.
            if (snapshot.State is "completed" or "failed" or "cancelled" or "cleanup_pending")
                _terminal.TrySetResult();
        }
    }
}
