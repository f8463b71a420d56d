/*
 * Shows Avalonia dialogs that pick presentation export options and that run an export behind a
 * modal progress dialog. Each call gets its owner window from the injected getter at the moment it
 * runs. The options dialog returns null when there is no owner or when the dialog closes without a
 * format. RunExportAsync must run on the UI thread. It lets the caller's token, the dialog's
 * cancel button or closing the owner stop the export, then closes the dialog before it returns or
 * rethrows.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Dialogs;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services;

public sealed class AvaloniaPresentationExportDialogService : IPresentationExportDialogService
{
    private readonly Func<Window?> _windowGetter;

    public AvaloniaPresentationExportDialogService(Func<Window?> windowGetter)
    {
        _windowGetter = windowGetter ?? throw new ArgumentNullException(nameof(windowGetter));
    }

    /// <summary>
    /// A null options result, from no owner or a dismissed dialog, becomes a null format.
    /// </summary>
    public async Task<PresentationExportFormat?> ShowFormatDialogAsync()
        => (await ShowOptionsDialogAsync())?.Format;

    public async Task<PresentationExportOptions?> ShowOptionsDialogAsync()
    {
        var owner = _windowGetter();
        if (owner is null) return null;

        var dialog = new PresentationExportDialog();
        // The dialog result is null when it closes without a choice; CompressImages is read only
        // after it has closed.
        var f = await dialog.ShowDialog<PresentationExportFormat?>(owner);
        return f is PresentationExportFormat format
            ? new PresentationExportOptions(format, dialog.CompressImages)
            : null;
    }

    public async Task<int?> RunExportAsync(
        Func<CancellationToken, IProgress<(int Current, int Total)>?, Task<int>> export,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(export);
        // Throws when called off the UI thread; Progress<T> below captures the current
        // synchronization context, so its callbacks reach the dialog on the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();

        var owner = _windowGetter() ?? throw new InvalidOperationException(
            "Export requires an owner window.");
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var dialog = new ProgressDialog
        {
            WaitForCompletionOnCancel = true,
            SizeToContent = SizeToContent.Height
        };
        dialog.UseDocumentLayout();
        EventHandler onCancel = (_, _) => cancellation.Cancel();
        // Both subscriptions share one delegate, so the finally block can remove each one.
        EventHandler onOwnerClosed = onCancel;
        var progressTarget = new Progress<(int Current, int Total)>(value =>
        {
            // Reports that arrive after cancellation are dropped, so the dialog does not keep
            // moving once a stop was asked for.
            if (cancellation.IsCancellationRequested) return;
            dialog.UpdateProgress(value.Current, value.Total);
            // For example Current 10 of Total 10 switches to the finalizing status; a Total of 0
            // never does.
            if (value.Total > 0 && value.Current >= value.Total)
                dialog.SetStatus(LocalizationManager.Instance.Get("Export_Finalizing"), true);
        });
        dialog.SetTitle(LocalizationManager.Instance.Get("ExportDialogTitle"));
        dialog.SetStatus(LocalizationManager.Instance.Get("Export_Progress"));
        dialog.CancellationRequested += onCancel;
        owner.Closed += onOwnerClosed;
        try
        {
            // The show task is kept but not awaited, so the export runs while the modal dialog is
            // open.
            var dialogShow = dialog.ShowDialog(owner);
            Exception? failure = null;
            int? result = null;
            try
            {
                // Awaiting an empty Background-priority job lets higher-priority queued UI work
                // run before the export starts.
                await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background,
                    cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                result = await export(cancellation.Token, progressTarget);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // The failure is held rather than thrown, so the dialog is still completed and
                // awaited before the caller sees it.
                failure = ex;
            }
            dialog.Complete();
            await dialogShow;
            // Capture keeps the export's original stack trace when rethrowing.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
            return result;
        }
        finally
        {
            // Without unsubscribing, a later owner close would call Cancel on the already disposed
            // linked source.
            dialog.CancellationRequested -= onCancel;
            owner.Closed -= onOwnerClosed;
        }
    }
}
