/*
 * The two camera AI effect channels: background mask and camera denoise.
 */
namespace CallaVia.Studio.Services;

public enum CameraAiEffectChannel
{
    BackgroundMask,
    CameraDenoise
}
