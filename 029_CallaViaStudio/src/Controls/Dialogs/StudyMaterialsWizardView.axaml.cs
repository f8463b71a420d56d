/*
 * Hosts the study-materials wizard view model that is currently in DataContext, and runs the file
 * dialogs, which need the window's TopLevel. Changing DataContext closes the previous view model.
 * Loading starts initialization. Detaching or the close button calls Close, which runs its body
 * only once. Each async handler captures the view model before awaiting. After the await it does
 * nothing more if the view has closed or a different view model has been attached, and it reports
 * errors to the view model only under that same check.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels.StudyMaterials;
using Avalonia;

namespace CallaVia.Studio.Controls.Dialogs;

/// <summary>
/// Full-screen study-materials wizard (source → detail → progress → editor).
/// File pickers live in code-behind; everything else is bound to the view model.
/// </summary>
public partial class StudyMaterialsWizardView : UserControl
{
    /// <summary>
    /// The view model currently attached through DataContext, or null when DataContext holds
    /// something else.
    /// </summary>
    private StudyMaterialsWizardViewModel? _vm;
    /// <summary>
    /// Set once by Close and never cleared, so every later handler, including a later view model
    /// swap, sees the view as wound down.
    /// </summary>
    private bool _closed;

    public StudyMaterialsWizardView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        DetachedFromVisualTree += OnDetached;
    }

    /// <summary>
    /// Raised when the user closes the wizard. Named distinctly from TemplatedControl.Closed.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Winds down the wizard: closes the view model and disables the view. Idempotent.
    /// </summary>
    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _vm?.Close();
        IsEnabled = false;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        var vm = DataContext as StudyMaterialsWizardViewModel;
        // Re-setting the same instance is ignored, so a bound view model is not closed merely
        // because DataContext was assigned again.
        if (!ReferenceEquals(_vm, vm))
        {
            // The outgoing view model is closed before it is replaced, so at most one attached
            // view model is left open.
            _vm?.Close();
            _vm = vm;
            // A view model attached after the view was closed is wound down right away.
            if (_closed) _vm?.Close();
        }
    }

    /// <summary>
    /// This is async void, so exceptions cannot reach the caller; they are caught below and routed
    /// to the view model instead of escaping to the UI thread.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (_closed) return;
        // Captured locally so that the identity check after the await compares against the
        // instance that started the work.
        var vm = _vm;
        if (vm is null) return;
        try
        {
            await vm.InitializeAsync();
        }
        catch (Exception ex)
        {
            // If the view closed or DataContext changed while initialization ran, the error is
            // dropped rather than shown on a stale view model.
            if (!_closed && ReferenceEquals(vm, _vm))
                vm.ReportError(ex);
        }
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Closing the host detaches this view without the Close button code path ever running.
        Close();
    }

    // ── File commands ───────────────────────────────────────────────────────────

    private async void OnPickFile(object? sender, RoutedEventArgs e)
    {
        if (_closed) return;
        var vm = _vm;
        if (vm is null) return;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;
        try
        {
            var provider = topLevel.StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = GetString("StudyMat_PickFile"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(GetString("StudyMat_PickFile"))
                    {
                        Patterns = ["*.srt", "*.txt"],
                    },
                ],
            };
            var files = await provider.OpenFilePickerAsync(options);
            // A cancelled picker yields no files, so file is null and the check below returns
            // without loading.
            var file = files.FirstOrDefault();
            if (_closed || !ReferenceEquals(vm, _vm) || file is null) return;

            await vm.LoadPickedFileAsync(file.Path.LocalPath);
        }
        catch (Exception ex)
        {
            if (!_closed && ReferenceEquals(vm, _vm))
                vm.ReportError(ex);
        }
    }

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        if (_closed) return;
        var vm = _vm;
        if (vm is null) return;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;
        try
        {
            // When the view model can export in place, the save dialog is skipped entirely.
            if (vm.CanExportInPlace)
            {
                await vm.ExportInPlaceAsync();
                return;
            }
            var provider = topLevel.StorageProvider;
            var options = new FilePickerSaveOptions
            {
                Title = GetString("StudyMat_Export"),
                SuggestedFileName = GetString("StudyMat_Title") + ".pdf",
                DefaultExtension = "pdf",
                FileTypeChoices =
                [
                    new FilePickerFileType("PDF")
                    {
                        Patterns = ["*.pdf"],
                    },
                ],
            };
            // The result is null when the user cancels the dialog, which the next check turns into
            // a silent return.
            var file = await provider.SaveFilePickerAsync(options);
            if (_closed || !ReferenceEquals(vm, _vm) || file is null) return;

            await vm.ExportToAsync(file.Path.LocalPath);
        }
        catch (Exception ex)
        {
            if (!_closed && ReferenceEquals(vm, _vm))
                vm.ReportError(ex);
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        if (_closed) return;
        // The view is closed and disabled before listeners are notified, so a repeated click
        // returns early at the guard and raises no second event.
        Close();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private string GetString(string key) => LocalizationManager.Instance.Get(key);
}
