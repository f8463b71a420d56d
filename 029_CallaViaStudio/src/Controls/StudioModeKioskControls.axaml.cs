using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CallaVia.Studio.Controls.Properties;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Kiosk camera settings lives under the kiosk footer button. Unlike the
/// top-right recording settings, this flyout is in steady-state UI so users can
/// adjust reactive advanced color removal while watching the countdown/recording.
/// </summary>
public partial class StudioModeKioskControls : UserControl
{
  private bool _reopenCameraSettingsAfterColorPicking;
  private Vector _cameraSettingsScrollOffset;

  public StudioModeKioskControls()
  {
    InitializeComponent();
    KioskCameraSettingsPanel.ColorPickingStarted += OnColorPickingStarted;
    KioskCameraSettingsPanel.ColorPickingCompleted += OnColorPickingCompleted;
  }

  private void OnColorPickingStarted(object? sender, EventArgs eventArgs)
  {
    // Only a pick that began here reopens the flyout; a completion with no matching start is
    // ignored.
    _reopenCameraSettingsAfterColorPicking = true;
    // Saved before the flyout hides, since the scroll viewer's offset may not hold once its
    // content is closed.
    _cameraSettingsScrollOffset = KioskCameraSettingsScrollViewer.Offset;
    CameraSettingsButton.Flyout?.Hide();
  }

  private void OnColorPickingCompleted(object? sender, EventArgs eventArgs)
  {
    if (!_reopenCameraSettingsAfterColorPicking)
      return;

    _reopenCameraSettingsAfterColorPicking = false;
    // Background priority defers the reopen until pending work from the finished pick has run.
    Dispatcher.UIThread.Post(ReopenCameraSettingsFlyout, DispatcherPriority.Background);
  }

  private void ReopenCameraSettingsFlyout()
  {
    // Skips the reopen if the button has left the visual tree, since there is nothing to anchor
    // the flyout to.
    if (TopLevel.GetTopLevel(CameraSettingsButton) is null)
      return;

    CameraSettingsButton.Flyout?.ShowAt(CameraSettingsButton);

    // Let the advanced color overlay finish layout before restoring the prior
    // scroll position. Do not select color-removal mode here: restored-button
    // isChecked events must not reset the user's reactive key/refine settings.
    Dispatcher.UIThread.Post(RestoreCameraSettingsScrollOffset, DispatcherPriority.Loaded);
  }

  private void RestoreCameraSettingsScrollOffset()
  {
    KioskCameraSettingsScrollViewer.Offset = _cameraSettingsScrollOffset;
  }

  private void OnDelayOptionClick(object? sender, RoutedEventArgs eventArgs)
  {
    if (sender is not ToggleButton { Tag: int delaySeconds } button
      || DataContext is not StudioModePanelViewModel vm)
      return;

    vm.Settings.KioskRecordingDelaySeconds = delaySeconds;
    // Forces the clicked option to stay checked, so a second click cannot clear the current
    // choice.
    button.IsChecked = true;
    // Marked handled so the click does not bubble to parent handlers.
    eventArgs.Handled = true;
  }

  private void OnRecordingLimitOptionClick(object? sender, RoutedEventArgs eventArgs)
  {
    // The recording limit parses its Tag as text, so a string Tag like "5" works; the delay
    // handlers accept only a boxed int Tag.
    if (sender is not ToggleButton button
      || !int.TryParse(button.Tag?.ToString(), out var limitMinutes)
      || DataContext is not StudioModePanelViewModel vm)
      return;

    vm.Settings.KioskRecordingLimitMinutes = limitMinutes;
    button.IsChecked = true;
    eventArgs.Handled = true;
  }

  private void OnTeleprompterDelayOptionClick(object? sender, RoutedEventArgs eventArgs)
  {
    if (sender is not ToggleButton { Tag: int delaySeconds } button
      || DataContext is not StudioModePanelViewModel vm)
      return;

    vm.Settings.KioskTeleprompterDelaySeconds = delaySeconds;
    button.IsChecked = true;
    eventArgs.Handled = true;
  }
}
