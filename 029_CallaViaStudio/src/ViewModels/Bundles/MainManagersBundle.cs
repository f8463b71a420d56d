using CallaVia.Studio.ViewModels.Managers;

namespace CallaVia.Studio.ViewModels.Bundles;

/// <summary>
/// The Peripherals/Teleprompter/Projection/Transitions/Selection managers spread through the
/// MainViewModel splat constructor.
/// </summary>
public sealed record MainManagersBundle(
    PeripheralManager Peripherals,
    TeleprompterManager Teleprompter,
    ProjectionManager Projection,
    TransitionManager Transitions,
    SelectionManager Selection);
