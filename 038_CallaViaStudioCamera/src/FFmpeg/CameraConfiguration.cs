/*
 * Pairs a capture device with one of its formats; equality holds only when both refer to the very
 * same Device and Format instances.
 */
using System;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Camera.FFmpeg;
public class CameraConfiguration
{
    public Device Camera { get; }
    public Format Format { get; }
    public CameraConfiguration(Device camera, Format format)
    {
        this.Camera = camera;
        this.Format = format;
    }
    public override bool Equals(object obj) => 
        (obj as CameraConfiguration) is CameraConfiguration config
            && ReferenceEquals(this.Camera, config.Camera)
            && ReferenceEquals(this.Format, config.Format);

    public override int GetHashCode() => HashCode.Combine(this.Camera, this.Format);

    /// <summary>
    /// Only the camera is checked, so a null Format still counts as valid.
    /// </summary>
    public bool IsValid => this.Camera != null;
}
