/*
 * Pairs a camera detection method with a display name and description for selection lists.
 * ToString returns the display name, so plain item templates show that text.
 */
using CallaVia.Studio.Camera.FFmpeg;

namespace CallaVia.Studio.ViewModels;

public class CameraDetectionMethodInfo
{
    public CameraDetectionMethod Method { get; }
    public string DisplayName { get; }
    public string Description { get; }

    public CameraDetectionMethodInfo(CameraDetectionMethod method, string displayName, string description)
    {
        Method = method;
        DisplayName = displayName;
        Description = description;
    }

    public override string ToString() => DisplayName;
}
