using CallaVia.Studio.Controls.Properties;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Groups the view-models of the external-device integrations so a single
/// settings page can present them together.
/// </summary>
public sealed record SmartDevicesSettingsPageViewModel(
    LightControlViewModel Light,
    AliceSettingsViewModel Alice,
    StreamDeckSettingsViewModel StreamDeck,
    AiIntegrationSettingsViewModel AiIntegration,
    ProjectPropertiesViewModel Obs,
    WakeOnLanSettingsViewModel? Wol = null,
    AndroidTvSettingsViewModel? AndroidTv = null);
