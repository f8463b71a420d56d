/*
 * Access scope passed by value to MFCreateVirtualCamera, so the numbers must match the native
 * enum.
 */
namespace CallaVia.Studio.Engine.Windows.VCam.Native;

internal enum MFVirtualCameraAccess
{
    CurrentUser = 0,
    AllUsers = 1,
}
