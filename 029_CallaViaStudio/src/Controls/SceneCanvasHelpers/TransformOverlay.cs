using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Overlay slot for scene-level transform gestures. The canvas hands it the operation scopes and
/// the current scene; selection resizing and rotation run through <see cref="SceneResizeHandler"/>
/// and <see cref="SelectionOverlay"/>, so this overlay holds no interaction of its own and takes
/// no pointer input.
/// </summary>
internal sealed class TransformOverlay : ICanvasOverlay
{
    public bool IsActive { get; set; }
    public int ZOrder => 60;

    public ISceneOperationScopes? OperationScopes { get; set; }
    public Func<Scene?>? SceneAccessor { get; set; }

    /// <summary>Ends an interaction in progress; with none running nothing changes.</summary>
    public void CancelInteraction() => IsActive = false;

    public void Render(DrawingContext ctx, Size canvasSize)
    {
    }

    public bool OnPointerPressed(PointerPressedEventArgs e, Point position) => false;
    public bool OnPointerMoved(PointerEventArgs e, Point position) => false;
    public bool OnPointerReleased(PointerReleasedEventArgs e, Point position) => false;
}
