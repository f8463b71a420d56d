/*
 * Shows the sync link dialog modally and hands back what the user picked, or null when no owner
 * window is available. A call from a background thread re-enters ShowAsync on the dispatcher, so
 * the dialog is always built and shown on the UI thread. If the token is cancelled while the
 * dialog is open, the dialog's Cancel is run on the UI thread and the pending result becomes null.
 */
using System.Threading;
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.ViewModels.ProjectSync;

namespace CallaVia.Studio.Controls.ProjectSync;

/// <summary>
/// Shows the project sync link dialog modally above the owner window,
/// switching to the UI thread when called from elsewhere.
/// </summary>
sealed class AvaloniaProjectSyncLinkDialogService : IProjectSyncLinkDialogService
{
    /// <summary>
    /// Called on the UI thread each time a dialog is shown, so the owner is looked up at that
    /// moment and may be null.
    /// </summary>
    private readonly Func<Window?> _ownerFactory;

    internal AvaloniaProjectSyncLinkDialogService(Func<Window?> ownerFactory)
    {
        _ownerFactory = ownerFactory ??
                        throw new ArgumentNullException(nameof(ownerFactory));
    }

    public async Task<ProjectSyncUnboundSelection?> ShowAsync(
        ProjectSyncLinkDialogRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The dispatcher returns the task that the nested ShowAsync call started. The outer
            // await yields that task and the inner await yields the selection.
            return await (await Dispatcher.UIThread.InvokeAsync(
                    () => ShowAsync(request, cancellationToken),
                    DispatcherPriority.Normal,
                    cancellationToken))
                .ConfigureAwait(false);
        }

        var owner = _ownerFactory();
        if (owner is null)
            return null;

        var dialog = new ProjectSyncLinkDialog(request);
        // The static lambda gets the dialog as state instead of capturing it. Disposing the
        // registration on return stops a later cancellation from touching a closed dialog.
        using var registration = cancellationToken.Register(
            static state => DispatchCancellation(((ProjectSyncLinkDialog)state!).Cancel),
            dialog);
        return await dialog.ShowDialog<ProjectSyncUnboundSelection?>(owner);
    }

    private static void DispatchCancellation(Action cancel)
    {
        ArgumentNullException.ThrowIfNull(cancel);
        if (Dispatcher.UIThread.CheckAccess())
        {
            // Already on the UI thread, so the dialog closes at once.
            cancel();
            return;
        }

        // Send priority puts the close ahead of normal-priority work in the queue.
        Dispatcher.UIThread.Post(cancel, DispatcherPriority.Send);
    }
}
