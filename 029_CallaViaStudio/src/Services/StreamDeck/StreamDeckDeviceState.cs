using CallaVia.Studio.Services.LightControl;

namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Cached state for one device shown by the key page.
/// </summary>
public sealed record StreamDeckDeviceState(
    string Argument,
    string Name,
    StudioDeviceIcon Icon,
    bool IsAvailable,
    bool IsOn,
    bool IsBusy);
