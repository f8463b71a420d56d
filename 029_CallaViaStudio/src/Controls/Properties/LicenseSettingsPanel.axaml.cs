using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Host of the License settings category.
/// Delegates all state management to <see cref="LicenseSettingsViewModel"/>;
/// the code-behind only wires user gestures to the VM's commands and surfaces
/// a confirmation modal before deactivating the license.
/// </summary>
public partial class LicenseSettingsPanel : UserControl
{
    public LicenseSettingsPanel()
    {
        InitializeComponent();
    }

    private async void OnRefreshClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LicenseSettingsViewModel viewModel) return;
        try
        {
            await viewModel.RefreshAsync();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("LicenseSettings", ex);
        }
    }

    private async void OnDeactivateClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LicenseSettingsViewModel viewModel) return;
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window is null) return;

        var deactivationRequested = false;
        try
        {
            var localization = LocalizationManager.Instance;
            var confirm = new ConfirmDialog(
                localization.Get("License_DeactivateConfirmTitle"),
                localization.Get("License_DeactivateConfirmMessage"),
                localization.Get("License_Deactivate"),
                localization.Get("Cancel"));
            confirm.Classes.Add("exit-confirmation");
            var confirmed = await confirm.ShowDialog<bool>(window);
            if (!confirmed) return;

            deactivationRequested = true;
            await viewModel.DeactivateAsync();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("LicenseSettings", ex);
            if (deactivationRequested && viewModel.HasActiveLicense is false)
            {
                var localization = LocalizationManager.Instance;
                var guidance = new ConfirmDialog(
                    localization.Get("License_DeactivateConfirmTitle"),
                    viewModel.Status,
                    localization.Get("Close"),
                    string.Empty);
                guidance.FindControl<Button>("CancelButton")!.IsVisible = false;
                await guidance.ShowDialog<bool>(window);
            }
        }
        finally
        {
            if (deactivationRequested && viewModel.HasActiveLicense is false)
            {
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    try
                    {
                        App.RequestRestart(lifetime);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsLogger.Error("ApplicationRestart", ex);
                        App.RequestShutdown(lifetime, nameof(OnDeactivateClick));
                    }
                }
            }
        }
    }

}
