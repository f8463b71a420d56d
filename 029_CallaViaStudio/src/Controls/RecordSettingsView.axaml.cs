/*
 * Code-behind for a recording-settings panel that binds to the view model it is given and has two
 * button handlers that write into that view model. One handler sets the output directory from a
 * folder picker, and the other copies a platform-optimized preset into the encoding properties.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

public partial class RecordSettingsView : UserControl
{
    private readonly RecordSettingsViewModel viewModel;

    public RecordSettingsView(RecordSettingsViewModel viewModel)
    {
        this.viewModel = viewModel;
        // Assigned before InitializeComponent so the XAML bindings resolve against this view model
        // as they are created.
        DataContext = viewModel;
        InitializeComponent();
    }

    private async void SelectOutputDirectory_Click(object sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // There is no top level while the control is detached from a window, and then the click
        // does nothing.
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;

        var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Выберите папку для сохранения записей",
            AllowMultiple = false
        });

        // Cancelling the picker returns an empty list, which leaves OutputDirectory unchanged.
        if (folders.Count > 0)
        {
            var folder = folders[0];
            // LocalPath turns the picked folder's URI into a plain file-system path.
            viewModel.OutputDirectory = folder.Path.LocalPath;
        }
    }

    private void OptimizeForPlatform_Click(object sender, RoutedEventArgs e)
    {
        // The preset is copied one property at a time, so view-model settings not assigned below
        // keep their current values.
        var optimizedSettings = RecordSettingsViewModel.GetPlatformOptimizedSettings();
        viewModel.SelectedWidth = optimizedSettings.Width;
        viewModel.SelectedHeight = optimizedSettings.Height;
        viewModel.FrameRate = optimizedSettings.FrameRate;
        viewModel.VideoBitrate = optimizedSettings.VideoBitrate;
        viewModel.AudioBitrate = optimizedSettings.AudioBitrate;
        viewModel.EncodingPreset = optimizedSettings.EncodingPreset;
        viewModel.VideoQuality = optimizedSettings.VideoQuality;
        viewModel.EnableAudio = optimizedSettings.EnableAudio;
        viewModel.HardwareAcceleration = optimizedSettings.HardwareAcceleration;
    }
}
