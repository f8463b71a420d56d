/*
 * Hosts a media-choosing dialog whose logic lives in a MediaPickerViewModel taken from
 * DataContext. The window subscribes to that view model's RequestClose to close itself and
 * disposes the view model when the window closes. The local button opens the OS file picker,
 * filtered by the view model's KindFilter, and passes the chosen local path to
 * ApplyLocalFileAsync. A library list selection is forwarded to Select.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.MediaPicker;
using CallaVia.Studio.ViewModels.MediaPicker;

namespace CallaVia.Studio.Controls.Dialogs;

/// <summary>
/// Video / audio media chooser popup. Tabs: "Choose Local Media" (OS file dialog
/// filtered to the requested kind) and Library (tile grid from the library + search).
/// The work is done by <see cref="MediaPickerViewModel"/>; when it raises
/// RequestClose the window closes.
/// </summary>
public partial class MediaPickerWindow : Window
{
    private MediaPickerViewModel? _vm;

    public MediaPickerWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Closing += OnClosing;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detaching from the previous view model first stops an old instance from closing this
        // window. A DataContext of another type leaves _vm null, so every handler does nothing.
        if (_vm is not null) _vm.RequestClose -= OnRequestClose;
        _vm = DataContext as MediaPickerViewModel;
        if (_vm is not null) _vm.RequestClose += OnRequestClose;
    }

    /// <summary>
    /// Closing runs for every close path, including OnRequestClose, so disposal happens once per
    /// close whatever triggered it.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e) => _vm?.Dispose();

    private async void OnChooseLocalMediaClick(object? sender, RoutedEventArgs e)
    {
        // The IsBusy check stops a second pick from starting while the view model is still
        // applying a file.
        if (_vm is null || _vm.IsBusy) return;
        try
        {
            var options = new FilePickerOpenOptions
            {
                Title = ResourceString("MediaPicker_SelectLocalTitle", "Select media file"),
                AllowMultiple = false,
                FileTypeFilter = BuildFileTypeFilter(_vm.KindFilter)
            };
            var files = await StorageProvider.OpenFilePickerAsync(options);
            if (files.Count == 0) return;

            // A picked item with no local file-system path yields null or blank and is reported as
            // a picker error.
            var picked = files[0].TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(picked))
            {
                _vm.ReportFilePickerError();
                return;
            }
            await _vm.ApplyLocalFileAsync(picked);
        }
        catch (System.OperationCanceledException)
        {
        }
        catch (System.Exception ex)
        {
            // Cancellation is ignored above; any other failure is logged and shown through the
            // view model.
            DiagnosticsLogger.Error("MediaPicker", ex);
            _vm.ReportFilePickerError();
        }
    }

    private void OnLibrarySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox { SelectedItem: MediaPickerItemViewModel item })
            _vm?.Select(item);
    }

    private void OnRequestClose() => Close();

    private static IReadOnlyList<FilePickerFileType> BuildFileTypeFilter(System.Nullable<MediaPickerKind> kind)
    {
        var filters = new List<FilePickerFileType>();
        // For example, a null kind produces Media files, Video files, Audio files, while Video
        // produces only Video files.
        if (kind is null || kind == MediaPickerKind.Video)
            filters.Add(new FilePickerFileType(ResourceString("VideoFiles", "Video files"))
            { Patterns = MediaPickerFileTypes.VideoPatterns });
        if (kind is null || kind == MediaPickerKind.Audio)
            filters.Add(new FilePickerFileType(ResourceString("AudioFiles", "Audio files"))
            { Patterns = MediaPickerFileTypes.AudioPatterns });
        // Inserting at index 0 puts the combined video-and-audio filter first.
        if (kind is null)
            filters.Insert(0, new FilePickerFileType(ResourceString("MediaFiles", "Media files"))
            {
                Patterns = MediaPickerFileTypes.VideoPatterns.Concat(MediaPickerFileTypes.AudioPatterns).ToArray()
            });
        return filters;
    }

    /// <summary>
    /// The fallback is used when there is no current application, the key is missing, or the
    /// resource is not a string.
    /// </summary>
    private static string ResourceString(string key, string fallback)
        => Avalonia.Application.Current?.FindResource(key) as string ?? fallback;
}
