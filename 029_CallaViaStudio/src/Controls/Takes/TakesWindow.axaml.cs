/*
 * Hosts a TakesWorkspace in its own window and sends both window closing and the host's editor
 * request through one shared close task. Unless _closeAllowed is set, a close attempt is cancelled
 * and replaced by an asynchronous shutdown. That shutdown disables navigation, closes any dialog,
 * disposes and hides the workspace, then closes for real. On failure the task is reset so a later
 * attempt can retry, and the error is logged and shown in the host.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Controls.Takes;

public partial class TakesWindow : Window
{
    public TakesWorkspace Workspace { get; }
    private Task? _closeTask;
    private bool _closeAllowed;
    internal MainWorkspaceHost WorkspaceHost => Host;
    internal bool IsClosing => _closeTask is not null;
    public TakesWindow()
        : this(new TakesWorkspace()) { }

    internal TakesWindow(TakesWorkspace workspace)
    {
        InitializeComponent();
        Workspace = workspace;
        Host.ShowPage(workspace, LocalizationManager.Instance.Get("TakesWindowTitle"),
            "TakesWindowTitle");
        Host.EditorRequested += OnEditorRequested;
    }

    private async void OnEditorRequested(object? sender, EventArgs e)
    {
        await RequestCloseAsync();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_closeAllowed)
        {
            return; // the finishing close must actually finish, or the app has none left
        }

        e.Cancel = true;
        _ = RequestCloseAsync();
    }

    private async Task RequestCloseAsync()
    {
        try
        {
            await CloseAsync();
        }
        catch (Exception e)
        {
            DiagnosticsLogger.Error("TakesWindow", e);
            Host.ShowError(e.Message);
        }
    }

    /// <summary>
    /// ??= makes repeated close requests share the in-flight shutdown instead of starting a second
    /// one.
    /// </summary>
    internal Task CloseAsync() => _closeTask ??= CloseCoreAsync();

    private async Task CloseCoreAsync()
    {
        // Return the close event before the workspace's closing checkpoint
        // may open a modal, which must not nest inside the close it decides.
        await Task.Yield();
        try
        {
            Host.SetNavigationEnabled(false);
            Host.CloseDialog();
            await Workspace.DisposeAsync();
            Host.HideWorkspace();
            _closeAllowed = true;
            Close();
        }
        catch
        {
            _closeTask = null;
            throw;
        }
    }
}
