namespace BelreLio.Protocol;

/// <summary>The device's volume as last pushed in <c>RemoteSetVolumeLevel</c>.</summary>
public sealed record VolumeState(int Level, int Maximum, bool Muted);

/// <summary>The device identity sent in its <c>RemoteConfigure</c>.</summary>
public sealed record DeviceDetails(string Vendor, string Model, string AppVersion);

/// <summary>
/// State learned from the device; a null field has not been pushed yet.
/// </summary>
public sealed record RemoteSnapshot(
    bool IsConnected,
    bool? IsOn,
    string? CurrentApp,
    VolumeState? Volume,
    DeviceDetails? Device,
    RemoteFeature Features);
