using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Mcp;

/// <summary>
/// One <c>slideshow_preview_transition</c> request: the outgoing/incoming scenes, the
/// transition between them, and the sample ticks.
/// </summary>
/// <param name="TimeMs">Clip-local tick of the INCOMING scene's composite (0..its new <c>Duration</c>).</param>
/// <param name="FromTimeMs">
/// Clip-local tick of the OUTGOING scene's dissolve base.
/// </param>
/// <param name="FromPhase">
/// Which of the outgoing scene's two click-loops <paramref name="FromTimeMs"/> refers to:
/// <c>Entry</c>/<c>Hold</c> = before its exit is committed, <c>Exit</c> = after.
/// </param>
/// <param name="FromReleasedClickOrdinal">
/// Zero-based released-click ordinal the OUTGOING scene's click-loop is seeded from when
/// <paramref name="FromPhase"/> is <c>Exit</c>. <c>0</c> = first release.
/// </param>
public sealed record McpMotionTransitionPreviewRequest(
    Scene FromScene,
    Scene ToScene,
    SceneTransitionSettings Transition,
    double TimeMs,
    double FromTimeMs,
    AnimationPhase FromPhase,
    int Width,
    int Height,
    int FromReleasedClickOrdinal = 0);
