/*
 * Shows diagnostics for an audio mixer and lets the user export them as a ZIP file. The mixer
 * constructor wraps the mixer in a diagnostics view model that becomes the data context and is
 * disposed when the window closes. Export asks for a save location, then hands the opened stream
 * to the view model, which is also given any error.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels.Audio;

namespace CallaVia.Studio.Controls.Audio;

public partial class AudioDiagnosticsWindow : Window
{
    private readonly AudioDiagnosticsViewModel _viewModel;
    /// <summary>
    /// Set while a save dialog or export is running, so repeated clicks cannot start a second one.
    /// </summary>
    private bool _choosingFile;

    /// <summary>
    /// Required by Avalonia designer and XAML loader.
    /// </summary>
    public AudioDiagnosticsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Creates an instance of <see cref="AudioDiagnosticsWindow"/>.
    /// </summary>
    /// <param name="mixer">The mixer whose diagnostics will be displayed.</param>
    public AudioDiagnosticsWindow(AudioMixerViewModel mixer)
        : this()
    {
        _viewModel = new AudioDiagnosticsViewModel(mixer);
        DataContext = _viewModel;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The parameterless constructor leaves the view model null, hence the null-conditional
        // call.
        _viewModel?.Dispose();
        base.OnClosed(e);
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null || !_viewModel.CanExport || _choosingFile)
            return;

        _choosingFile = true;
        try
        {
            var provider = StorageProvider;
            var options = new FilePickerSaveOptions
            {
                Title = LocalizationManager.Instance.Get("AudioDiagnostics_Export"),
                SuggestedFileName = $"audio-diagnostics-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip",
                DefaultExtension = "zip",
                FileTypeChoices =
                [
                    new FilePickerFileType("ZIP")
                    {
                        Patterns = ["*.zip"]
                    }
                ]
            };
            using var file = await provider.SaveFilePickerAsync(options);
            // A cancelled picker returns null; if the window was hidden while the dialog was open,
            // nothing is written.
            if (file is null || !IsVisible)
                return;

            await using var stream = await file.OpenWriteAsync();
            // Truncates an existing file so a shorter export keeps none of its old bytes.
            if (stream.CanSeek)
                stream.SetLength(0);
            await _viewModel.ExportAsync(stream, CancellationToken.None);
        }
        catch (Exception error)
        {
            // The guard above returns when the view model is null, so it is set here.
            _viewModel!.ReportError(error);
        }
        finally
        {
            _choosingFile = false;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
