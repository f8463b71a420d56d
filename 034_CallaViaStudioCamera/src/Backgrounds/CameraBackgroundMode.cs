namespace CallaVia.Studio.Camera.Backgrounds;

/// <summary>
/// Cross-plugin background mode discriminator for camera background inspection.
/// This is a public plain C# contract; do not use UI AvailableValues or WPF types here.
/// </summary>
public enum CameraBackgroundMode
{
    /// <summary>
    /// Numbers are set explicitly so stored or shared values stay stable if members are reordered.
    /// </summary>
    Transparent = 0,
    Blur = 1,
    Solid = 2,
    Image = 3,
    Media = 4,
    GreenScreen = 5,
    RemoveBackgroundBlur = Blur,
    MediaOverlay = Media
}
