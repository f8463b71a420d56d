/*
 * Groups the workstation, gesture, project properties and projection settings into the view model
 * for the single Studio settings tab.
 */
using CallaVia.Studio.Controls.Properties;
using CallaVia.Studio.ViewModels.Managers;

namespace CallaVia.Studio.ViewModels;

public sealed record StudioSettingsPageViewModel(
    WorkstationSettingsViewModel Workstation,
    GestureSettingsViewModel Gestures,
    ProjectPropertiesViewModel Presentation,
    ProjectionManager Projection);
