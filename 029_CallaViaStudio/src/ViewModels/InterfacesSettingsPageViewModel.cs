/*
 * Bundles the NDI output, virtual camera and local network settings into one tab.
 */
namespace CallaVia.Studio.ViewModels;

public sealed record InterfacesSettingsPageViewModel(
    NdiOutputViewModel NdiOutput,
    VirtualCameraViewModel VirtualCamera,
    LocalNetworkSettingsViewModel LocalNetwork);
