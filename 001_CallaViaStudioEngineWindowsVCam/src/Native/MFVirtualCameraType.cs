/*
 * Camera kind passed by value to MFCreateVirtualCamera, so its number must match the native enum.
 */
namespace CallaVia.Studio.Engine.Windows.VCam.Native;

internal enum MFVirtualCameraType
{
    SoftwareCameraSource = 0,
}
