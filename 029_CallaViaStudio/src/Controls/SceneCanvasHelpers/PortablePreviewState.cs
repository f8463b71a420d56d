using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Narrow value object the seam operates on.
/// <para>
/// Carries the recording scene and the document/presentation identity
/// (<see cref="DocumentIdentity"/>). It also carries four dimensions
/// (<see cref="CanvasWidth"/>, <see cref="CanvasHeight"/>,
/// <see cref="Width"/>, <see cref="Height"/>) and a snapshot of the
/// <see cref="CallaVia.Studio.Domain.Animations.SceneItemRenderContext"/>
/// (<see cref="Animation"/>).
/// </para>
/// </summary>
internal readonly record struct PortablePreviewState(
    CallaVia.Studio.Engine.SceneGraph.RecordingScene Scene,
    /// <summary>
    /// Document/presentation <b>identity</b>, an <see cref="object"/> (NOT
    /// <c>string</c>). It is carried verbatim and never folded into a value.
    /// A presentation switch to another document whose
    /// <see cref="CallaVia.Studio.Engine.SceneGraph.RecordingScene"/> value
    /// happens to equal the previous scene therefore still yields a distinct
    /// state. Null leaves the identity ungated.
    /// </summary>
    object? DocumentIdentity,
    /// <summary>
    /// Actual recording/output canvas width. Kept separate from
    /// <see cref="Width"/>.
    /// </summary>
    int CanvasWidth,
    /// <summary>
    /// Actual recording/output canvas height (see <see cref="CanvasWidth"/>).
    /// </summary>
    int CanvasHeight,
    int Width,
    int Height,
    CallaVia.Studio.Domain.Animations.SceneItemRenderContext Animation,
    string? EditingElementId,
    System.Func<string, CallaVia.Studio.Engine.Output.PortableProgramDriver.DisplayRegistration>? RegisterProgramDisplay = null,
    /// <summary>
    /// Composer-visual overlay config for this preview render. It takes part in
    /// the state's value equality, so a change in value invalidates cached
    /// results. Null means no composer overlay.
    /// </summary>
    CallaVia.Studio.Domain.Projection.ProjectionOverlayConfig? ProjectionOverlay = null,
    /// <summary>
    /// Optional provider of the render context for animated items. Null when no
    /// provider is supplied.
    /// </summary>
    System.Func<CallaVia.Studio.Domain.Animations.SceneItemRenderContext>? GetAnimationContext = null,
    /// <summary>
    /// The support backend&apos;s own supersampling fraction. Default 1.0.
    /// </summary>
    double RenderScaling = 1.0,
    /// <summary>
    /// Caption callout editor's explicit tail origin for the scene being
    /// rendered. It takes part in the value equality, so the state changes
    /// when that anchor changes.
    /// </summary>
    GeometricCalloutAnchor EditingCalloutAnchor = default,
    PortableProgramPreviewRegistration? RegisterOperatorDisplay = null,
    /// <summary>
    /// Portable color policy for the composed preview. Included in value
    /// equality, so color policy changes cannot hit a stale cached surface.
    /// </summary>
    OutputColorPlan? ColorPlan = null,
    /// <summary>
    /// Current composed projection calibration overlay. Included in equality so toggles cannot hit a stale
    /// otherwise-identical composed preview cache. Default is no overlay.
    /// </summary>
    ProjectionCalibrationOverlayState? CalibrationOverlay = null)
{
    /// <summary>
    /// Each property re-declares its positional parameter with an init accessor, so the synthesized
    /// record members are replaced but still take part in the generated value equality; Scene
    /// compares by RecordingScene's own Equals.
    /// </summary>
    public CallaVia.Studio.Engine.SceneGraph.RecordingScene Scene { get; init; } = Scene;
    /// <summary>
    /// Compared with object.Equals, so two distinct identity objects differ even when the scene
    /// values match; two nulls compare equal.
    /// </summary>
    public object? DocumentIdentity { get; init; } = DocumentIdentity;
    /// <summary>
    /// CanvasWidth/CanvasHeight are the output canvas size and Width/Height the preview size;
    /// changing either pair makes a new state, so both belong in any cache key derived from it.
    /// </summary>
    public int CanvasWidth { get; init; } = CanvasWidth;
    public int CanvasHeight { get; init; } = CanvasHeight;
    public int Width { get; init; } = Width;
    public int Height { get; init; } = Height;
    public CallaVia.Studio.Domain.Animations.SceneItemRenderContext Animation { get; init; } = Animation;
    public string? EditingElementId { get; init; } = EditingElementId;
    /// <summary>
    /// Delegates compare by target and method, so a new lambda or closure instance makes the state
    /// unequal even if it behaves the same; reuse one delegate to keep cache hits.
    /// </summary>
    public System.Func<string, CallaVia.Studio.Engine.Output.PortableProgramDriver.DisplayRegistration>? RegisterProgramDisplay { get; init; } = RegisterProgramDisplay;
    public CallaVia.Studio.Domain.Projection.ProjectionOverlayConfig? ProjectionOverlay { get; init; } = ProjectionOverlay;
    /// <summary>
    /// Same delegate rule: a freshly created provider each render defeats equality even when
    /// Animation is unchanged.
    /// </summary>
    public System.Func<CallaVia.Studio.Domain.Animations.SceneItemRenderContext>? GetAnimationContext { get; init; } = GetAnimationContext;
    /// <summary>
    /// Compared as a double, so 1.0 and a value differing only by rounding are distinct states.
    /// </summary>
    public double RenderScaling { get; init; } = RenderScaling;
    /// <summary>
    /// A struct compared by its own equality; default means no explicit anchor is set.
    /// </summary>
    public GeometricCalloutAnchor EditingCalloutAnchor { get; init; } = EditingCalloutAnchor;

    /// <summary>
    /// Included in the value equality: replacing the display registration
    /// yields a different state.
    /// </summary>
    public CallaVia.Studio.Engine.PortableProgramPreviewRegistration? RegisterOperatorDisplay { get; init; } = RegisterOperatorDisplay;
    /// <summary>
    /// Null and a default-valued plan are distinct states, so normalising one to the other changes
    /// cache behaviour.
    /// </summary>
    public CallaVia.Studio.Engine.Output.OutputColorPlan? ColorPlan { get; init; } = ColorPlan;
    public CallaVia.Studio.Engine.Projection.ProjectionCalibrationOverlayState? CalibrationOverlay { get; init; } = CalibrationOverlay;
}
