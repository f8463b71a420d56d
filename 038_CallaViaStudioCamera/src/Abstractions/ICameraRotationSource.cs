/*
 * Reports the current video rotation of a camera.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraRotationSource
{
    VideoRotation CurrentRotation { get; }
}
