/*
 * Code-behind for the recording status panel: one button previews the last recorded file in the
 * main window, and another starts a new recording through the service container.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Engine.Interfaces;
using System;

namespace CallaVia.Studio.Controls;

public partial class RecordingStatusPanel : UserControl
{
    public RecordingStatusPanel()
    {
        InitializeComponent();
    }

    private void OnOpenVideoClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is RecordingStatusViewModel viewModel && !string.IsNullOrEmpty(viewModel.LastRecordedFilePath))
        {
            // Nothing happens unless this control is hosted in a MainWindow.
            var mainWindow = TopLevel.GetTopLevel(this) as MainWindow;
            mainWindow?.PreviewRecording(viewModel.LastRecordedFilePath);
        }
    }


  private async void OnStartNextRecordingClick(object? sender, RoutedEventArgs e)
  {
    var recordingService = App.Services?.GetService(typeof(IRecordingService)) as IRecordingService;
    // Returns early when the service is unavailable, already changing state, or a primary
    // recording is running.
    if (recordingService == null || recordingService.IsChangingState || recordingService.IsPrimaryRecording)
      return;
    if (DataContext is RecordingStatusViewModel viewModel)
      viewModel.HideLastRecordingActions();
    // Any exception from starting is swallowed, because this async void handler has no caller to
    // receive it.
    try
    {
      await recordingService.StartRecordingAsync();
    }
    catch (Exception)
    {
    }
  }
}
