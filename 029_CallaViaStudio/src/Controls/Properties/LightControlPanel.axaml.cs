/*
 * Code-behind for a light-control panel whose handlers act on the LightControlViewModel in
 * DataContext. Loading starts an unawaited refresh of device states, and unloading cancels
 * discovery. A group change is sent to the view model and undone if it is rejected. Power toggles
 * are reset to the device state, and remove buttons confirm in a dialog before running their
 * command.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.LightControl;
using CallaVia.Studio.ViewModels;
using Avalonia.Styling;

namespace CallaVia.Studio.Controls.Properties;

public partial class LightControlPanel : UserControl
{
    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LightControlViewModel vm)
        {
            vm.Discovery.Cancel();
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LightControlViewModel vm)
        {
            _ = vm.RefreshDeviceStatesAsync();
        }
    }

    private void OnRoleComboSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox combo ||
            combo.Tag is not LightDevice device ||
            DataContext is not LightControlViewModel vm)
        {
            return;
        }

        // Returns when nothing is selected or the device is already in that group, so the revert
        // below does not call SetDeviceGroup again.
        if (combo.SelectedItem is not LightControlViewModel.DeviceGroupItem group ||
            group.Id == device.GroupId)
        {
            return;
        }

        if (!vm.SetDeviceGroup(device, group.Id))
        {
            // A false result puts the combo back on the device's current group, or on null if no
            // item has that id.
            combo.SelectedItem = vm.AvailableDeviceGroups.FirstOrDefault(item => item.Id == device.GroupId);
        }
    }

    private void OnPowerClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle || toggle.CommandParameter is not LightDevice device)
        {
            return;
        }

        // Replaces the toggle's own flip with the device's IsOnState; SetCurrentValue keeps any
        // binding on IsChecked in place.
        toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, (bool?)device.IsOnState);
    }

    private async void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (sender is not Button { Command: { } command, CommandParameter: { } item } button ||
            DataContext is not LightControlViewModel viewModel ||
            TopLevel.GetTopLevel(this) is not Window owner ||
            command.CanExecute(item) != true)
        {
            return;
        }

        // Only a device with RemoveDeviceCommand or a group with DeleteGroupCommand gets dialog
        // texts; any other pair gives a null title key and stops here.
        var (name, titleKey, messageKey) = item switch
        {
            LightDevice device when command == viewModel.RemoveDeviceCommand =>
                (device.Name, "SmartDevices_RemoveTitle", "SmartDevices_RemoveMessage"),
            LightDeviceGroup group when command == viewModel.DeleteGroupCommand =>
                (group.DisplayName, "SmartDevices_RemoveGroupTitle", "SmartDevices_RemoveGroupMessage"),
            _ => (string.Empty, (string?)null, (string?)null)
        };

        if (titleKey is null)
        {
            return;
        }

        try
        {
            var localization = LocalizationManager.Instance;
            var dialog = new ConfirmDialog(
                localization.Get(titleKey),
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    localization.Get(messageKey!),
                    name),
                localization.Get("Delete"),
                localization.Get("Cancel"))
            {
                Classes = { "exit-confirmation" }
            };

            var confirmed = await dialog.ShowDialog<bool>(owner);
            // Context may change while the dialog is open, so the command runs only if the
            // DataContext, the button's command and parameter, and CanExecute still match.
            if (confirmed &&
                ReferenceEquals(DataContext, viewModel) &&
                ReferenceEquals(button.CommandParameter, item) &&
                ReferenceEquals(button.Command, command) &&
                command.CanExecute(item))
            {
                command.Execute(item);
            }
        }
        catch (Exception ex)
        {
            // Errors from the dialog or the command are logged here instead of leaving the async
            // void handler.
            DiagnosticsLogger.Error("SmartDeviceRemove", ex);
        }
    }
}
