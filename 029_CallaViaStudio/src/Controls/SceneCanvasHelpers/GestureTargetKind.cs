namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// FreeCanvas is the default value.
/// </summary>
enum GestureTargetKind
{
    FreeCanvas,
    SelectionPinchEligible,
    InteractiveImage,
    InteractiveMap,
    Blocked,
    // Names the arbiter uses for the same targets.
    EmptyCanvas = FreeCanvas,
    MediaPinchCandidate = InteractiveImage,
    CameraPinchCandidate = InteractiveMap
}
