/*
 * Answers MCP UI diagnostics requests against a running Avalonia application. It gates them on
 * settings predicates, a shared access generation and a receipt lock. ExecuteAsync validates each
 * request first. Lease polls, receipts and published diagnostics are answered on the calling
 * thread, archive and frame-timing reads run on their own paths, and everything else is queued
 * onto the UI dispatcher with a two-second start deadline. Each settings change or Dispose runs
 * RetireReceipts: it bumps _accessGeneration, cancels native and frame epochs and retires leases.
 * A posted UI-thread reset then clears node identities and re-arms control. Reads capture the
 * generation first and recheck it under _receiptGate before returning, so a revocation that
 * overlaps a read returns an error instead of data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using Avalonia.Automation;
using Avalonia.LogicalTree;
using Avalonia.Input;
using Avalonia.Threading;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Mcp.UiDiagnostics;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>
/// Owns the node registry, popup-root list, asset catalog, control ledger, watch and binding-log
/// services; Dispose tears them down once and detaches from settings.
/// </summary>
internal sealed class McpUiDiagnosticsBridge : IMcpUiDiagnosticsBridge, IDisposable
{
    /// <summary>
    /// Upper bound Valid applies to request.Limit; the info operation also reports it as
    /// maximumPageSize.
    /// </summary>
    internal const int MaximumPageSize = 200;
    /// <summary>
    /// Caps nodes visited by Tree, the upper bound Valid allows for request.Offset, and several
    /// limits reported by info.
    /// </summary>
    internal const int MaximumVisitedNodes = 4_096;
    /// <summary>
    /// ExecuteAsync waits this long only for the UI callback to begin, not for it to finish.
    /// </summary>
    internal static readonly TimeSpan QueueStartTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Inspection predicate, evaluated fresh at each admission check rather than cached.
    /// </summary>
    private readonly Func<bool> _enabled;
    /// <summary>
    /// Control predicate; when not supplied it is always false, so ControlAllowed fails.
    /// </summary>
    private readonly Func<bool> _controlEnabled;
    /// <summary>
    /// Window roots; defaults to DesktopWindows, which reads the application lifetime.
    /// </summary>
    private readonly Func<IReadOnlyList<AvaloniaObject>> _windowSource;
    private readonly McpUiNodeRegistry _nodes;
    private readonly AppSettings? _settings;
    private readonly McpUiWatchService _watches;
    private readonly McpUiBindingLogService _bindingLogs;
    /// <summary>
    /// Lock shared by RetireReceipts and every admission or final publication check, so a
    /// revocation either happens before a response is admitted or waits until that check has
    /// finished.
    /// </summary>
    private readonly System.Threading.Lock _receiptGate = new();
    private readonly RuntimeDiagnosticLogSource? _runtimeLogs;
    private readonly RuntimeRenderedLogSource? _runtimeTextLogs;
    /// <summary>
    /// Gate for logger text and managed log files; defaults to always false.
    /// </summary>
    private readonly Func<bool> _privateLogTextReadAllowed;
    private readonly RuntimeLogArchiveReader? _runtimeLogArchive;
    private readonly Application? _application;
    private readonly RenderDriverWindowTelemetry? _frameTiming;
    private readonly Func<ElementClipboardPublicationSnapshot>? _clipboardState;
    /// <summary>
    /// Guarded by _receiptGate; allows at most one CaptureFrameTimingAsync at a time.
    /// </summary>
    private bool _frameCaptureActive;
    /// <summary>
    /// Linked into each frame capture; RetireReceipts swaps it out and cancels the old one, so an
    /// access change stops a running capture.
    /// </summary>
    private CancellationTokenSource _frameCaptureEpoch = new();
    /// <summary>
    /// Created lazily on the UI thread by the first admitted control operation.
    /// </summary>
    private McpUiControlService? _control;
    /// <summary>
    /// Weak references to native popup top levels found by DiscoverPopup; CurrentRoots prunes dead,
    /// hidden or protected ones, and DiscoverPopup stops adding past 128.
    /// </summary>
    private readonly List<WeakReference<TopLevel>> _popupRoots = [];
    private readonly McpUiControlLedger _ledger = new();
    /// <summary>
    /// Built with the same 512 and 4096 figures that info reports as maximumEntries and
    /// maximumIdentities.
    /// </summary>
    private readonly McpUiAssetCatalog _assets = new(512, 4096);
    private int _activeRequest;
    /// <summary>
    /// 0/1 flag claimed with CompareExchange so only one ReadPublishedDiagnostics capture runs at a
    /// time.
    /// </summary>
    private int _activeMetricsRequest;
    /// <summary>
    /// 0/1 flag with the same single-request role for ReadArchiveAsync.
    /// </summary>
    private int _activeArchiveRequest;
    internal int WatchHeldCount => _watches.HeldCount;
    internal int WatchPendingCleanupCount => _watches.PendingCleanupCount;
    internal int BindingLogHeldCount => _bindingLogs.HeldCount;
    internal Task WaitForBindingLogCleanupAsync(CancellationToken cancellationToken) => _bindingLogs.WaitForIdleAsync(cancellationToken);
    /// <summary>
    /// Set to 1 once by Dispose through Interlocked.Exchange; every admission check reads it.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Incremented by each RetireReceipts; reads capture it at entry and compare afterwards, and
    /// the watch and binding-log services receive a reader for it.
    /// </summary>
    private long _accessGeneration;
    /// <summary>
    /// Written only when a UI-thread reset finishes for the current generation; ControlAllowed
    /// requires it to equal _accessGeneration, so control stays blocked between an access change
    /// and its cleanup.
    /// </summary>
    private long _controlAccessGeneration;
    /// <summary>
    /// Snapshot of enabled-and-not-disposed taken at construction and at each retire; read under
    /// _receiptGate by off-UI-thread reads.
    /// </summary>
    private bool _receiptReadAllowed;
    /// <summary>
    /// Counts failed frame-epoch cancellations; info reports it as pendingFrameCaptureCancellation.
    /// </summary>
    private int _frameCancellationFailures;
    private readonly CallaVia.Studio.Services.ProjectSync.Workspace.ProjectLiveOutputStateHub? _outputAdmission;
    /// <summary>
    /// Created on the first native reservation after a retire; its token is handed to each
    /// reservation and is cancelled when the next retire replaces it with null.
    /// </summary>
    private CancellationTokenSource? _nativeControlEpoch;
    /// <summary>
    /// Counts failed native-epoch cancellations; info reports it as pendingTerminalCleanup.
    /// </summary>
    private int _nativeCancellationFailures;

    /// <summary>
    /// The app's bridge: readable while the MCP server and UI diagnostics are both enabled, and
    /// controllable only when UI control is enabled too.
    /// </summary>
    internal McpUiDiagnosticsBridge(AppSettings settings, Application? application = null, RenderDriverWindowTelemetry? frameTiming = null,
        CallaVia.Studio.Services.ProjectSync.Workspace.ProjectLiveOutputStateHub? projectLiveOutputStateSource = null,
        Func<ElementClipboardPublicationSnapshot>? capturePublicationState = null)
        : this(() => settings.EnableMcpServer && settings.EnableMcpUiDiagnostics,
            controlEnabled: () => settings.EnableMcpServer && settings.EnableMcpUiDiagnostics && settings.EnableMcpUiControl,
            application: application, runtimeTextLogs: CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.RenderedRuntimeLogText,
            frameTiming: frameTiming, outputAdmission: projectLiveOutputStateSource, clipboardState: capturePublicationState)
    {
        // Stored after the chained constructor runs; when non-null, several checks also read
        // EnableMcpServer live from it.
        _settings = settings;
        // Each settings change runs OnAccessChanged; Dispose removes this handler.
        settings.McpUiDiagnosticsChanged += OnAccessChanged;
    }

    /// <summary>
    /// Fully injectable constructor; every optional null is replaced by a default (no control, no
    /// private text, desktop windows, current Avalonia binding-log source).
    /// </summary>
    internal McpUiDiagnosticsBridge(Func<bool> enabled, Func<IReadOnlyList<AvaloniaObject>>? windowSource = null, Func<bool>? controlEnabled = null, Func<McpAvaloniaBindingLogSource>? bindingLogSource = null, RuntimeDiagnosticLogSource? runtimeLogs = null, Application? application = null, RuntimeRenderedLogSource? runtimeTextLogs = null, Func<bool>? privateLogTextReadAllowed = null, RuntimeLogArchiveReader? runtimeLogArchive = null, RenderDriverWindowTelemetry? frameTiming = null, CallaVia.Studio.Services.ProjectSync.Workspace.ProjectLiveOutputStateHub? outputAdmission = null, Func<ElementClipboardPublicationSnapshot>? clipboardState = null)
    {
        _enabled = enabled ?? throw new ArgumentNullException(nameof(enabled));
        _application = application;
        _frameTiming = frameTiming;
        _outputAdmission = outputAdmission;
        _clipboardState = clipboardState;
        // Initial receipt permission, so published reads work before any settings change triggers
        // a retire.
        _receiptReadAllowed = _enabled();
        _controlEnabled = controlEnabled ?? (() => false);
        _windowSource = windowSource ?? DesktopWindows;
        // Node ids resolve against CurrentRoots, so popups tracked in _popupRoots are reachable as
        // well as windows.
        _nodes = new McpUiNodeRegistry(CurrentRoots);
        // Watches resolve ids through Resolve, stop once disposed or disabled, and compare against
        // the live access generation.
        _watches = new McpUiWatchService(Resolve, () => Volatile.Read(ref _disposed) == 0 && _enabled(), () => Volatile.Read(ref _accessGeneration));
        // Binding-log leases use BindingLogsAllowed, which unlike reads does not require the
        // server flag to come from _settings when _settings is null.
        _bindingLogs = new McpUiBindingLogService(BindingLogsAllowed, () => Volatile.Read(ref _accessGeneration), bindingLogSource ?? (() => McpAvaloniaBindingLogSource.Current));
        _runtimeLogs = runtimeLogs;
        _runtimeTextLogs = runtimeTextLogs;
        _runtimeLogArchive = runtimeLogArchive;
        _privateLogTextReadAllowed = privateLogTextReadAllowed ?? (() => false);
    }

    /// <summary>
    /// Routes one request: validation, then paths that skip the UI thread, then a dispatcher-queued
    /// callback that performs the read or control operation and returns its result through the
    /// awaited task.
    /// </summary>
    public async Task<McpUiDiagnosticsResult> ExecuteAsync(McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        // Every request is bounds-checked before anything else runs, including operations that
        // never touch the UI.
        if (!Valid(request)) return McpUiDiagnosticsResult.Error("INVALID_UI_QUERY", "Unknown node/tree or field, session or request limit.");
        // Binding-log and watch leases, operation receipts and the published diagnostics are served without waiting for the UI thread.
        var unqueued = request.Operation switch
        {
            "binding_log_start" => StartBindingLog(request, cancellationToken),
            "binding_log_poll" when request.Mode is null => _bindingLogs.Poll(request.CaptureId ?? "", request.AfterSequence, request.Limit, cancellationToken),
            "binding_log_end" => _bindingLogs.Stop(request.CaptureId ?? "", cancellationToken),
            "watch_poll" => _watches.Poll(request.WatchId ?? "", request.AfterSequence, request.Limit, cancellationToken),
            "watch_end" => _watches.Stop(request.WatchId ?? "", cancellationToken),
            "operation" => _ledger.Get(request.ControlSession, request.OperationId),
            "published_metrics" or "runtime_memory" or "published_outputs" or "published_audio" or "published_runtime_events"
                or "runtime_log_text" or "published_bundle" or "native_process_liveness" or "clipboard_state" => ReadPublishedDiagnostics(request, cancellationToken),
            _ => null
        };
        // A null here means the operation needs another path; binding_log_poll with Mode
        // "resolve_nodes" falls through because it resolves node ids, which requires the UI
        // thread.
        if (unqueued is not null) return unqueued;
        // Managed log archive operations go to the thread pool with their own deadline and busy
        // flag.
        if (request.Operation is "runtime_log_files" or "runtime_log_file_read" or "runtime_log_file_release") return await ReadArchiveAsync(request, cancellationToken);
        // Frame timing waits up to 30 seconds, so it is kept off the UI thread to avoid blocking
        // it.
        if (request.Operation == "capture_frame_timing") return await CaptureFrameTimingAsync(request, cancellationToken);
        // 0 means unclaimed; whichever of the UI callback or the timeout handler moves it to 1
        // first decides the outcome. Example: if the callback starts at 2.5 s, the timeout already
        // set 1, so the callback returns QueueExpired without touching the UI.
        var queueState = 0;
        // Continuations run asynchronously so the awaiting request code does not run inline inside
        // the UI callback.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var work = Dispatcher.UIThread.InvokeAsync<Task<McpUiDiagnosticsResult>>(async () =>
        {
            // Losing the claim means the caller already received QueueExpired; the callback must
            // not act.
            if (Interlocked.CompareExchange(ref queueState, 1, 0) != 0) return QueueExpired();
            // Signals the waiting caller that the callback has claimed the request and will
            // produce the result.
            started.TrySetResult();
            cancellationToken.ThrowIfCancellationRequested();
            // When disabled or disposed, cached identities and popup roots are dropped so ids
            // issued earlier cannot resolve later.
            if (Volatile.Read(ref _disposed) != 0 || !_enabled())
            {
                _nodes.Reset();
                _popupRoots.Clear();
                return InspectionDisabled();
            }
            var operation = request.Operation;
            // Only these operations mutate or act on the UI; all of them need the separate control
            // permission.
            if (operation is "begin_control" or "reset_changes" or "action" or "input" or "set_property" or "set_pseudo_class" or "resolve_resource")
            {
                if (!ControlAllowed())
                    return McpUiDiagnosticsResult.Error("UI_CONTROL_DISABLED", "Enable the separate UI control setting after enabling inspection. This tool cannot grant control permission.");
                // The control service rechecks ControlAllowed itself through the delegate passed
                // here.
                _control ??= new McpUiControlService(_ledger, Resolve, ControlAllowed);
                return await _control.ExecuteAsync(request, cancellationToken);
            }
            return await ReadAsync(request, cancellationToken);
        });
        try
        {
            // A caller cancellation during this wait propagates as an exception; only a timeout is
            // handled here.
            await started.Task.WaitAsync(QueueStartTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // If the callback won the race right after the timeout fired, execution falls through
            // and awaits its result.
            if (Interlocked.CompareExchange(ref queueState, 1, 0) == 0) return QueueExpired();
        }
        // InvokeAsync yields a task of a task; Unwrap waits for the inner async operation to
        // complete.
        return await work.GetTask().Unwrap().ConfigureAwait(false);
    }

    /// <summary>
    /// Settings changes retire receipts and archive handles, then schedule the UI-side identity
    /// reset tied to the new generation.
    /// </summary>
    private void OnAccessChanged(object? sender, EventArgs args)
    {
        var generation = RetireReceipts();
        _runtimeLogArchive?.Retire();
        ResetIdentities(generation);
    }

    /// <summary>
    /// Idempotent; the second and later calls return immediately.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_settings is not null) _settings.McpUiDiagnosticsChanged -= OnAccessChanged;
        // Because _disposed is already 1, RetireReceipts clears _receiptReadAllowed and creates no
        // new frame epoch, and the posted reset disposes _control.
        ResetIdentities(RetireReceipts());
        _watches.Dispose();
        _bindingLogs.Dispose();
        _runtimeLogArchive?.Dispose();
    }

    /// <summary>
    /// Under _receiptGate it recomputes receipt permission, bumps the generation, detaches both
    /// epochs and retires assets, watches, binding logs and ledger receipts; the detached epochs
    /// are cancelled only after the lock is released, so no cancellation callback runs under it.
    /// </summary>
    private long RetireReceipts()
    {
        CancellationTokenSource? epoch;
        CancellationTokenSource? frameEpoch;
        long generation;
        using (_receiptGate.EnterScope())
        {
            _receiptReadAllowed = Volatile.Read(ref _disposed) == 0 && _enabled();
            generation = Interlocked.Increment(ref _accessGeneration);
            epoch = _nativeControlEpoch;
            frameEpoch = _frameCaptureEpoch;
            // After Dispose no replacement epoch is created.
            _frameCaptureEpoch = Volatile.Read(ref _disposed) == 0 ? new CancellationTokenSource() : null!;
            _nativeControlEpoch = null;
            _assets.Reset();
            _watches.RetireAll();
            _bindingLogs.RetireAll();
            _ledger.Rotate();
        }
        // Fire-and-forget; failures are counted and logged inside the helper rather than thrown
        // here.
        if (epoch is not null) _ = RetireNativeControlEpochAsync(epoch);
        if (frameEpoch is not null) _ = RetireFrameCaptureEpochAsync(frameEpoch);
        return generation;
    }

    /// <summary>
    /// Clears identity state on the UI thread, posting when called elsewhere; a reset whose
    /// generation has been superseded does nothing. Example: two quick changes give 5 and 6; the
    /// reset for 5 sees 6 and returns, and only the reset for 6 re-enables control.
    /// </summary>
    private void ResetIdentities(long generation)
    {
        void Reset()
        {
            if (generation != Volatile.Read(ref _accessGeneration)) return;
            if (_control is not null)
            {
                // After Dispose the control service is disposed; otherwise it only undoes state
                // for the access change.
                if (Volatile.Read(ref _disposed) != 0) _control.Dispose();
                else _control.ResetForAccessChange();
            }
            _nodes.Reset();
            _popupRoots.Clear();
            // Checked again because another retire may have bumped the generation while this reset
            // ran.
            if (generation == Volatile.Read(ref _accessGeneration)) Volatile.Write(ref _controlAccessGeneration, generation);
        }
        if (Dispatcher.UIThread.CheckAccess()) Reset();
        else Dispatcher.UIThread.Post(Reset);
    }

    /// <summary>
    /// Control requires: not disposed, inspection on, control on, server on, Avalonia 12
    /// diagnostics supported, and a finished reset for the current generation.
    /// </summary>
    private bool ControlAllowed() => Volatile.Read(ref _disposed) == 0 && _enabled() && _controlEnabled()
        && (_settings is null || _settings.EnableMcpServer) && McpAvalonia12Diagnostics.IsSupported
        && Volatile.Read(ref _controlAccessGeneration) == Volatile.Read(ref _accessGeneration);

    /// <summary>
    /// Runs inside the UI callback. Resolves the target, runs the read, and discards the result if
    /// access changed or the selected id now maps to another node. A UiQueryException is turned
    /// into UI_ACCESS_REVOKED only when access changed; otherwise it propagates to the caller.
    /// </summary>
    private async Task<McpUiDiagnosticsResult> ReadAsync(McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        var generation = Volatile.Read(ref _accessGeneration);
        ReadSelection? selection;
        McpUiDiagnosticsResult result;
        try
        {
            selection = SelectReadTarget(request);
            // Resolving a node can take time, so access is checked again before reading.
            if (!ReadAccessCurrent(generation)) return ReadAccessRevoked();
            result = request.Operation switch
            {
                "hit_test" => await McpUiGeometryReader.HitTestAsync(selection!.Node, request.ValueJson ?? "null", ReachableNodeId, cancellationToken),
                "open_asset" => await _assets.OpenAsync(request.AssetId, request.MaximumAssetBytes, cancellationToken),
                "screenshot" => await CaptureAsync(selection, request, cancellationToken),
                _ => ExecuteOnUi(request, selection?.Node, cancellationToken)
            };
        }
        catch (UiQueryException) when (!ReadAccessCurrent(generation)) { return ReadAccessRevoked(); }
        if (!ReadAccessCurrent(generation)) return ReadAccessRevoked();
        // After awaits, the id is resolved again; if the registry now returns a different object,
        // nothing read from the old one is returned.
        var unchanged = selection is null || _nodes.Resolve(selection.Id) == selection.Node;
        if (!ReadAccessCurrent(generation)) return ReadAccessRevoked();
        return unchanged
            ? result
            : McpUiDiagnosticsResult.Error("STALE_UI_NODE", "The selected UI node changed identity during inspection. No inspected state or image is returned. Refresh windows/tree.");
    }

    /// <summary>
    /// The id that was requested (or assigned) together with the object it resolved to.
    /// </summary>
    private sealed record ReadSelection(string Id, AvaloniaObject Node);

    /// <summary>
    /// Returns null for operations without a node, such as info, windows or assets, and for tree,
    /// search or resources without a NodeId.
    /// </summary>
    private ReadSelection? SelectReadTarget(McpUiDiagnosticsRequest request)
    {
        // True for operations that need a resolved node; for these a null NodeId reaches Resolve,
        // which throws STALE_UI_NODE.
        static bool NodeOptional(McpUiDiagnosticsRequest request)
            => request.Operation is "ancestors" or "props" or "bindings" or "patterns" or "hit_test" or "layout"
               or "styles" or "value_source"
               || (request.Operation is "resources" or "search" or "tree" && request.NodeId is not null);
        if (request.Operation == "screenshot")
        {
            // Without a NodeId the first current root is captured and gets its registry id; with
            // no roots the selection is null, which CaptureAsync reports as unavailable.
            var capture = request.NodeId is null ? CurrentRoots().FirstOrDefault() : Resolve(request.NodeId);
            return capture is null ? null : new(request.NodeId ?? _nodes.GetId(capture), capture);
        }
        return NodeOptional(request) ? new(request.NodeId!, Resolve(request.NodeId!)) : null;
    }

    /// <summary>
    /// Valid only if no retire happened since the generation was read and inspection is still
    /// enabled.
    /// </summary>
    private bool ReadAccessCurrent(long generation) => generation == Volatile.Read(ref _accessGeneration)
        && Volatile.Read(ref _disposed) == 0 && _enabled();

    /// <summary>
    /// Binding-log leases do not compare generations; the services receive the generation
    /// separately.
    /// </summary>
    private bool BindingLogsAllowed()
        => Volatile.Read(ref _disposed) == 0
           && _enabled()
           && (_settings is null || _settings.EnableMcpServer);

    /// <summary>
    /// Returned whenever a check made after work began fails, so partially captured data is never
    /// published.
    /// </summary>
    private static McpUiDiagnosticsResult ReadAccessRevoked()
        => McpUiDiagnosticsResult.Error("UI_ACCESS_REVOKED", "UI inspection access changed during the query. No inspected state or image is returned.");

    // Runs outside the inspected dispatcher.
    private async Task<McpUiDiagnosticsResult> ReadArchiveAsync(McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        var generation = Volatile.Read(ref _accessGeneration);
        using (_receiptGate.EnterScope())
        {
            if (Volatile.Read(ref _disposed) != 0 || !_receiptReadAllowed || !ReadAccessCurrent(generation)
                || _settings is not null && !_settings.EnableMcpServer)
            {
                return InspectionDisabled();
            }
            if (!_privateLogTextReadAllowed() || _runtimeLogArchive is null)
            {
                return McpUiDiagnosticsResult.Error("PRIVATE_RUNTIME_LOG_TEXT_DISABLED",
                    "Managed log files require the immutable private-text launch opt-in and an application-owned source.");
            }
        }
        // A second concurrent archive request fails at once instead of queueing.
        if (Interlocked.CompareExchange(ref _activeArchiveRequest, 1, 0) != 0)
        {
            return McpUiDiagnosticsResult.Error("RUNTIME_LOG_ARCHIVE_BUSY", "One managed log file request is still active.");
        }
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The deadline is linked to the caller's token, so either one stops the read.
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            var (result, stamp) = await Task.Run(() => McpRuntimeLogArchiveReader.CaptureAsync(request, _runtimeLogArchive, deadline.Token), deadline.Token)
                .ConfigureAwait(false);
            // Caller cancellation propagates as an exception rather than becoming an error result.
            cancellationToken.ThrowIfCancellationRequested();
            // Authorize and verify under the same lease enter/retire boundary
            // that admits or retires every response.
            using var currentAccess = _receiptGate.EnterScope();
            // Rechecked under the same lock RetireReceipts holds, so a retire either lands before
            // this check or waits for the response to be released.
            if (!_receiptReadAllowed || !ReadAccessCurrent(generation)
                || _settings is not null && !_settings.EnableMcpServer)
            {
                return ReadAccessRevoked();
            }
            // The stamp ties the result to the archive identity at capture time; a retire or
            // source change invalidates it.
            if (!_privateLogTextReadAllowed() || !_runtimeLogArchive.IsCurrent(stamp))
            {
                return McpUiDiagnosticsResult.Error("RUNTIME_LOG_ARCHIVE_ACCESS_CHANGED",
                    "Managed log access or its source changed; no captured data is returned.");
            }
            return result;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation while the caller's token is still live can only come from the
            // five-second deadline.
            return McpUiDiagnosticsResult.Error("RUNTIME_LOG_ARCHIVE_TIMEOUT", "The cooperative managed log request deadline elapsed.");
        }
        catch (RuntimeLogArchiveException rejection)
        {
            // The archive's own rejection code is forwarded with a generic message.
            return McpUiDiagnosticsResult.Error(rejection.Code, "The managed log request could not complete under its current identity, access or storage constraints.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                          or PlatformNotSupportedException or DllNotFoundException
                                          or EntryPointNotFoundException or ArgumentException)
        {
            // Storage, platform and argument failures all map to a single storage-unavailable
            // code.
            return McpUiDiagnosticsResult.Error("RUNTIME_LOG_STORAGE_UNAVAILABLE", "The qualified managed log storage is unavailable.");
        }
        finally { Volatile.Write(ref _activeArchiveRequest, 0); }
    }

    /// <summary>
    /// Synchronous and run on the calling thread; checks admission before capture and again after
    /// it, with the expensive capture outside the lock.
    /// </summary>
    private McpUiDiagnosticsResult ReadPublishedDiagnostics(McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        var generation = Volatile.Read(ref _accessGeneration);
        using (_receiptGate.EnterScope())
        {
            // Check response authority and private-text capability *before* the
            // capture backend can enumerate logger-owned text.
            if (!_receiptReadAllowed || !ReadAccessCurrent(generation) || _settings is not null && !_settings.EnableMcpServer)
                return InspectionDisabled();
            // Logger text has an extra gate: the private-text opt-in and a live text source must
            // both be present before any text is enumerated.
            if (request.Operation == "runtime_log_text" && (!_privateLogTextReadAllowed() || _runtimeTextLogs is null))
            {
                return McpUiDiagnosticsResult.Error("PRIVATE_RUNTIME_LOG_TEXT_DISABLED",
                    "Private log text requires the explicit process-launch opt-in and an active application source.");
            }
        }
        // Only one published capture runs at a time; a second concurrent request fails instead of
        // waiting.
        if (Interlocked.CompareExchange(ref _activeMetricsRequest, 1, 0) != 0)
            return McpUiDiagnosticsResult.Error("RUNTIME_DIAGNOSTICS_BUSY", "One published diagnostics request is already active. Retry after its completion.");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Set only for runtime_log_text so the final check can confirm the logger epoch has
            // not moved.
            long? textEpoch = null;
            McpUiDiagnosticsResult captured;
            if (request.Operation == "runtime_log_text")
            {
                var (result, epoch) = McpRuntimeLogTextReader.Capture(request, _runtimeTextLogs, cancellationToken);
                captured = result;
                textEpoch = epoch;
            }
            else
            {
                // published_metrics, and any other routed operation not listed, fall to the engine
                // metrics capture.
                captured = request.Operation switch
                {
                    "runtime_memory" => McpRuntimeMemoryDiagnostics.Capture(cancellationToken),
                    "clipboard_state" => _clipboardState is null ? McpUiDiagnosticsResult.Error("CLIPBOARD_STATE_UNAVAILABLE", "This host has no owned element clipboard publisher.")
                        : McpUiDiagnosticsResult.Success(new { publication = "owned-element-payload-metadata", state = _clipboardState() }),
                    "published_outputs" => McpUiDiagnosticsResult.Success(McpPublishedRuntimeDiagnostics.CaptureOutputs(request, cancellationToken)),
                    "published_audio" => McpUiDiagnosticsResult.Success(McpPublishedRuntimeDiagnostics.CaptureAudio(request, cancellationToken)),
                    "published_runtime_events" => McpRuntimeEventReader.Capture(request, _runtimeLogs, cancellationToken),
                    "published_bundle" => McpPublishedDiagnosticBundle.Capture(request, _runtimeLogs, cancellationToken, _outputAdmission),
                    "native_process_liveness" => McpNativeProcessLiveness.Capture(request, cancellationToken),
                    _ => McpUiDiagnosticsResult.Success(PublishedEngineMetrics.Capture(cancellationToken))
                };
            }
            // A cancellation during capture stops here, before the final admission.
            cancellationToken.ThrowIfCancellationRequested();
            // Enter and retire share this lease lock. The expensive native and
            // render work runs outside lock; this final admission makes a
            // simultaneous revocation either fail before admission or wait
            // until its already-admitted response returns.
            using (_receiptGate.EnterScope())
            {
                // Same three conditions as the entry check; failing now yields UI_ACCESS_REVOKED
                // rather than UI_DIAGNOSTICS_DISABLED.
                if (!_receiptReadAllowed || !ReadAccessCurrent(generation)
                    || _settings is not null && !_settings.EnableMcpServer)
                {
                    return ReadAccessRevoked();
                }
                // Text is copied above, then admitted only while its logger epoch is current.
                if (textEpoch is long epoch && (!_privateLogTextReadAllowed() || !_runtimeTextLogs!.IsCurrent(epoch)))
                    return McpUiDiagnosticsResult.Error("RUNTIME_LOG_TEXT_ACCESS_CHANGED",
                        "Private-text capture access or logger epoch changed; no captured text is returned.");
                // Returned while still holding the lock, so a concurrent retire waits for this
                // admission to finish.
                return captured;
            }
        }
        finally { Volatile.Write(ref _activeMetricsRequest, 0); }
    }

    /// <summary>
    /// UI-thread dispatcher for read operations; node-based branches rely on SelectReadTarget
    /// having resolved selectedNode.
    /// </summary>
    private McpUiDiagnosticsResult ExecuteOnUi(McpUiDiagnosticsRequest request, AvaloniaObject? selectedNode, CancellationToken cancellationToken)
    {
        // Throws if reached from any thread other than the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        // info reports enabled as true unconditionally because it is only reached after the
        // callback's enabled check.
        return request.Operation switch
        {
            "info" => McpUiDiagnosticsResult.Success(new
            {
                session = _nodes.Session,
                pid = Environment.ProcessId,
                avalonia = typeof(AvaloniaObject).Assembly.GetName().Version?.ToString(),
                avalonia12Diagnostics = McpAvalonia12Diagnostics.IsSupported,
                enabled = true,
                controlEnabled = ControlAllowed(),
                controlSession = _ledger.Session,
                pendingTerminalCleanup = Volatile.Read(ref _nativeCancellationFailures),
                activeChanges = _control?.ActiveChanges ?? 0,
                activeFrameCaptures = _frameTiming?.ActiveCaptures ?? 0,
                pendingFrameCaptureCancellation = Volatile.Read(ref _frameCancellationFailures),
                frameTimingAvailable = _frameTiming is not null,
                nativeRegionSubscriptions = McpUiScreenshot.ActiveNativeRegionSubscriptions,
                geometrySubscriptions = McpUiScreenshot.ActiveGeometrySubscriptions,
                lastCleanupErrors = _control?.LastCleanupErrors ?? [],
                operations = new[] { "info", "published_metrics", "runtime_memory", "capture_frame_timing", "published_outputs", "published_audio", "published_runtime_events", "runtime_log_text", "runtime_log_files", "runtime_log_file_read", "runtime_log_file_release", "published_bundle", "native_process_liveness", "clipboard_state", "windows", "tree", "search", "ancestors", "props", "styles", "value_source", "resources", "bindings", "binding_log_start", "binding_log_poll", "binding_log_end", "patterns", "layout", "hit_test", "assets", "open_asset", "watch_start", "watch_poll", "watch_end", "screenshot" },
                limits = new { windows = 64, visitedNodes = MaximumVisitedNodes, treeDepth = 3 },
                activeCapture = new { maximumStyles = 256, depth = 64, maximumValues = 256, bounded = true },
                privateLogText = new
                {
                    available = _privateLogTextReadAllowed(),
                    pageLimit = 32,
                    maximumTextCodeUnits = 32768,
                    encodedPageBudget = 8192,
                    safeSerializer = true
                },
                managedLogFiles = new
                {
                    catalogPageLimit = 32,
                    maximumStreamBytesPerRequest = 8388608,
                    readCopyBudgetBytes = 16777216,
                    handleLimitPerSession = 2,
                    ttlSeconds = 120,
                    currentProcessOnly = true
                },
                controlOperations = new[] { "begin_control", "operation", "action", "input", "set_property", "set_pseudo_class", "reset_changes", "resolve_resource" },
                boundedPages = new { maximumPageSize = MaximumPageSize, visitedNodes = MaximumVisitedNodes, maximumDepth = 12, dispatchTimeoutMilliseconds = QueueStartTimeout.TotalMilliseconds },
                assets = new { maximumAssetBytes = 1048576, pageBytes = 65536, maximumEntries = 512, maximumIdentities = MaximumVisitedNodes },
                bindingDiagnostics = new { ringEntries = MaximumVisitedNodes, retainedCaptureLimit = 128, activeSubscriptionLimit = 32, properties = 8, callerBindingLogText = true },
                resourceStorage = McpAvalonia12ResourceStorage.Available,
                resources = new { maximumDepth = 64, maximumEntries = MaximumVisitedNodes, includesDataContext = false, includesPrivateValues = false },
                styles = new { maximumSetters = 512, maximumSelectors = 64, maximumDepth = 64, maximumVisited = MaximumVisitedNodes, valueSource = true, mutation = false },
                watch = new { maximumNodes = 8, maximumConcurrent = 8, maximumRetained = 32, maximumPollLimit = 256, maximumProperties = 16, maximumDurationMs = 60000, maximumCapacity = 256, bounded = true },
                watches = new { held = WatchHeldCount, pendingCleanup = WatchPendingCleanupCount, retainedCompleted = _watches.CompletedCount },
                bindingLogsAvailable = _bindingLogs.IsAvailable,
                bindingLogs = new { held = BindingLogHeldCount, pendingCleanup = _bindingLogs.PendingCleanupCount, retainedCompleted = _bindingLogs.CompletedCount },
                policy = "safe-values-only; private locations and sensitive property names redacted; DataContext opaque"
            }),
            "windows" => Windows(request, cancellationToken),
            "tree" or "search" => Tree(request, selectedNode, cancellationToken),
            "ancestors" => Ancestors(request, selectedNode!),
            "props" => McpUiDiagnosticsResult.Success(McpUiPropertyReader.Properties(selectedNode!, request, cancellationToken)),
            "bindings" => McpUiDiagnosticsResult.Success(McpUiPropertyReader.Bindings(selectedNode!, request, cancellationToken)),
            "binding_log_poll" when request.Mode == "resolve_nodes" => _bindingLogs.Poll(request.CaptureId ?? "", request.AfterSequence, request.Limit, cancellationToken, ReadableNodeId),
            "patterns" => McpUiAutomationActions.Inspect(selectedNode!, cancellationToken),
            "layout" => McpUiGeometryReader.GetLayout(selectedNode!, request.IncludeNativeGeometry),
            "styles" => McpUiDiagnosticsResult.Success(McpAvalonia12Diagnostics.Styles(selectedNode!, request.Offset, request.Limit, cancellationToken)),
            "value_source" => McpAvalonia12ValueSource.Explain(selectedNode!, request.Property ?? "", request.Owner, request.Offset, request.Limit, cancellationToken, ReadableNodeId),
            "resources" => McpUiResourceInspector.List(selectedNode ?? _application!, request, cancellationToken, _application),
            "assets" => Assets(request, cancellationToken),
            "watch_start" => StartWatch(request, cancellationToken),
            _ => McpUiDiagnosticsResult.Error("UNKNOWN_UI_OPERATION", "The requested UI diagnostics operation is not supported by this host.")
        };
    }

    /// <summary>
    /// Limits apply to every request regardless of operation. Example: Limit 201, Depth 13, Offset
    /// 4097, Scale 0.05 or NaN, or a 65-character Operation each fail; Tree must be "visual" or
    /// "logical" even for non-tree operations.
    /// </summary>
    private static bool Valid(McpUiDiagnosticsRequest request) =>
        request.Tree is "visual" or "logical" && request.Limit is >= 1 and <= MaximumPageSize
        && request.Depth is >= 0 and <= 12 && request.Offset is >= 0 and <= MaximumVisitedNodes
        && request.Filter is not { Length: > 256 } && request.NodeId is not { Length: > 128 } && request.Property is not { Length: > 256 }
        && request.Owner is not { Length: > 256 } && request.ValueJson is not { Length: > 4096 }
        && request.Operation is not null && request.Operation.Length <= 64
        && request.Mode is not { Length: > 64 } && request.Argument is not { Length: > 4096 }
        && request.ControlSession is not { Length: > 64 } && request.OperationId is not { Length: > 64 }
        && request.AssetId is not { Length: > 128 } && request.ResourceKey is not { Length: > 256 }
        && request.WatchId is not { Length: > 128 }
        && request.AfterSequence >= 0 && request.CaptureId is not { Length: > 128 } && request.LogEpoch is not { Length: > 64 }
        && !(request.Operation == "binding_log_poll" && request.Mode is not null and not "resolve_nodes")
        && request.MaximumAssetBytes is >= 1 and <= 1048576 && double.IsFinite(request.Scale) && request.Scale is >= 0.1 and <= 2;

    /// <summary>
    /// Returned when inspection or server access is off at admission time.
    /// </summary>
    private static McpUiDiagnosticsResult InspectionDisabled()
        => McpUiDiagnosticsResult.Error("UI_DIAGNOSTICS_DISABLED", "Enable UI inspection in Studio integration settings. Business MCP access does not grant UI inspection.");

    // Cache inventory only; explicit acquisition remains an app-owned action.
    private McpUiDiagnosticsResult Assets(McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        // A refresh empties the catalog before listing, so asset ids handed out earlier stop
        // resolving.
        if (request.RefreshAssetIds) _assets.Reset();
        return _assets.List(request.Filter, request.Offset, request.Limit, cancellationToken);
    }

    // Explicit negotiated lease; never an unbounded global hook.
    private McpUiDiagnosticsResult StartBindingLog(McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        // All argument errors from this method share this one code.
        McpUiDiagnosticsResult Invalid() => McpUiDiagnosticsResult.Error("UI_BINDING_LOG_INVALID_ARGUMENT", "Use bounded durationMs and capacity.");
        try
        {
            // MaxDepth 2 allows a flat object only; a null ValueJson becomes an empty object, so
            // both defaults apply.
            using var arguments = System.Text.Json.JsonDocument.Parse(request.ValueJson ?? "{}", new System.Text.Json.JsonDocumentOptions { MaxDepth = 2 });
            var root = arguments.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return Invalid();
            // Defaults when the keys are absent; range checks are left to the binding-log service.
            var duration = 30_000;
            var capacity = 128;
            // Example: {"durationMs":"5000"} is a string and {"durationMs":1.5} fails TryGetInt32,
            // so both are rejected.
            if (root.TryGetProperty("durationMs", out var durationElement) && (durationElement.ValueKind != System.Text.Json.JsonValueKind.Number || !durationElement.TryGetInt32(out duration))) return Invalid();
            if (root.TryGetProperty("capacity", out var capacityElement) && (capacityElement.ValueKind != System.Text.Json.JsonValueKind.Number || !capacityElement.TryGetInt32(out capacity))) return Invalid();
            return _bindingLogs.Start(duration, capacity, cancellationToken);
        }
        catch (System.Text.Json.JsonException) { return Invalid(); }
    }

    /// <summary>
    /// Returns an id only for unprotected nodes whose id resolves back to the same object;
    /// otherwise null.
    /// </summary>
    private string? ReadableNodeId(AvaloniaObject target)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (McpUiPropertyReader.Protected(target)) return null;
        var id = _nodes.GetId(target);
        return _nodes.Resolve(id) == target ? id : null;
    }

    private McpUiDiagnosticsResult StartWatch(McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        // All argument errors from this method share this one code.
        McpUiDiagnosticsResult InvalidWatch() => McpUiDiagnosticsResult.Error("UI_WATCH_INVALID_ARGUMENT", "Use bounded nodeIds, optional properties, durationMs and capacity.");
        try
        {
            // Unlike binding logs, a missing ValueJson parses as JSON null and is rejected as not
            // being an object.
            using var arguments = System.Text.Json.JsonDocument.Parse(request.ValueJson ?? "null",
                new System.Text.Json.JsonDocumentOptions { MaxDepth = 4 });
            var root = arguments.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return InvalidWatch();
            // Ordinal set used to reject repeated keys, so each accepted key appears exactly once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                // Unknown keys are rejected rather than ignored.
                if (!seen.Add(property.Name) || property.Name is not ("nodeIds" or "properties" or "durationMs" or "capacity"))
                    return InvalidWatch();
            }
            // nodeIds is required: an array of 1 to 8 strings.
            if (!root.TryGetProperty("nodeIds", out var nodes) || ValidStrings(nodes, 8) is not { } nodeIds)
                return InvalidWatch();
            string[]? properties = null;
            // A missing or JSON-null properties key means none; otherwise it must hold 1 to 16
            // strings.
            if (root.TryGetProperty("properties", out var propertiesElement) && propertiesElement.ValueKind != System.Text.Json.JsonValueKind.Null
                && (properties = ValidStrings(propertiesElement, 16)) is null) return InvalidWatch();
            // Defaults are 30000 ms and 128 entries; range checks are left to the watch service.
            if (!OptionalInt(root, "durationMs", 30_000, out var durationMs)
                || !OptionalInt(root, "capacity", 128, out var capacity))
                return InvalidWatch();
            return _watches.Start(nodeIds, properties, durationMs, capacity, cancellationToken);
        }
        catch (System.Text.Json.JsonException) { return InvalidWatch(); }
    }

    /// <summary>
    /// Its message tells the caller that nothing was dispatched, so retrying with the same
    /// operation id is safe to consider.
    /// </summary>
    private static McpUiDiagnosticsResult QueueExpired()
        => McpUiDiagnosticsResult.Error("UI_DISPATCHER_TIMEOUT", "The UI callback did not start within two seconds. No UI operation was admitted or dispatched. Inspect connection/runtime status before retrying the same operation ID; never replay an uncertain earlier action under a new ID.");

    /// <summary>
    /// Throws STALE_UI_NODE for null or unresolvable ids and includes the registry's last failure
    /// reason.
    /// </summary>
    private AvaloniaObject Resolve(string id)
    {
        var resolved = id is null ? null : _nodes.Resolve(id);
        return resolved ?? throw new UiQueryException("STALE_UI_NODE",
            $"Node is unknown, detached, recycled, closed or belongs to another Studio session ({_nodes.LastResolutionFailure}). Refresh windows/tree.");
    }

    /// <summary>
    /// Same round-trip check as ReadableNodeId but without the protection check or thread check.
    /// </summary>
    private string? ReachableNodeId(AvaloniaObject node)
    {
        var id = _nodes.GetId(node);
        return _nodes.Resolve(id) == node ? id : null;
    }

    /// <summary>
    /// Carries an error code together with its message.
    /// </summary>
    private sealed class UiQueryException(string code, string message) : Exception(message)
    {
        internal string Code => code;
    }

    /// <summary>
    /// Up to 64 window roots plus tracked popup roots; iterating backwards keeps RemoveAt from
    /// skipping entries, and a popup already among the windows is not added twice.
    /// </summary>
    private IReadOnlyList<AvaloniaObject> CurrentRoots()
    {
        var roots = _windowSource().Take(64).ToList();
        for (var index = _popupRoots.Count - 1; index >= 0; index--)
        {
            if (!_popupRoots[index].TryGetTarget(out var popup) || !popup.IsVisible || McpUiPropertyReader.Protected(popup))
                _popupRoots.RemoveAt(index);
            else if (!roots.Any(candidate => ReferenceEquals(candidate, popup))) roots.Add(popup);
        }
        return roots;
    }

    /// <summary>
    /// Visible desktop windows, capped at 64; for a single-view lifetime, the top level of the main
    /// view or the view itself; otherwise an empty list.
    /// </summary>
    private IReadOnlyList<AvaloniaObject> DesktopWindows()
        => _application?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.Windows.Where(window => window.IsVisible).Cast<AvaloniaObject>().Take(64).ToArray()
            : _application?.ApplicationLifetime is ISingleViewApplicationLifetime { MainView: { } mainView }
                ? [TopLevel.GetTopLevel(mainView) ?? mainView]
                : [];

    private McpUiDiagnosticsResult Windows(McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        // Taking 65 reveals whether more than 64 windows exist. Example: with 70 windows,
        // truncated is true, popupsComplete is false, and only the first 64 are scanned for
        // popups.
        var realized = _windowSource().Take(65).ToArray();
        var popupsComplete = realized.Length <= 64;
        var truncated = realized.Length > 64;
        // Discover only what is already visible, without changing focus or input state.
        foreach (var window in realized.Take(64))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Discovery adds native popup roots to _popupRoots, so the CurrentRoots call below
            // includes them.
            popupsComplete &= DiscoverPopup(window, cancellationToken, out var popupTruncated);
            truncated |= popupTruncated;
        }
        var roots = CurrentRoots();
        // Example: 25 roots, Offset 0 and Limit 10 give nextOffset 10; Offset 20 gives 5 items and
        // nextOffset null because 25 is not less than 25.
        var page = roots.Skip(request.Offset).Take(request.Limit)
            .Select(node => Describe(node, null, 0)).ToArray();
        return McpUiDiagnosticsResult.Success(new
        {
            session = _nodes.Session,
            windows = page,
            totalWindows = roots.Count,
            truncated,
            popupsComplete,
            basis = "SDK TopLevel/Popup.OpenedPopups; realized native child roots; protected/unresolved or custom-registry overrides are incomplete",
            nextOffset = request.Offset + page.Length < roots.Count ? request.Offset + page.Length : (int?)null
        });
    }

    // Read-only discovery; never activates windows or pumps the application event loop.
    private bool DiscoverPopup(AvaloniaObject node, CancellationToken cancellationToken, out bool truncated)
    {
        // Returns true only when every open popup under this root was accounted for within its
        // limits.
        truncated = false;
        // Nodes that are not top levels have no popups to discover and count as complete.
        if (node is not TopLevel root) return true;
        Type? ownerType;
        // Reflection confirms OpenedPopups is the base declaration; a subclass override or an
        // ambiguous match makes the result incomplete without enumerating.
        try { ownerType = root.GetType().GetProperty(nameof(TopLevel.OpenedPopups))?.GetMethod?.DeclaringType; }
        catch (System.Reflection.AmbiguousMatchException) { return false; }
        if (ownerType != typeof(TopLevel) && ownerType != typeof(PopupRoot)) return false;
        // Taking 129 lets more than 128 popups be detected as truncation.
        var queue = new Queue<Popup>(root.OpenedPopups.Take(129));
        var visited = new HashSet<Popup>(ReferenceEqualityComparer.Instance);
        var completeNode = true;
        // Breadth-first walk over at most 128 distinct popups.
        while (visited.Count < 128 && queue.TryDequeue(out var popup))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!visited.Add(popup)) continue;
            if (popup.IsOpen)
            {
                // A popup is counted only if its placement target is visible and unprotected, the
                // popup is unprotected, and its child sits in a visible top level; otherwise the
                // result is marked incomplete.
                if (!(McpUiPropertyReader.PopupPlacementTarget(popup) is { IsEffectivelyVisible: true } target && !McpUiPropertyReader.Protected(target)
                    && !McpUiPropertyReader.Protected(popup) && popup.Child is { } child && TopLevel.GetTopLevel(child) is { IsVisible: true } nativeRoot))
                    completeNode = false;
                else if (nativeRoot != root && !_popupRoots.Any(weak => weak.TryGetTarget(out var existing) && ReferenceEquals(existing, nativeRoot)))
                {
                    // At 128 tracked roots no more are added and the result is flagged truncated.
                    if (_popupRoots.Count >= 128)
                    {
                        completeNode = false;
                        truncated = true;
                    }
                    else
                    {
                        _popupRoots.Add(new(nativeRoot));
                    }
                }
            }
            // Nested popups join the queue up to 129 pending entries.
            foreach (var child in popup.OpenedPopups.Take(129))
            {
                if (queue.Count >= 129)
                {
                    truncated = true;
                    break;
                }
                queue.Enqueue(child);
            }
        }
        // Popups still queued when the loop ends were never visited.
        truncated |= queue.Count > 0;
        return completeNode && !truncated;
    }

    /// <summary>
    /// Breadth-first page over matching nodes. Example: Offset 10 and Limit 5 skip the first 10
    /// matches and add the next 5; a further match sets moreInPage, stops, and gives nextOffset 15.
    /// </summary>
    private McpUiDiagnosticsResult Tree(McpUiDiagnosticsRequest request, AvaloniaObject? selectedNode, CancellationToken cancellationToken)
    {
        IReadOnlyList<AvaloniaObject> roots = selectedNode is null ? CurrentRoots() : [selectedNode];
        var queue = new Queue<(AvaloniaObject Node, string? Parent, int Depth)>(roots.Select(node => (node, (string?)null, 0)));
        var visited = new HashSet<AvaloniaObject>(ReferenceEqualityComparer.Instance);
        var items = new List<object>(request.Limit);
        var total = 0;
        var moreInPage = false;
        var depthTruncated = false;
        // Traversal stops at MaximumVisitedNodes distinct nodes even if the queue still has
        // entries.
        while (queue.TryDequeue(out var current) && visited.Count < MaximumVisitedNodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!visited.Add(current.Node)) continue;
            // Popups found while walking become roots for later CurrentRoots calls.
            DiscoverPopup(current.Node, cancellationToken, out _);
            // total only increases for matching nodes because && short-circuits, so Offset counts
            // matches rather than visited nodes.
            if (Matches(current.Node, request.Filter) && total++ >= request.Offset)
            {
                if (items.Count == request.Limit) { moreInPage = true; break; }
                items.Add(Describe(current.Node, current.Parent, current.Depth));
            }
            var children = Children(current.Node, request.Tree);
            // Nodes at the depth limit do not queue their children; Depth 0 lists only the roots
            // and flags depthTruncated when any of them has children.
            if (current.Depth >= request.Depth)
            {
                depthTruncated |= children.Any();
                continue;
            }
            var id = _nodes.GetId(current.Node);
            // Enqueuing is limited so the queue never holds more than MaximumVisitedNodes entries.
            foreach (var child in children.Take(MaximumVisitedNodes - queue.Count)) queue.Enqueue((child, id, current.Depth + 1));
        }
        // Truncation covers a full page, leftover queue entries, or an exhausted visit budget.
        var itemsTruncated = moreInPage || queue.Count > 0 || visited.Count >= MaximumVisitedNodes;
        return McpUiDiagnosticsResult.Success(new
        {
            session = _nodes.Session,
            tree = request.Tree,
            items,
            visited = visited.Count,
            itemsTruncated,
            depthTruncated,
            basis = "live-page; refresh after UI changes",
            nextOffset = moreInPage ? request.Offset + items.Count : (int?)null,
            message = itemsTruncated && !moreInPage ? "Choose a subtree root to inspect nodes beyond the traversal budget." : null
        });
    }

    /// <summary>
    /// Follows parents upward up to Limit entries; the direct parent has depth 1.
    /// </summary>
    private McpUiDiagnosticsResult Ancestors(McpUiDiagnosticsRequest request, AvaloniaObject selectedNode)
    {
        // Walk the actual parent chain; child search is not reversible.
        var chain = new List<object>();
        // The walk goes through real parent links because searching children cannot reverse the
        // path.
        var cursor = selectedNode;
        while (chain.Count < request.Limit && Parent(cursor, request.Tree) is { } parent)
        {
            chain.Add(Describe(parent, null, chain.Count + 1));
            cursor = parent;
        }
        return McpUiDiagnosticsResult.Success(new
        {
            session = _nodes.Session,
            tree = request.Tree,
            ancestors = chain,
            truncated = Parent(cursor, request.Tree) is not null
        });
    }

    /// <summary>
    /// Summary row for one node; name and automation id pass through McpUiSafeValue.Text, and the
    /// remaining fields are null when the node is not of the needed type.
    /// </summary>
    private object Describe(AvaloniaObject node, string? parent, int depth) => new
    {
        id = _nodes.GetId(node),
        parentId = parent,
        depth,
        type = node.GetType().FullName,
        name = node is StyledElement styled ? McpUiSafeValue.Text(styled.Name ?? "") : null,
        automationId = node is Control control ? McpUiSafeValue.Text(AutomationProperties.GetAutomationId(control) ?? "") : null,
        bounds = node is Visual visual ? McpUiSafeValue.Encode(visual.Bounds, false) : null,
        isVisible = (node as Visual)?.IsVisible,
        effectiveVisible = (node as Visual)?.IsEffectivelyVisible,
        enabled = (node as InputElement)?.IsEffectivelyEnabled
    };

    /// <summary>
    /// Case-insensitive substring match on the type name, Name or automation id; a null or empty
    /// filter matches every node.
    /// </summary>
    private static bool Matches(AvaloniaObject node, string? filter)
        => string.IsNullOrEmpty(filter)
           || node.GetType().Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
           || (node is StyledElement styled && styled.Name?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true)
           || (node is Control control && AutomationProperties.GetAutomationId(control)?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>
    /// A TopLevel ends the ancestor walk; the logical tree uses LogicalParent, the visual tree uses
    /// GetVisualParent.
    /// </summary>
    private static AvaloniaObject? Parent(AvaloniaObject node, string tree)
        => node is TopLevel ? null : tree == "logical" ? (node as ILogical)?.LogicalParent as AvaloniaObject : (node as Visual)?.GetVisualParent();

    /// <summary>
    /// Nodes that lack the needed interface or type yield no children.
    /// </summary>
    private static IEnumerable<AvaloniaObject> Children(AvaloniaObject node, string tree)
        => tree == "logical"
            ? node is ILogical logical ? logical.LogicalChildren.OfType<AvaloniaObject>() : []
            : node is Visual visual ? visual.GetVisualChildren().Cast<AvaloniaObject>() : [];

    private Task<McpUiDiagnosticsResult> CaptureAsync(ReadSelection? selection, McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        // The selection must be a Visual; otherwise the result is an error telling the caller to
        // open a window.
        if (selection?.Node is not Visual visual) return Task.FromResult(McpUiDiagnosticsResult.Error("UI_CAPTURE_UNAVAILABLE", "No visible UI root is available. Open a window and query ui_get_windows."));
        return McpUiScreenshot.CaptureAsync(visual, selection!.Id, _nodes.Session, request.Scale, cancellationToken);
    }

    /// <summary>
    /// Cancels a detached frame epoch off the lock; failures are counted and logged, and the source
    /// is always disposed.
    /// </summary>
    private async Task RetireFrameCaptureEpochAsync(CancellationTokenSource epoch)
    {
        try { await epoch.CancelAsync().ConfigureAwait(false); }
        catch (Exception exception)
        {
            Interlocked.Increment(ref _frameCancellationFailures);
            DiagnosticsLogger.Error(nameof(McpUiDiagnosticsBridge), exception);
        }
        finally { epoch.Dispose(); }
    }

    /// <summary>
    /// Bounded render timing capture. It is admitted under the gate, marked active, linked to the
    /// frame epoch so a retire cancels it, and published only when cleanup is confirmed and access
    /// is still current. An epoch cancellation while the caller's token is live becomes
    /// UI_ACCESS_REVOKED.
    /// </summary>
    private async Task<McpUiDiagnosticsResult> CaptureFrameTimingAsync(McpUiDiagnosticsRequest request, CancellationToken token)
    {
        // Example: 0 or 30001 ms is rejected before any lock is taken.
        if (request.CaptureDurationMs is < 1 or > 30_000)
            return McpUiDiagnosticsResult.Error("INVALID_FRAME_TIMING_QUERY", "durationMs must be1..30000.");
        var generation = Volatile.Read(ref _accessGeneration);
        CancellationTokenSource cancellation;
        using (_receiptGate.EnterScope())
        {
            if (!_receiptReadAllowed || !ReadAccessCurrent(generation)
                || _settings is not null && !_settings.EnableMcpServer)
                return InspectionDisabled();
            if (_frameTiming is null)
                return McpUiDiagnosticsResult.Error(
                    "FRAME_TIMING_UNAVAILABLE", "This host has no render-driver timing source.");
            if (_frameCaptureActive)
                return McpUiDiagnosticsResult.Error(
                    "FRAME_TIMING_BUSY", "One timing capture is already active. Other diagnostics remain available.");
            // Linking the caller's token with the current epoch lets a later retire cancel the
            // capture.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(token, _frameCaptureEpoch.Token);
            _frameCaptureActive = true;
        }
        using (cancellation)
        {
            try
            {
                RenderDriverWindowTelemetry.Snapshot snapshot;
                try
                {
                    snapshot = await _frameTiming.CaptureAsync(request.CaptureDurationMs, cancellation.Token).ConfigureAwait(false);
                }
                catch (RenderDriverWindowTelemetry.BusyException)
                {
                    return McpUiDiagnosticsResult.Error(
                        "FRAME_TIMING_BUSY", "The producer has another active or retiring capture.");
                }
                catch (RenderDriverWindowTelemetry.UnavailableException)
                {
                    return McpUiDiagnosticsResult.Error(
                        "FRAME_TIMING_UNAVAILABLE", "The render driver is not running; no driver or device was started.");
                }
                // A capture that returned normally but after cancellation is still treated as
                // cancelled.
                cancellation.Token.ThrowIfCancellationRequested();
                // Samples are withheld unless the producer confirmed that its writer drained.
                var result = snapshot.CleanupConfirmed
                    ? McpUiDiagnosticsResult.Success(snapshot)
                    : McpUiDiagnosticsResult.Error(
                        "FRAME_TIMING_CLEANUP_PENDING",
                        "Capture retired logically but a producer writer has not drained; no sample summary is published.");
                using (_receiptGate.EnterScope())
                {
                    return _receiptReadAllowed && ReadAccessCurrent(generation)
                        && (_settings is null || _settings.EnableMcpServer)
                        ? result : ReadAccessRevoked();
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { return ReadAccessRevoked(); }
            finally
            {
                // Cleared under the gate on every exit so the next capture can be admitted.
                using (_receiptGate.EnterScope()) { _frameCaptureActive = false; }
            }
        }
    }

    /// <summary>
    /// Metadata reads need read access only, not control permission.
    /// </summary>
    internal Task<McpUiDiagnosticsResult> ReadNativeMetadataAsync(Func<Task<McpUiDiagnosticsResult>> capture)
        => ReadNativeSnapshotCoreAsync(capture, false, null);

    // Control admission is re-checked immediately before and immediately after the owned capture.
    internal Task<McpUiDiagnosticsResult> ReadNativeControlSnapshotAsync(string session, Func<Task<McpUiDiagnosticsResult>> capture)
        => ReadNativeSnapshotCoreAsync(capture, true, session);

    /// <summary>
    /// Checks access before the capture and again before publishing; failing the first check
    /// reports disabled, failing the second reports revoked.
    /// </summary>
    private async Task<McpUiDiagnosticsResult> ReadNativeSnapshotCoreAsync(Func<Task<McpUiDiagnosticsResult>> capture, bool requireControl, string? session)
    {
        var generation = Volatile.Read(ref _accessGeneration);
        var access = CheckAccess(false);
        if (access is not null) return access;
        var result = await capture().ConfigureAwait(false);
        return CheckAccess(true) ?? result;

        McpUiDiagnosticsResult? CheckAccess(bool publication)
        {
            using (_receiptGate.EnterScope())
            {
                if (!_receiptReadAllowed || !ReadAccessCurrent(generation)
                    || _settings is not null && !_settings.EnableMcpServer)
                    return publication ? ReadAccessRevoked() : InspectionDisabled();
                // For control snapshots the session and control consent are checked too; a null
                // session is compared as empty.
                return requireControl ? CheckNativeControl(session ?? string.Empty) : null;
            }
        }
    }

    // Shared admission for native project/application and UI changes. The same
    // receipt lock covers reservation so consent reset/rotation cannot interleave.
    internal McpUiDiagnosticsResult? CheckNativeControl(string session)
    {
        // Null means admitted; otherwise the error says whether consent or cleanup is lacking or
        // the session differs from the ledger's current session.
        using (_receiptGate.EnterScope())
            return !ControlAllowed()
                ? McpUiDiagnosticsResult.Error("UI_MUTATION_DISABLED", "Native control requires current Studio inspection/control consent and completed access cleanup.")
                : session != _ledger.Session
                    ? McpUiDiagnosticsResult.Error("UI_CONTROL_SESSION_EXPIRED", "Read the current control session; never replay an uncertain start with a new operation ID.")
                    : null;
    }

    /// <summary>
    /// Under the gate: checks the operation list, control consent and session, rejects duplicates
    /// through the ledger, reserves a receipt and binds it to the current generation and native
    /// epoch.
    /// </summary>
    internal McpUiDiagnosticsResult? ReserveNativeControl(McpUiDiagnosticsRequest request, out NativeControlReservation? reservation)
    {
        using (_receiptGate.EnterScope())
        {
            reservation = null;
            // Only these five native operations may hold a reservation.
            if (request.Operation is not ("recording_start" or "recording_stop" or "application_job_start" or "application_job_cancel" or "canvas_apply"))
                return McpUiDiagnosticsResult.Error("INVALID_NATIVE_CONTROL_OPERATION", "Only declared native recording/application-job/canvas operations can reserve this authority.");
            if (CheckNativeControl(request.ControlSession ?? "") is { } blocked) return blocked;
            // A request the ledger already knows returns the stored outcome instead of reserving
            // again.
            if (_ledger.Check(request) is { } duplicate) return duplicate;
            var receipt = _ledger.Reserve(request);
            // All reservations within one generation share this epoch, so a single retire cancels
            // them together.
            var epoch = _nativeControlEpoch ??= new CancellationTokenSource();
            reservation = new NativeControlReservation(this, _accessGeneration, epoch.Token, receipt);
            return null;
        }
    }

    /// <summary>
    /// A reservation stays valid only while its generation is current and control is still allowed.
    /// </summary>
    private bool IsNativeAuthorityCurrent(long generation)
    {
        using (_receiptGate.EnterScope()) return generation == _accessGeneration && ControlAllowed();
    }

    /// <summary>
    /// Cancels a detached native epoch off the lock; failures are counted and logged, and the
    /// source is always disposed.
    /// </summary>
    private async Task RetireNativeControlEpochAsync(CancellationTokenSource epoch)
    {
        try { await epoch.CancelAsync().ConfigureAwait(false); }
        catch (Exception exception)
        {
            Interlocked.Increment(ref _nativeCancellationFailures);
            DiagnosticsLogger.Error(nameof(McpUiDiagnosticsBridge), exception);
        }
        finally { epoch.Dispose(); }
    }

    /// <summary>
    /// Returns null unless the element is an array of 1..maximum strings. Example: ["a","b"] with
    /// maximum 8 returns both; [], nine items, or [1] return null.
    /// </summary>
    internal static string[]? ValidStrings(System.Text.Json.JsonElement array, int maximum)
    {
        if (array.ValueKind != System.Text.Json.JsonValueKind.Array || array.GetArrayLength() <= 0 || array.GetArrayLength() > maximum) return null;
        var values = new string[array.GetArrayLength()];
        var index = 0;
        foreach (var value in array.EnumerateArray())
        {
            if (value.ValueKind != System.Text.Json.JsonValueKind.String || value.GetString() is not { } text) return null;
            values[index++] = text;
        }
        return values;
    }

    /// <summary>
    /// A missing key yields the fallback and true; a present non-integer yields false.
    /// </summary>
    internal static bool OptionalInt(System.Text.Json.JsonElement root, string name, int fallback, out int value)
    {
        value = fallback;
        return !root.TryGetProperty(name, out var element) || element.ValueKind == System.Text.Json.JsonValueKind.Number && element.TryGetInt32(out value);
    }

    /// <summary>
    /// Handle given to native operations: a cancellation token for revocation, the reserved ledger
    /// receipt, and a live currency check.
    /// </summary>
    internal sealed class NativeControlReservation
    {
        private readonly McpUiDiagnosticsBridge _owner;
        private readonly long _generation;
        public NativeControlReservation(McpUiDiagnosticsBridge owner, long generation, CancellationToken revoked, McpUiControlLedger.Entry receipt)
        { _owner = owner; _generation = generation; Revoked = revoked; Receipt = receipt; }
        /// <summary>
        /// Cancelled when a retire cancels the native epoch this reservation was created under.
        /// </summary>
        internal CancellationToken Revoked { get; }
        internal McpUiControlLedger.Entry Receipt { get; }
        /// <summary>
        /// Checked under the owner's gate at each call, not cached.
        /// </summary>
        internal bool IsCurrent => _owner.IsNativeAuthorityCurrent(_generation);
    }
}
