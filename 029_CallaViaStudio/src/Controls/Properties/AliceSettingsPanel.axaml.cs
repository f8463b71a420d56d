/*
 * Code-behind that routes two button clicks to the AliceSettingsViewModel found in DataContext. A
 * pairing-code request goes straight to the view model. Unbinding a device first asks the view
 * model whether it is allowed, then shows a modal confirmation dialog. Exceptions from either
 * async call are logged, not rethrown, because the handlers are async void and have no caller to
 * receive them.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class AliceSettingsPanel : UserControl
{
    public AliceSettingsPanel()
    {
        InitializeComponent();
    }

    private async void OnRequestPairingCodeClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AliceSettingsViewModel viewModel)
        {
            return;
        }

        try
        {
            await viewModel.RequestPairingCodeAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("AlicePairing", ex);
        }
    }

    private async void OnUnbindDeviceClick(object? sender, RoutedEventArgs e)
    {
        // The device comes from the clicked button's CommandParameter. If any check fails,
        // including a top level that is not a Window to own the dialog, nothing happens.
        if (sender is not Button button
            || button.CommandParameter is not AliceBoundDeviceDisplayItem device
            || DataContext is not AliceSettingsViewModel viewModel
            || !viewModel.CanUnbindDevice(device)
            || TopLevel.GetTopLevel(this) is not Window parentWindow)
        {
            return;
        }

        var localization = LocalizationManager.Instance;
        var confirmDialog = new ConfirmDialog(
            localization.Get("Alice_UnbindDeviceConfirmTitle"),
            string.Format(localization.Get("Alice_UnbindDeviceConfirmMessage"), device.Name),
            localization.Get("Alice_UnbindDevice"),
            localization.Get("Cancel"));

        // Any result other than true leaves the device bound.
        if (!await confirmDialog.ShowDialog<bool>(parentWindow))
        {
            return;
        }

        try
        {
            await viewModel.UnbindDeviceAsync(device, CancellationToken.None);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("AliceUnbindDevice", ex);
        }
    }
}
