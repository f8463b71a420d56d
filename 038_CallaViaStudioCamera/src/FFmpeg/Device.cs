using CallaVia.Studio.Camera.Abstractions;

namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// A capture device as listed by a backend; identity is Name and Path, like CameraDevice.
/// </summary>
public class Device
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public List<Format> AvailableFormats { get; set; } = [];
    public CameraVideoConnection InputConnections { get; set; }
    public CameraVideoConnection ResolvedInputConnection { get; set; }
    public int? MaximumAudioChannels { get; set; }

    public override string ToString() => Name;

    public override bool Equals(object? obj) =>
        obj is Device other && Name == other.Name && Path == other.Path;

    public override int GetHashCode() => HashCode.Combine(Name, Path);
}
