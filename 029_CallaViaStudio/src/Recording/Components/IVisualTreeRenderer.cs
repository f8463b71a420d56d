using Avalonia;
using Avalonia.Media;

namespace CallaVia.Studio.Recording.Components;

/// <summary>
/// Interface for rendering visual tree to DrawingContext.
/// </summary>
public interface IVisualTreeRenderer
{
    /// <summary>
    /// Renders the complete visual tree to the specified DrawingContext.
    /// </summary>
    /// <param name="context">The DrawingContext to render to.</param>
    /// <param name="visual">The visual tree to render (can be null).</param>
    /// <param name="bounds">The bounds to render within.</param>
    void RenderVisualTree(DrawingContext context, Visual? visual, Rect bounds);
}
