/*
 * Code-behind for an account settings panel: attaching to the visual tree starts the view model's
 * async initialization without awaiting it, one button opens a fixed web address through the app's
 * system service, and another asks for confirmation in a modal dialog before running the view
 * model's sign-out command.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Services;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Controls.Properties;

public partial class AccountSettingsPanel : UserControl
{
    public AccountSettingsPanel()
    {
        InitializeComponent();
        // This runs on every attach, so re-attaching the panel calls InitializeAsync again.
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is AccountSettingsViewModel viewModel)
            _ = viewModel.InitializeAsync();
    }

    private void OnOpenAccountClick(object? sender, RoutedEventArgs e)
    {
        var appServices = App.Services;
        if (appServices == null)
            return;

        var systemService = appServices.GetService<ISystemService>();
        systemService?.OpenUrl("https://auth.account-portal.example");
    }

    private async void OnSignOutClick(object? sender, RoutedEventArgs e)
    {
        // Nothing happens unless the view model is present, sign-out can currently execute, and a
        // Window exists to own the dialog.
        if (DataContext is not AccountSettingsViewModel viewModel ||
            !viewModel.SignOutCommand.CanExecute(null) ||
            TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        try
        {
            var localization = LocalizationManager.Instance;
            var confirmed = await new ConfirmDialog(
                localization.Get("Account_SignOutConfirmTitle"),
                localization.Get("Account_SignOutConfirmMessage"),
                localization.Get("Account_SignOut"),
                localization.Get("Cancel"))
            {
                Classes = { "exit-confirmation" }
            }.ShowDialog<bool>(window);

            if (confirmed)
                viewModel.SignOutCommand.Execute(null);
        }
        catch (Exception ex)
        {
            // Catching here keeps exceptions from escaping the async void handler.
            DiagnosticsLogger.Error("AccountSignOut", ex);
        }
    }
}
