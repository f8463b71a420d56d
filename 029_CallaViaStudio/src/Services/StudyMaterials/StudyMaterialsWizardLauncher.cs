/*
 * Opens the study materials wizard as a workspace dialog on a MainWindow and keeps track of one
 * current wizard view and its owner. Open first asks the stored owner to close any tracked view,
 * then builds a view model with the service, exporter, optional recording path and a UI-thread
 * dispatch callback. ReleaseView is passed as the dialog's close callback and is also called if
 * showing fails. The view's CloseRequested event is routed back through the owner's
 * CloseWorkspaceDialog.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.ViewModels.StudyMaterials;

namespace CallaVia.Studio.Services.StudyMaterials;

/// <summary>
/// Shows the wizard as a workspace dialog of the main window, replacing any wizard that is already open.
/// </summary>
public sealed class StudyMaterialsWizardLauncher
{
    private readonly StudyMaterialsService _service;
    private readonly StudyMaterialsExporter _exporter;
    /// <summary>
    /// Both fields are set together in Open and cleared together only when the tracked view is
    /// released.
    /// </summary>
    private StudyMaterialsWizardView? _open;
    private MainWindow? _owner;

    public StudyMaterialsWizardLauncher(
        StudyMaterialsService service,
        StudyMaterialsExporter exporter)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _exporter = exporter ?? throw new ArgumentNullException(nameof(exporter));
    }

    public void OpenForRecording(Window owner, string recordingPath)
        => Open(owner, recordingPath);

    public void Open(Window owner)
        => Open(owner, null);

    private void Open(Window owner, string? recordingPath)
    {
        if (owner is not MainWindow mainWindow)
            throw new InvalidOperationException(
                "The wizard requires the main workspace owner.");

        var previous = _open;
        // The previous view is closed through the owner it was shown on, which may be a different
        // window from the new owner.
        if (previous is not null)
            _owner?.CloseWorkspaceDialog(previous);

        var viewModel = new StudyMaterialsWizardViewModel(
            _service,
            _exporter,
            recordingPath,
            Dispatch);
        var view = new StudyMaterialsWizardView { DataContext = viewModel };
        _open = view;
        _owner = mainWindow;
        view.CloseRequested += OnCloseRequested;
        try
        {
            mainWindow.ShowWorkspaceDialog(
                view,
                () => ReleaseView(view));
        }
        catch
        {
            // Unhooks and clears tracking before rethrowing, so a failed show leaves no stale view
            // behind.
            ReleaseView(view);
            throw;
        }
    }

    private void ReleaseView(StudyMaterialsWizardView view)
    {
        view.CloseRequested -= OnCloseRequested;
        try
        {
            view.Close();
        }
        finally
        {
            // A late release of an older view must not clear the tracking of a newer wizard opened
            // since.
            if (ReferenceEquals(_open, view))
            {
                _open = null;
                _owner = null;
            }
        }
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        // Requests from views that are no longer tracked are ignored.
        if (sender is StudyMaterialsWizardView view
            && ReferenceEquals(_open, view))
            _owner?.CloseWorkspaceDialog(view);
    }

    private static void Dispatch(Action action)
    {
        // Runs the action inline on the UI thread, otherwise queues it there.
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }
}
