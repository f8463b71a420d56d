namespace CallaVia.Studio.ViewModels.Bundles;
using CallaVia.Studio.ViewModels.ProjectSync;

/// <summary>
/// The status/recording row VMs that <c>MainViewModel</c> spreads through its constructor.
/// </summary>
public sealed record MainStatusBundle(
    RecordingStatusViewModel Recording,
    StreamingStatusViewModel Streaming,
    RecordedTakesViewModel Takes,
    CloudSyncStatusViewModel CloudSync,
    StatusBarViewModel StatusBar);
