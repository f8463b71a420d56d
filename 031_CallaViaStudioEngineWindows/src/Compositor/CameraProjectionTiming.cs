/*
 * Records a projection present timestamp on the camera timing stamp only when the present actually
 * happened, picking the native or standard record method; any other result returns false and
 * leaves the stamp alone.
 */
namespace CallaVia.Studio.Engine.Windows.Compositor;

internal static class CameraProjectionTiming
{
    internal static bool RecordSuccessfulPresent(
        CallaVia.Studio.Engine.Output.CameraProgramTimingStamp stamp,
        ProjectionPresentResult result,
        long presentQpc,
        bool nativeRender = false)
    {
        if (result != ProjectionPresentResult.Presented)
        {
            return false;
        }

        return nativeRender
            ? stamp.RecordNativeProjectionPresent(presentQpc)
            : stamp.RecordProjectionPresent(presentQpc);
    }
}
