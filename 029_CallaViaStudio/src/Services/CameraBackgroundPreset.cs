namespace CallaVia.Studio.Services;

/// <summary>
/// A background picture shipped with the studio for the camera's background replacement: its id
/// (what settings store), the localization key of its name, the picture and its thumbnail.
/// </summary>
public sealed record CameraBackgroundPreset(string Id, string LocalizationKey, string AssetPath, string ThumbnailPath);
