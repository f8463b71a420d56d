/*
 * Carries out UI diagnostic control requests against live Avalonia objects on the UI thread:
 * starting a control session, running window and automation actions, dispatching input, resolving
 * resources, and setting properties or pseudo-classes. Each request passes the ledger check,
 * resolves its target node, and prepares and validates its work. Only then does it reserve a
 * ledger entry and apply the change, re-checking session, permission and node identity just before
 * each mutation. Temporary changes and the input helper are owned state that CleanupTransient
 * tears down whenever a session begins, access changes or the service is disposed.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal sealed class McpUiControlService : IDisposable
{
    /// <summary>
    /// Property names that set_property always refuses, matched case-sensitively, so only the exact
    /// spelling is blocked by this set.
    /// </summary>
    private static readonly HashSet<string> BlockedProperties = new(StringComparer.Ordinal)
    {
        "DataContext", "Content", "ItemsSource", "Command", "CommandParameter", "Resources", "Styles",
        "Theme", "Parent", "VisualParent", "TemplatedParent", "Child", "Children", "Items",
        "Header", "Template", "ControlTheme", "ContextMenu", "Flyout"
    };
    /// <summary>
    /// _resolve maps a node id to its live object, and _allowed is polled repeatedly so that a
    /// permission change takes effect between steps of a single request.
    /// </summary>
    private readonly McpUiControlLedger _ledger; private readonly Func<string, AvaloniaObject> _resolve; private readonly Func<bool> _allowed;
    /// <summary>
    /// Tracks the temporary property and pseudo-class overrides this service owns so they can be
    /// reset later.
    /// </summary>
    private readonly McpUiChangeManager _changes = new();
    /// <summary>
    /// Holds cleanup errors from input instances that have already been replaced, capped at 64
    /// entries by every writer.
    /// </summary>
    private readonly List<string> _inputCleanupErrors = [];
    /// <summary>
    /// _cleaning blocks both re-entrant cleanup and new requests while a teardown is in progress.
    /// </summary>
    private McpAvalonia12Input _input = new(); private bool _disposed, _cleaning;
    internal McpUiControlService(McpUiControlLedger ledger, Func<string, AvaloniaObject> resolve, Func<bool> allowed)
    { _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger)); _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve)); _allowed = allowed ?? throw new ArgumentNullException(nameof(allowed)); }
    internal int ActiveChanges => _changes.Count;
    /// <summary>
    /// Merges the change-manager errors, the errors from retired inputs and those of the current
    /// input, removes duplicates and keeps at most 64.
    /// </summary>
    internal string[] LastCleanupErrors => _changes.LastCleanupErrors.Concat(_inputCleanupErrors).Concat(_input.CleanupErrors).Distinct(StringComparer.Ordinal).Take(64).ToArray();
    internal async Task<McpUiDiagnosticsResult> ExecuteAsync(McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        // The request must run on the UI thread because every later step touches Avalonia objects
        // directly.
        Dispatcher.UIThread.VerifyAccess(); cancellationToken.ThrowIfCancellationRequested();
        if (_disposed) return Error("UI_CONTROL_UNAVAILABLE");
        if (request.Operation == "begin_control")
        {
            if (_ledger.CheckReset(request.ControlSession) is { } resetError) return resetError;
            if (_cleaning) return Error("UI_CONTROL_BUSY");
            if (!_allowed()) return Error("UI_CONTROL_DISABLED");
            // Starting a session first discards every temporary change and input state left over
            // from the previous session.
            CleanupTransient();
            // Permission and disposal are checked again because the cleanup runs disposal and
            // reset code between the first check and Begin.
            return _allowed() && !_disposed ? _ledger.Begin(request.ControlSession) : Error("UI_CONTROL_DISABLED");
        }
        if (_ledger.Check(request) is { } error) return error;
        if (_cleaning) return Error("UI_CONTROL_BUSY");
        if (!_allowed()) return Error("UI_CONTROL_DISABLED");
        // resolving stays true if _resolve throws, which lets the catch clauses treat that failure
        // as a stale node. entry stays null until Reserve succeeds.
        AvaloniaObject? target = null; bool resolving = false; McpUiControlLedger.Entry? entry = null;
        // Before reservation this repeats the ledger check. After reservation it requires the same
        // session and requires the ledger to still return this entry's own result object for the
        // request. Each check runs twice around the cancellation test so a change that lands
        // between them is still seen.
        void Fresh()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (entry is null)
            { if (_ledger.Check(request) is { } error) throw new ReceiptException(error); }
            else if (entry.Session != _ledger.Session) throw new ControlException("UI_CONTROL_SESSION_EXPIRED");
            if (_disposed || !_allowed()) throw new ControlException("UI_CONTROL_DISABLED");
            cancellationToken.ThrowIfCancellationRequested();
            if (_disposed) throw new ControlException("UI_CONTROL_DISABLED");
            if (entry is null)
            { if (_ledger.Check(request) is { } error) throw new ReceiptException(error); }
            else if (entry.Session != _ledger.Session || !ReferenceEquals(_ledger.Check(request), entry.Result)) throw new ControlException("UI_CONTROL_SESSION_EXPIRED");
        }
        AvaloniaObject Resolve() { resolving = true; AvaloniaObject resolved = _resolve(request.NodeId!); resolving = false; return resolved; }
        // Re-resolves the node and compares object identity, so a node that was replaced after
        // preparation fails as STALE_UI_NODE instead of being reserved.
        void Reserve() { Fresh(); if (target is not null && !ReferenceEquals(Resolve(), target)) throw new ControlException("STALE_UI_NODE"); Fresh(); entry = _ledger.Reserve(request); }
        // Same freshness and identity check without reserving; prepared operations call it
        // immediately before mutating.
        void Recheck() { Fresh(); if (target is not null && !ReferenceEquals(Resolve(), target)) throw new ControlException("STALE_UI_NODE"); Fresh(); }
        // After execution, marks the result when the session, disposal or permission changed in
        // the meantime; an exception while checking counts as revoked.
        McpUiDiagnosticsResult Wrap(McpUiDiagnosticsResult result)
        {
            bool revoked; try { revoked = entry!.Session != _ledger.Session || _disposed || !_allowed(); } catch (Exception) { revoked = true; }
            if (!revoked) return result;
            // The fields are cloned so they remain valid once they are copied into a new JSON
            // object.
            var data = result.Data.EnumerateObject().ToDictionary(field => field.Name, field => field.Value.Clone(), StringComparer.Ordinal);
            if (request.Operation == "resolve_resource")
            {
                // The resource provider's returned value is already diagnostic data, but the
                // drifted UI receipt must never approve it as a current selection or return
                // disposable image/render/object references as generic resource details.
                data["details"] = System.Text.Json.JsonSerializer.SerializeToElement<object?>(null);
                data["resultSuppressed"] = System.Text.Json.JsonSerializer.SerializeToElement(true);
            }
            data["controlAccessChanged"] = System.Text.Json.JsonSerializer.SerializeToElement(true);
            data["controlSessionChanged"] = System.Text.Json.JsonSerializer.SerializeToElement(entry!.Session != _ledger.Session);
            data["receiptBelongsToCurrentSession"] = System.Text.Json.JsonSerializer.SerializeToElement(false);
            data["refreshRequired"] = System.Text.Json.JsonSerializer.SerializeToElement(true);
            return result with { Data = System.Text.Json.JsonSerializer.SerializeToElement(data) };
        }
        try
        {
            if (request.Operation is not ("action" or "input" or "set_property" or "set_pseudo_class" or "reset_changes" or "resolve_resource")) throw new ControlException("UNKNOWN_UI_OPERATION");
            // reset_changes without a node id keeps target null, which resets every owned change
            // instead of one object's changes.
            if (request.Operation != "reset_changes" || request.NodeId is not null) target = Resolve();
            object outcome;
            switch (request.Operation)
            {
                case "action":
                    // Validation in PrepareAction may throw before any ledger entry exists. The
                    // returned closure runs only after Reserve.
                    var prepared = PrepareAction(AsControl(target), request.Mode, Recheck);
                    Reserve();
                    outcome = prepared();
                    break;
                case "input":
                    {
                        // The instance is captured because CleanupTransient can replace _input
                        // while the await is pending.
                        var activeInput = _input;
                        try
                        {
                            outcome = await activeInput.DispatchAsync(
                                AsControl(target), request.Mode ?? "", request.Argument, Reserve, cancellationToken, Recheck, Fresh).ConfigureAwait(true);
                        }
                        finally
                        { if (!ReferenceEquals(activeInput, _input)) _inputCleanupErrors.AddRange(activeInput.CleanupErrors.Take(64 - _inputCleanupErrors.Count)); }
                        break;
                    }
                case "resolve_resource":
                    var resource = McpUiResourceResolver.Prepare(
                        AsControl(target), request.ResourceKey, request.Argument ?? "string", request.Mode ?? "actual", cancellationToken, Recheck);
                    Reserve();
                    outcome = resource();
                    break;
                case "set_property":
                    var property = Property(target, request);
                    var mode = request.Mode ?? "current";
                    if (mode is not ("current" or "local" or "clear" or "temporary")) throw new ControlException("INVALID_UI_PROPERTY_MODE");
                    // The value is parsed against the property's declared type before reservation,
                    // so malformed JSON produces no receipt. clear needs no value.
                    var value = mode == "clear" ? null : Parse(request.ValueJson, property.PropertyType);
                    // Capacity is checked before reservation so that a full override table rejects
                    // the request without recording an entry.
                    if (mode == "temporary") _changes.CheckCapacity(target, property);
                    var binding = McpAvalonia12Diagnostics.Binding(target, property);
                    Reserve();
                    if (mode == "temporary") _changes.SetTemporary(target, property, value, Recheck);
                    else { _changes.ReleaseProperty(target, property); Recheck(); if (mode == "clear") target.ClearValue(property); else if (mode == "current") target.SetCurrentValue(property, value); else target.SetValue(property, value); }
                    outcome = new
                    {
                        property = property.Name, valueType = McpUiSafeValue.TypeName(property.OwnerType, true), mode, binding,
                        temporaryOverwrite = mode == "temporary", activeTemporaryOverrides = ActiveChanges, bindingReplacementProven = true,
                        notificationReplayProven = false, restoreBasis = "owned-temporary-overrides-only", partialCleanupErrors = LastCleanupErrors
                    };
                    break;
                case "set_pseudo_class":
                    if (target is not StyledElement styled) throw new ControlException("UI_PSEUDO_CLASS_UNSUPPORTED");
                    var name = request.Argument!;
                    if (!ValidPseudoClass(name)) throw new ControlException("INVALID_UI_PSEUDO_CLASS");
                    // The pseudo-class state is read as JSON bool, so ValueJson true adds the
                    // class and false removes it.
                    var enabled = (bool)Parse(request.ValueJson, typeof(bool))!;
                    _changes.CheckCapacity(styled, name);
                    Reserve();
                    _changes.SetPseudoClass(styled, name, enabled);
                    outcome = new { activeTemporaryOverrides = ActiveChanges, restoreBasis = "owned-pseudo-classes-best-effort", supported = true, partialCleanupErrors = LastCleanupErrors };
                    break;
                default:
                    Reserve();
                    // Covers only reset_changes, since the operation list was validated above.
                    outcome = new { restoredProperties = _changes.Reset(target), activeTemporaryOverrides = ActiveChanges, partialCleanupErrors = LastCleanupErrors, supported = true, bindingReplacementProven = false, notificationReplayProven = false };
                    break;
            }
            // Results are recorded on the reserved entry. entry is non-null here because every
            // branch calls Reserve before producing an outcome.
            return Wrap(entry!.Complete(outcome));
        }
        catch (Exception exception) when (entry is not null)
        {
            // Once an entry exists, every failure is recorded on it with a domain code when one is
            // available. Otherwise the code is STALE_UI_NODE if resolution was in progress and
            // UI_CONTROL_FAILED_OR_PARTIAL if not.
            string code = exception switch { ControlException e => e.Code, McpAvalonia12Input.InputException e => e.Code, McpUiChangeManager.ChangeException e => e.Code, McpUiResourceResolver.ResourceResolutionException e => e.Code, _ => resolving ? "STALE_UI_NODE" : "UI_CONTROL_FAILED_OR_PARTIAL" };
            return Wrap(entry.Fail(exception, code));
        }
        catch (Exception) when (resolving) { throw; }
        catch (ReceiptException exception) { return exception.Result; }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (ControlException exception) { return Error(exception.Code); }
        catch (McpUiResourceResolver.ResourceResolutionException exception) { return Error(exception.Code); }
        catch (McpUiChangeManager.ChangeException exception) { return Error(exception.Code); }
        catch (McpAvalonia12Input.InputException exception) { return _ledger.Check(request) ?? Error(exception.Code); }
        catch (Exception) { return Error("UI_CONTROL_REJECTED"); }
    }
    internal void ResetForAccessChange()
    { Dispatcher.UIThread.VerifyAccess(); CleanupTransient(); }
    /// <summary>
    /// Resets every owned change and disposes the current input, then replaces that input unless
    /// the service is disposed.
    /// </summary>
    void CleanupTransient()
    {
        if (_cleaning) return;
        _cleaning = true;
        try
        {
            _inputCleanupErrors.Clear();
            _changes.Reset(null);
            // Only the exception type name is recorded, and cleanup then continues with the
            // remaining steps.
            try { _input.Dispose(); } catch (Exception exception) { _inputCleanupErrors.Add(exception.GetType().Name); }
            _inputCleanupErrors.AddRange(_input.CleanupErrors.Take(64 - _inputCleanupErrors.Count));
            if (!_disposed) _input = new();
        }
        finally { _cleaning = false; }
    }
    public void Dispose()
    { Dispatcher.UIThread.VerifyAccess(); if (_disposed) return; _disposed = true; CleanupTransient(); _changes.Dispose(); }
    static AvaloniaProperty Property(AvaloniaObject target, McpUiDiagnosticsRequest request)
    {
        // Rejects empty, sensitive or blocked names, and any property on a target that the
        // property reader marks as protected.
        if (string.IsNullOrEmpty(request.Property) || McpUiSafeValue.IsSensitive(request.Property) || BlockedProperties.Contains(request.Property) || McpUiPropertyReader.Protected(target))
            throw new ControlException("UI_PROPERTY_FORBIDDEN");
        // The owner may be given as either form of the type name. At most 4096 registered
        // properties are scanned, and two matches are enough to prove ambiguity.
        var matches = McpUiPropertyReader.Registered(target).Take(4096).Where(property => property.Name == request.Property &&
            (request.Owner is null || McpUiSafeValue.TypeName(property.OwnerType, false) == request.Owner || McpUiSafeValue.TypeName(property.OwnerType, true) == request.Owner)).Take(2).ToArray();
        if (matches.Length == 0) throw new ControlException("UI_PROPERTY_NOT_FOUND");
        if (matches.Length > 1) throw new ControlException("UI_PROPERTY_AMBIGUOUS");
        var property = matches[0];
        // Read-only and direct properties are refused; only styled and attached properties reach
        // the value-priority setters.
        if (property.IsReadOnly || property.IsDirect) throw new ControlException("UI_PROPERTY_READ_ONLY");
        return property;
    }
    /// <summary>
    /// Known parse failures become INVALID_UI_PROPERTY_VALUE. Any other exception type propagates
    /// unchanged.
    /// </summary>
    static object? Parse(string? json, Type type)
    { try { return McpUiValueParser.Parse(json, type); } catch (Exception error) when (error is ArgumentException or InvalidOperationException or FormatException or OverflowException or System.Text.Json.JsonException or NotSupportedException) { throw new ControlException("INVALID_UI_PROPERTY_VALUE"); } }
    static Control AsControl(AvaloniaObject target) => target as Control ?? throw new ControlException("UI_TARGET_UNSUPPORTED");
    /// <summary>
    /// Validates the action against the current control and returns a closure. Each closure calls
    /// recheckAccepted before acting, and most also repeat the target checks, because the state may
    /// change between preparation and reservation.
    /// </summary>
    static Func<object?> PrepareAction(Control control, string? action, Action recheckAccepted)
    {
        if (McpUiAutomationActions.RequestedWindowState(action) is { } requestedState)
        {
            if (control is not Window window) throw new ControlException("UI_ACTION_UNSUPPORTED");
            CheckWindowStateTarget(window);
            // Reports the cached window state before and after the assignment; confirmed is true
            // only when the cached value already equals the requested state.
            return () => { recheckAccepted(); CheckWindowStateTarget(window); var before = McpAvalonia12Diagnostics.CachedWindowState(window); window.WindowState = requestedState; var after = McpAvalonia12Diagnostics.CachedWindowState(window); return new { action, method = "avalonia-window-state", requested = requestedState.ToString(), cachedBefore = before?.ToString(), cachedAfter = after?.ToString(), cacheBasis = "SDK-12.1.4-window-event-cache", stateDeliveryProven = false, confirmed = after == requestedState, accepted = false, lifecycleExecuted = true }; };
        }
        if (action == "CloseWindow")
        {
            if (control is not Window window) throw new ControlException("UI_ACTION_UNSUPPORTED");
            CheckEnabled(window);
            return () =>
            {
                bool? closingCancellationObserved = null; bool closedSynchronously = false, closingEventObserved = false;
                // The handlers record what happens during Close itself and are removed in the
                // finally block, whether Close returns or throws.
                void closing(object? _, WindowClosingEventArgs args) { closingEventObserved = true; closingCancellationObserved = args.Cancel; }
                void closed(object? sender, EventArgs args) => closedSynchronously = true;
                window.Closing += closing; window.Closed += closed;
                try
                {
                    recheckAccepted(); CheckEnabled(window);
                    // Owned windows are captured before Close, up to 16, and the truncated flag is
                    // set whenever the cap is reached.
                    var owned = window.OwnedWindows.Take(16).Select(owned => new { type = McpUiSafeValue.TypeName(owned.GetType(), true), visible = owned.IsVisible }).ToArray(); window.Close();
                    return new { action, method = "avalonia-window-close", requested = true, closingEventObserved, closingCancellationObserved, cancellationBasis = "handler-state-not-final-close-verdict", ownedWindows = owned, ownedWindowsLimit = 16, ownedWindowsTruncated = owned.Length == 16, closedSynchronously, visibleAfter = window.IsVisible, accepted = true, lifecycleExecuted = false, executed = true };
                }
                finally { window.Closing -= closing; window.Closed -= closed; }
            };
        }
        if (action == "CloseContextMenu")
        {
            if (control is not ContextMenu menu) throw new ControlException("UI_ACTION_UNSUPPORTED");
            CheckEnabled(menu);
            return () => { recheckAccepted(); CheckEnabled(menu); menu.Close(); return new { action, method = "avalonia-context-menu-close", requested = true, openAfter = menu.IsOpen, accepted = true }; };
        }
        // Enable and Disable skip the enabled check because they change that state. The reported
        // value is effective enablement, which can still be false after Enable.
        if (action is "Enable" or "Disable") return () => { recheckAccepted(); control.IsEnabled = action == "Enable"; return new { action, isEnabled = control.IsEffectivelyEnabled, accepted = true }; };
        CheckEnabled(control);
        if (action == "Focus") return () => { recheckAccepted(); CheckEnabled(control); return new { action, accepted = control.Focus(NavigationMethod.Unspecified, KeyModifiers.None) }; };
        if (action == "BringIntoView") return () => { recheckAccepted(); CheckEnabled(control); control.BringIntoView(); return new { action, requested = true, confirmed = false }; };
        if (!McpUiAutomationActions.IsProviderAction(action)) throw new ControlException("INVALID_UI_ACTION");
        if (control is TextBox editor && editor.IsReadOnly) throw new ControlException("UI_TARGET_READ_ONLY");
        // The automation peer is created at execution time, and read-only value or range providers
        // are refused except for Expand and Collapse.
        return () =>
        {
            CheckEnabled(control); var peer = ControlAutomationPeer.CreatePeerForElement(control);
            if (action is not ("Expand" or "Collapse"))
            {
                if (peer.GetProvider<IValueProvider>() is { IsReadOnly: true } || peer.GetProvider<IRangeValueProvider>() is { IsReadOnly: true })
                    throw new ControlException("UI_TARGET_READ_ONLY");
            }
            var perform = McpUiAutomationActions.PrepareProvider(peer, action!); if (perform is null) throw new ControlException("UI_ACTION_UNSUPPORTED");
            recheckAccepted(); CheckEnabled(control); perform();
            return new { action, method = "avalonia-automation-provider", accepted = true };
        };
    }
    static void CheckEnabled(Control control)
    { if (!control.IsEffectivelyEnabled) throw new ControlException("UI_TARGET_DISABLED"); }
    static void CheckWindowStateTarget(Window window)
    { CheckEnabled(window); if (McpUiPropertyReader.Protected(window)) throw new ControlException("UI_TARGET_SENSITIVE"); }
    /// <summary>
    /// Example: ":pointerover" passes. ":1x" fails on the leading digit and ":a.b" fails on the
    /// dot. The length limit of 2 to 64 includes the colon.
    /// </summary>
    static bool ValidPseudoClass(string? name)
        => name is { Length: >= 2 and <= 64 } && name[0] == ':' && (char.IsAsciiLetter(name[1]) || name[1] == '_') && name.AsSpan(1).IndexOfAnyExcept("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_-") < 0;
    /// <summary>
    /// Ambiguous property names get instructions to resend with the exact owner; every other code
    /// shares a generic refresh-and-retry message.
    /// </summary>
    static McpUiDiagnosticsResult Error(string code) => McpUiDiagnosticsResult.Error(code, code == "UI_PROPERTY_AMBIGUOUS" ? "Multiple registered properties have this name. Read ui_get_properties for this node and property, then pass the exact metadata.owner to ui_set_property. No change was admitted." : "UI control request was not dispatched. Refresh current permissions, session and node identity; inspect the operation receipt before retrying an uncertain action.");
    sealed class ControlException(string code) : InvalidOperationException(code) { internal string Code { get; } = code; }
    /// <summary>
    /// Carries a ready-made ledger result out of Fresh so that it reaches the caller unchanged.
    /// </summary>
    sealed class ReceiptException(McpUiDiagnosticsResult result) : Exception { internal McpUiDiagnosticsResult Result { get; } = result; }
}
