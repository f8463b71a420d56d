/*
 * Bundles thirteen services and view models into one immutable record, so a consumer can take them
 * through a single parameter instead of thirteen. Construction is its only behaviour.
 */
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Subtitles;
using CallaVia.Studio.ViewModels.Animation;
using CallaVia.Studio.ViewModels.Layers;
using CallaVia.Studio.ViewModels.Managers;

namespace CallaVia.Studio.ViewModels.Bundles;

/// <summary>
/// As a positional record it gets init-only properties, deconstruction and value equality, so two
/// bundles are equal when each member holds equal references.
/// </summary>
public sealed record MainServicesBundle(
    IKeyBindingService KeyBinding,
    IPlatformCompatibilityService Compatibility,
    IRecordingService Recording,
    ISystemService System,
    IFileDialogService FileDialog,
    PresentationExportManager PresentationExport,
    AnimationStudioViewModel AnimationStudio,
    AnimationTimelineViewModel AnimationTimeline,
    ElementsPanelViewModel ElementsPanel,
    AnimationInspectorViewModel AnimationInspector,
    ISlideNavigator SlideNavigator,
    SubtitleOverlayService SubtitleOverlay,
    INotificationService Notifications);
