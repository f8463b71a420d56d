using Avalonia;
using Avalonia.Input;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Base for canvas tools. Every pointer and lifecycle hook is a no-op unless overridden.
/// </summary>
internal abstract class ToolStateBase : IToolState
{
    /// <summary>
    /// Subclasses share the one canvas they were built for; tool state lives on the tool, drag and
    /// selection state on the canvas.
    /// </summary>
    protected readonly SceneCanvas Canvas;

    protected ToolStateBase(SceneCanvas canvas)
    {
        Canvas = canvas;
    }

    public virtual void OnPointerPressed(PointerPressedEventArgs e, Point pos) { }

    public virtual void OnPointerMoved(PointerEventArgs e, Point pos) { }

    public virtual void OnPointerReleased(PointerReleasedEventArgs e, Point pos) { }

    public virtual void OnActivated() { }

    public virtual void OnDeactivated() { }
}
