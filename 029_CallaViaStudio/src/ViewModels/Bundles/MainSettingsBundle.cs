using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels.Bundles;

/// <summary>
/// The four settings VMs + DrawingSettings + AppSettings + AudioMixerViewModel that tile/factory methods in MainViewModel spread
/// through their splat constructors.
/// </summary>
public sealed record MainSettingsBundle(
    SettingsViewModel Settings,
    CameraSettingsViewModel Camera,
    RecordSettingsViewModel Record,
    StreamingSettingsViewModel Streaming,
    DrawingSettings Drawing,
    AppSettings App,
    Audio.AudioMixerViewModel AudioMixer);
