/*
 * Code-behind for a tabbed settings panel: it lets callers switch the selected tab, asks the page
 * view model's workstation to refresh displays, and forwards a teleprompter settings request as
 * its own event, with this panel as sender.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class StudioCombinedSettingsPanel : UserControl
{
    public StudioCombinedSettingsPanel()
    {
        InitializeComponent();
    }

    public event System.EventHandler? TeleprompterSettingsRequested;

    private void OnRefreshStudioDisplays(object? sender, RoutedEventArgs args)
    {
        // Does nothing when the DataContext is not a StudioSettingsPageViewModel.
        if (DataContext is StudioSettingsPageViewModel viewModel)
        {
            viewModel.Workstation.RefreshDisplays(true);
        }
    }

    internal void SelectPresenterSettings()
    {
        SettingsTabs.SelectedItem = PresenterModeTab;
    }

    internal void SelectProjectionSettings()
    {
        SettingsTabs.SelectedItem = ProjectionTab;
    }

    private void OnTeleprompterSettingsRequested(object? sender, System.EventArgs args)
    {
        TeleprompterSettingsRequested?.Invoke(this, System.EventArgs.Empty);
    }
}
