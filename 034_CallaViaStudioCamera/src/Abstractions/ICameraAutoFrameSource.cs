/*
 * Exposes an auto-frame crop value through one read-only property.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraAutoFrameSource
{
    Camera.Tracking.CameraAutoFrameCrop AutoFrameCrop { get; }
}
