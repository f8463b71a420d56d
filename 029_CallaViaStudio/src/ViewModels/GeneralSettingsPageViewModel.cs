/*
 * Bundles the general, update, account and license settings into the view model for one settings
 * tab.
 */
namespace CallaVia.Studio.ViewModels;

public sealed record GeneralSettingsPageViewModel(
    GeneralSettingsViewModel General,
    UpdateSettingsViewModel Updates,
    AccountSettingsViewModel Account,
    LicenseSettingsViewModel License);
