/*
 * Maps action names to Avalonia operations: window-state names to a WindowState, and provider
 * names to a delegate bound to the matching automation provider of a peer. PrepareProvider returns
 * that delegate without calling it, so the caller chooses when and on which thread to run it.
 * Inspect lists the actions and automation patterns a given control exposes, and must be called on
 * the UI thread.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>
/// The framework actions a control offers: window states, and the automation-provider actions of
/// its peer (invoke, toggle, expand/collapse, selection). Inspection only lists them; the control
/// service performs them.
/// </summary>
internal static class McpUiAutomationActions
{
    /// <summary>
    /// Matched ordinally, so case must be exact. Each name here has an arm in PrepareProvider; a
    /// name without one would pass IsProviderAction and still get a null action.
    /// </summary>
    private static readonly string[] ProviderActions = ["Invoke", "Toggle", "Expand", "Collapse", "Select", "AddToSelection", "RemoveFromSelection"];

    /// <summary>
    /// Null or unknown names give null, which tells callers the action is not a window-state
    /// change; CloseWindow has no arm here.
    /// </summary>
    internal static WindowState? RequestedWindowState(string? action) => action switch
    {
        "Minimize" => WindowState.Minimized,
        "Maximize" => WindowState.Maximized,
        "Restore" => WindowState.Normal,
        "FullScreen" => WindowState.FullScreen,
        _ => null
    };

    internal static bool IsProviderAction(string? action) => action is not null && ProviderActions.Contains(action, StringComparer.Ordinal);

    /// <summary>
    /// Null when the peer lacks the provider the action needs.
    /// </summary>
    internal static Action? PrepareProvider(AutomationPeer peer, string action) => action switch
    {
        "Invoke" => peer.GetProvider<IInvokeProvider>() is { } invoke ? invoke.Invoke : null,
        "Toggle" => peer.GetProvider<IToggleProvider>() is { } toggle ? toggle.Toggle : null,
        "Expand" => peer.GetProvider<IExpandCollapseProvider>() is { } expand ? expand.Expand : null,
        "Collapse" => peer.GetProvider<IExpandCollapseProvider>() is { } collapse ? collapse.Collapse : null,
        "Select" => peer.GetProvider<ISelectionItemProvider>() is { } select ? select.Select : null,
        "AddToSelection" => peer.GetProvider<ISelectionItemProvider>() is { } add ? add.AddToSelection : null,
        "RemoveFromSelection" => peer.GetProvider<ISelectionItemProvider>() is { } remove ? remove.RemoveFromSelection : null,
        _ => null
    };

    internal static McpUiDiagnosticsResult Inspect(AvaloniaObject node, CancellationToken cancellationToken)
    {
        // Throws when called off the UI thread, because the peer and control state read below
        // belong to it.
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        if (node is not Control control)
            return McpUiDiagnosticsResult.Error("UI_TARGET_UNSUPPORTED", "Actions are offered by controls only.");
        // Offered by every control, whatever automation providers its peer has.
        var actions = new List<string> { "Enable", "Disable", "Focus", "BringIntoView" };
        if (control is Window) actions.AddRange(["Minimize", "Maximize", "Restore", "FullScreen", "CloseWindow"]);
        if (control is ContextMenu) actions.Add("CloseContextMenu");
        // Each provider found on the peer adds a pattern name and the action names that
        // PrepareProvider can bind for it.
        var peer = ControlAutomationPeer.CreatePeerForElement(control);
        var patterns = new List<string>();
        if (peer.GetProvider<IInvokeProvider>() is not null) { patterns.Add("invoke"); actions.Add("Invoke"); }
        if (peer.GetProvider<IToggleProvider>() is not null) { patterns.Add("toggle"); actions.Add("Toggle"); }
        if (peer.GetProvider<IExpandCollapseProvider>() is not null) { patterns.Add("expandCollapse"); actions.AddRange(["Expand", "Collapse"]); }
        var selection = peer.GetProvider<ISelectionItemProvider>();
        if (selection is not null) { patterns.Add("selectionItem"); actions.AddRange(["Select", "AddToSelection", "RemoveFromSelection"]); }
        // Value and range-value are reported as patterns only; they add no action.
        if (peer.GetProvider<IValueProvider>() is not null) patterns.Add("value");
        if (peer.GetProvider<IRangeValueProvider>() is not null) patterns.Add("rangeValue");
        // IsSelected is read only for control types defined in Avalonia's own controls assembly.
        // For other types selectionItemState is null, even though the selection actions are still
        // listed.
        bool trustedSelection = selection is not null && control.GetType().Assembly == typeof(Control).Assembly;
        // windowState is null for non-windows and for windows that McpUiPropertyReader.Protected
        // reports; otherwise it comes from McpAvalonia12Diagnostics.CachedWindowState.
        return McpUiDiagnosticsResult.Success(new
        {
            type = McpUiSafeValue.TypeName(control.GetType()),
            actions,
            patterns,
            selectionItemState = trustedSelection ? new { selected = selection!.IsSelected } : null,
            windowState = control is Window window && !McpUiPropertyReader.Protected(window) ? McpAvalonia12Diagnostics.CachedWindowState(window)?.ToString() : null,
            enabled = control.IsEffectivelyEnabled
        });
    }
}
