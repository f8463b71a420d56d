/*
 * Lifetime passed by value to MFCreateVirtualCamera, so the numbers must match the native enum.
 */
namespace CallaVia.Studio.Engine.Windows.VCam.Native;

internal enum MFVirtualCameraLifetime
{
    Session = 0,
    System = 1,
}
