using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// The presentation's settings as one page model: the project and the capture, output, device and
/// teleprompter view models its settings pages and the teleprompter panel edit.
/// </summary>
public sealed record ProjectPropertiesViewModel(
    ProjectViewModel Project,
    CameraSettingsViewModel CameraSettings,
    RecordSettingsViewModel RecordSettings,
    StreamingSettingsViewModel StreamingSettings,
    DrawingSettings DrawingSettings,
    VirtualCameraViewModel VirtualCamera,
    NdiOutputViewModel NdiOutput,
    LightControlViewModel LightControl,
    KeyBindingsSettingsViewModel KeyBindingsSettings,
    GlobalTeleprompterViewModel GlobalTeleprompter,
    TeleprompterManager Teleprompter,
    PeripheralManager Peripherals,
    ProjectionManager Projection,
    AppSettings AppSettings);
