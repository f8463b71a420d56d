/*
 * Describes one capture device: its position, display name, the platform-specific path FFmpeg
 * opens, and its format list.
 */
using System.Runtime.CompilerServices;
namespace CallaVia.Studio.Camera;



/// <summary>
/// Устройство видеозахвата (камера)
/// </summary>
public class CameraDevice
{
    public int DeviceIndex { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty; // Для Linux: /dev/video0, для Windows: "video=ИмяКамеры", для macOS: "0:"
    public List<CameraFormat> SupportedFormats { get; set; } = new List<CameraFormat>();

    public override string ToString() => Name;
    /// <summary>
    /// Equality and hashing use only Name and Path, so DeviceIndex and formats don't matter.
    /// </summary>
    public override bool Equals(object obj) =>
        obj is CameraDevice other && Name == other.Name && Path == other.Path;
    public override int GetHashCode() => HashCode.Combine(Name, Path);

}
