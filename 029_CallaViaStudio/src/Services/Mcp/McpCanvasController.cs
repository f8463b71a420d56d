/*
 * Runs canvas resize requests from diagnostics clients as background jobs that callers poll by
 * handle. StateAsync reports the current size and a SHA-256 configuration token, which ApplyAsync
 * must send back unchanged. Admit runs on the UI thread: it reserves native control, refuses while
 * any job lacks confirmed cleanup, records a Job and starts RunAsync. RunAsync goes back to the UI
 * thread to call the supplied apply delegate, then stores a final Snapshot that GetAsync reads,
 * optionally after waiting for it. The _gate lock guards the job table, the sequence counter and
 * the closing flag, and DisposeAsync cancels and awaits the retained jobs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Mcp.UiDiagnostics;
using CallaVia.Studio.Services.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp;

internal sealed class McpCanvasController : IAsyncDisposable
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Jobs keyed by handle, kept after they finish so GetAsync can still report them; capped at
    /// MaximumRetained by evicting the lowest Sequence.
    /// </summary>
    private readonly Dictionary<string, Job> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled by DisposeCoreAsync; RunAsync links it with the reservation's revocation token so
    /// disposal stops work still in progress.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly McpRecordingStatusWaiter _waiter = new();
    internal const int MaximumRetained = 64;
    private readonly IMcpHostBridge _bridge;
    private readonly Func<McpCanvasConfiguration> _capture;
    /// <summary>
    /// Takes width, height, a keep-going predicate and a token, and returns how the native change
    /// ended.
    /// </summary>
    private readonly Func<int, int, Func<bool>, CancellationToken,
        Task<McpCanvasApplyOutcome>> _apply;
    private readonly McpUiDiagnosticsBridge _authority;
    /// <summary>
    /// Raised only under _gate; orders jobs so eviction drops the oldest.
    /// </summary>
    private long _sequence;
    private bool _closing;
    private Task? _dispose;

    public McpCanvasController(
        IMcpHostBridge bridge,
        Func<McpCanvasConfiguration> capture,
        Func<int, int, Func<bool>, CancellationToken, Task<McpCanvasApplyOutcome>> apply,
        McpUiDiagnosticsBridge authority)
    {
        _bridge = bridge;
        _capture = capture;
        _apply = apply;
        _authority = authority;
    }

    internal Task<McpUiDiagnosticsResult> StateAsync(CancellationToken token) =>
        _authority.ReadNativeMetadataAsync(() => _bridge.InvokeOnUiThreadAsync(() =>
        {
            McpCanvasConfiguration configuration = _capture();
            lock (_gate)
            {
                return _closing ? Closed() : McpUiDiagnosticsResult.Success(new
                {
                    width = configuration.Width,
                    height = configuration.Height,
                    revision = configuration.Revision,
                    native = configuration.Native,
                    configurationToken = ConfigurationToken(configuration),
                    // The D3D11 limit on texture dimensions, which the native canvas renders into.
                    maximumLongDimension = 16384,
                    maximumRetainedHandles = MaximumRetained,
                    maximumWaitMs = 10_000,
                    maximumImages = 8,
                    anyRunning = _jobs.Values.Any(job => !job.Snapshot.CleanupConfirmed)
                });
            }
        }, token));

    internal Task<McpUiDiagnosticsResult> ApplyAsync(
        McpCanvasApplyRequest request,
        CancellationToken token) => _bridge.InvokeOnUiThreadAsync(() =>
            Admit(request, token), token);

    private McpUiDiagnosticsResult Admit(McpCanvasApplyRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The token length must equal MaximumRetained (64), the same as the 64 lowercase hex
        // characters ConfigurationToken produces.
        if (request.Width <= 0 || request.Height <= 0 ||
            request.ExpectedConfigurationToken is not { Length: MaximumRetained })
        {
            return McpUiDiagnosticsResult.Error("CANVAS_ARGUMENT",
                "Use positive native-supported dimensions and a current configuration token.");
        }

        McpUiDiagnosticsResult admission = _authority.ReserveNativeControl(
            new McpUiDiagnosticsRequest(
                Operation: "canvas_apply",
                NodeId: null,
                Tree: "visual",
                Depth: 3,
                Limit: 100,
                Offset: 0,
                Filter: null,
                Property: null,
                Owner: null,
                ValueJson: JsonSerializer.Serialize(request),
                Mode: null,
                Scale: 1,
                ControlSession: request.ControlSession,
                OperationId: request.OperationId,
                Argument: null,
                AssetId: null,
                MaximumAssetBytes: 64 * 1024,
                RefreshAssetIds: false,
                ResourceKey: null,
                WatchId: null,
                AfterSequence: 0),
            out McpUiDiagnosticsBridge.NativeControlReservation? reservation);
        // A non-null result is the refusal; only a null result comes with a usable reservation.
        if (admission is not null)
        {
            return admission;
        }

        // From here on, every exit reports through permit.Receipt, whether it completes or fails.
        McpUiDiagnosticsBridge.NativeControlReservation permit = reservation!;
        try
        {
            using Lock.Scope _ = _gate.EnterScope();
            if (_closing || !permit.IsCurrent)
            {
                return permit.Receipt.Fail(new InvalidOperationException(), "CANVAS_ACCESS_CHANGED");
            }

            // Every job starts with CleanupConfirmed false, and only Finish can set it, so this
            // rejects while a job is queued or running, and also when a finished job could not
            // confirm cleanup.
            if (_jobs.Values.Any(a => !a.Snapshot.CleanupConfirmed))
            {
                return permit.Receipt.Fail(new InvalidOperationException(), "CANVAS_BUSY");
            }

            McpCanvasConfiguration current = _capture();
            // Compares against the live configuration, so a client holding a token from an earlier
            // StateAsync call gets a conflict once Width, Height or Revision change.
            if (ConfigurationToken(current) != request.ExpectedConfigurationToken)
            {
                return permit.Receipt.Fail(new InvalidOperationException(),
                    "CANVAS_CONFIGURATION_CONFLICT");
            }

            // Because of the busy test above, every retained job has already finished with cleanup
            // confirmed, so the evicted one is never in progress.
            if (_jobs.Count >= MaximumRetained)
            {
                Job evicted = _jobs.Values.MinBy(static s => s.Sequence)!;
                _jobs.Remove(evicted.Handle);
            }

            string handle = Guid.NewGuid().ToString("N");
            var job = new Job(handle, ++_sequence);
            _jobs.Add(handle, job);
            // Work is set under _gate, so DisposeCoreAsync, which also reads under _gate, sees
            // this task. CancellationToken.None makes the task always start, which ensures
            // RunAsync always reaches Finish; cancellation is checked inside it.
            job.Work = Task.Run(() => RunAsync(job, request, permit), CancellationToken.None);
            return permit.Receipt.Complete(new
            {
                handle,
                inputAccepted = true,
                completionConfirmed = false,
                action = "studio_get_canvas_operation"
            });
        }
        catch (Exception error)
        {
            return permit.Receipt.Fail(error, "CANVAS_PREFLIGHT_FAILED");
        }
    }

    private async Task RunAsync(
        Job job,
        McpCanvasApplyRequest request,
        McpUiDiagnosticsBridge.NativeControlReservation permit)
    {
        // Splits failures into those before the native call (Rejected, nothing changed, cleanup
        // confirmed) and those after it (Partial, cleanup not confirmed).
        var enteredNative = false;
        McpCanvasApplyOutcome result;
        try
        {
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                permit.Revoked, _lifetime.Token);
            // The outer await finishes the UI-thread delegate; the inner await finishes the Task
            // that _apply or Task.FromResult returned.
            result = await (await _bridge.InvokeOnUiThreadAsync(() =>
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // Re-checked by the predicate handed to _apply, so the native work can stop once
                // control is lost or cancellation is requested.
                bool Current() => permit.IsCurrent &&
                    _authority.CheckNativeControl(request.ControlSession) is null;
                if (!Current())
                {
                    throw new OperationCanceledException();
                }

                // The configuration may have changed between admission and this UI-thread turn, so
                // it is checked again before any native change.
                if (ConfigurationToken(_capture()) != request.ExpectedConfigurationToken)
                {
                    return Task.FromResult(new McpCanvasApplyOutcome(
                        McpCanvasApplyState.Rejected, true,
                        "ConfigurationConflict", null));
                }

                enteredNative = true;
                return _apply(
                    request.Width, request.Height,
                    () => Current() && !cancellation.IsCancellationRequested,
                    cancellation.Token);
            }, cancellation.Token).ConfigureAwait(false)).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            DiagnosticsLogger.Error(nameof(McpCanvasController), error);
            result = new McpCanvasApplyOutcome(
                enteredNative ? McpCanvasApplyState.Partial : McpCanvasApplyState.Rejected,
                !enteredNative,
                error.GetType().Name,
                error.HResult);
        }

        // Every state other than these three, including Partial, is reported as failed_or_partial.
        string state = result.State switch
        {
            McpCanvasApplyState.Committed => "committed",
            McpCanvasApplyState.RolledBack => "rolled_back",
            McpCanvasApplyState.Rejected => "rejected",
            _ => "failed_or_partial"
        };
        // CompletionConfirmed is always true here; Committed is true only for a committed outcome.
        // Finish also releases any GetAsync callers waiting on Terminal.
        job.Finish(new Snapshot(job.Handle, state, true, result.CleanupConfirmed,
            result.State == McpCanvasApplyState.Committed, result.ErrorType,
            result.ErrorHResult));
    }

    internal Task<McpUiDiagnosticsResult> GetAsync(
        string handle,
        int waitForTerminalMs,
        CancellationToken token) => _authority.ReadNativeMetadataAsync(async () =>
        {
            token.ThrowIfCancellationRequested();
            // Matches the maximumWaitMs value advertised by StateAsync.
            if (waitForTerminalMs is < 0 or > 10_000)
            {
                return McpUiDiagnosticsResult.Error("CANVAS_WAIT_ARGUMENT",
                    "Use waitForTerminalMs 0..10000.");
            }

            Job? job;
            lock (_gate)
            {
                // A handle that is not a 32-digit hex GUID is refused before the lookup, with the
                // same error as an evicted handle.
                if (!Guid.TryParseExact(handle, "N", out _) || !_jobs.TryGetValue(handle, out job))
                {
                    return McpUiDiagnosticsResult.Error("CANVAS_OPERATION_UNKNOWN",
                        "Unknown or evicted handle; this never authorizes replay.");
                }
            }

            // With zero, no wait happens, so the returned snapshot may still be the initial
            // accepted one.
            McpRecordingStatusWaitOutcome outcome = waitForTerminalMs == 0
                ? McpRecordingStatusWaitOutcome.Completed
                : await _waiter.WaitAsync(job.Terminal, waitForTerminalMs,
                    token, CancellationToken.None).ConfigureAwait(false);
            if (outcome == McpRecordingStatusWaitOutcome.Busy)
            {
                return McpUiDiagnosticsResult.Error("CANVAS_STATUS_BUSY",
                    "Terminal wait capacity is busy; no canvas operation was changed.");
            }

            // The copy adds the wait details to the response and leaves the stored snapshot
            // unchanged.
            return McpUiDiagnosticsResult.Success(job.Snapshot with
            {
                WaitForTerminalMs = waitForTerminalMs,
                TerminalWaitTimedOut = outcome == McpRecordingStatusWaitOutcome.TimedOut
            });
        });

    /// <summary>
    /// Hashes only Width, Height and Revision, so a change to Native alone keeps the same token.
    /// SHA-256 gives 32 bytes, which become 64 lowercase hex characters.
    /// </summary>
    internal static string ConfigurationToken(McpCanvasConfiguration configuration) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            configuration.Width,
            configuration.Height,
            configuration.Revision
        })));

    private static McpUiDiagnosticsResult Closed() =>
        McpUiDiagnosticsResult.Error("CANVAS_OWNER_CLOSED", "The canvas controller is closing.");

    /// <summary>
    /// Setting _closing under _gate makes later Admit and StateAsync calls report closing; ??=
    /// starts DisposeCoreAsync only once, and repeat calls return the same task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        using Lock.Scope _ = _gate.EnterScope();
        _closing = true;
        return new ValueTask(_dispose ??= Task.Run(DisposeCoreAsync));
    }

    private async Task DisposeCoreAsync()
    {
        Exception? cancellationFailure = null;
        try
        {
            try
            {
                // A failure here is held back so the jobs are still awaited before it is rethrown.
                await _lifetime.CancelAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                cancellationFailure = error;
            }

            Task[] work;
            lock (_gate)
            {
                // Copied under the lock so the awaiting below happens without holding _gate.
                work = _jobs.Values.Select(static job => job.Work).ToArray();
            }

            await Task.WhenAll(work).ConfigureAwait(false);
            if (cancellationFailure is not null)
            {
                // Rethrows with the original stack trace, after every job has ended.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cancellationFailure).Throw();
            }
        }
        finally
        {
            // Runs last, after the jobs that link to _lifetime.Token have ended.
            _lifetime.Dispose();
        }
    }

    /// <summary>
    /// Status that GetAsync returns; WaitForTerminalMs and TerminalWaitTimedOut are filled in only
    /// on the copy made for each response.
    /// </summary>
    private sealed record Snapshot(
        string Handle,
        string State,
        bool CompletionConfirmed,
        bool CleanupConfirmed,
        bool Committed,
        string? ErrorType = null,
        int? ErrorHResult = null,
        int WaitForTerminalMs = 0,
        bool TerminalWaitTimedOut = false);

    private sealed class Job
    {
        private Snapshot _snapshot;
        /// <summary>
        /// Continuations run asynchronously, so GetAsync waiters do not run inline inside Finish.
        /// </summary>
        private readonly TaskCompletionSource _terminal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Job(string handle, long sequence)
        {
            _snapshot = new Snapshot(handle, "accepted", false, false, false);
            Handle = handle;
            Sequence = sequence;
            // Placeholder until Admit assigns the real task, so Work is never null.
            Work = Task.CompletedTask;
        }

        internal string Handle { get; }
        internal long Sequence { get; }
        internal Task Work { get; set; }
        internal Task Terminal => _terminal.Task;
        /// <summary>
        /// Read without _gate from GetAsync and Admit while RunAsync may be writing it, so volatile
        /// access publishes the whole new snapshot.
        /// </summary>
        internal Snapshot Snapshot => System.Threading.Volatile.Read(ref _snapshot);

        /// <summary>
        /// Replaces the snapshot before completing Terminal, so a waiter that wakes up reads the
        /// final state.
        /// </summary>
        internal void Finish(Snapshot snapshot)
        {
            System.Threading.Volatile.Write(ref _snapshot, snapshot);
            _terminal.TrySetResult();
        }
    }
}
