namespace CallaVia.Studio.Engine.VirtualCamera;

/// <summary>
///     A camera entry for a virtual-camera channel with its display name and output format.
/// </summary>
public sealed record VCamCameraInfo(string ChannelId, string DisplayName, int Width, int Height, int Fps);
