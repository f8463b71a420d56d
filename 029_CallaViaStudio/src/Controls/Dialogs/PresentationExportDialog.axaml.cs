/*
 * Shows an export dialog bound to its own view model; Export closes it returning the chosen
 * format, and Escape closes it with no result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Export;

namespace CallaVia.Studio.Controls.Dialogs;

public partial class PresentationExportDialog : Window
{
    private readonly PresentationExportDialogViewModel _viewModel;

    /// <summary>
    /// True only when the view model allows compression and the user has turned it on.
    /// </summary>
    public bool CompressImages => _viewModel.CanCompressImages && _viewModel.CompressImages;

    public PresentationExportDialog()
    {
        InitializeComponent();
        _viewModel = new PresentationExportDialogViewModel();
        DataContext = _viewModel;
    }

    private void OnExportClick(object? sender, RoutedEventArgs e)
    {
        // With no format selected, the click does nothing and the dialog stays open.
        if (_viewModel.SelectedFormat is { } format)
        {
            Close(format);
        }
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

}
