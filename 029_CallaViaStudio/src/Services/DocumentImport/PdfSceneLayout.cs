/*
 * Fits a scene imported from a PDF page onto a target canvas. It checks the sizes, takes the
 * container bounds from the import settings, and picks a uniform scale that either contains the
 * page or covers the area. A background image, or an opaque background colour when asked, becomes
 * the lowest element. Every element is then scaled and moved, and the scene takes the target size.
 */
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Models;

namespace CallaVia.Studio.Services.DocumentImport;

internal static class PdfSceneLayout
{
    internal static void FitToCanvas(Scene scene, Size2D target, bool fill = false, PdfPagePosition position = PdfPagePosition.Center, double? containerSizePercent = null, bool preserveBackgroundColor = false)
    {
        if (!double.IsFinite(target.Width) || !double.IsFinite(target.Height) || target.Width <= 0 || target.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(target));
        var source = scene.Metadata.Size;
        if (!double.IsFinite(source.Width) || !double.IsFinite(source.Height) || source.Width <= 0 || source.Height <= 0)
            throw new ArgumentException("Invalid PDF page size.", nameof(scene));
        if (!Enum.IsDefined(position))
            throw new ArgumentOutOfRangeException(nameof(position));
        var bounds = new PdfImportSettings { Position = position, ContainerSizePercent = containerSizePercent }.GetContainerBounds(target);
        var fitWidth = bounds.Width;
        var containerX = bounds.X;
        // Width fits the container but height fits the full target; with a 960 wide container, a
        // 1080 high target and a 612 by 792 page, contain gives min(1.569, 1.364) = 1.364 and fill
        // gives 1.569.
        var scale = fill
            ? Math.Max(fitWidth / source.Width, target.Height / source.Height)
            : Math.Min(fitWidth / source.Width, target.Height / source.Height);
        // Centres the scaled page: in the example x = containerX + (960 - 834.5)/2 ≈ containerX +
        // 62.7 and y = (1080 - 1080)/2 = 0.
        var offset = new Vector2D(
            containerX + (fitWidth - source.Width * scale) / 2,
            (target.Height - source.Height * scale) / 2);
        // The background element is added before the transform loop, so it is scaled and moved
        // with everything else from page-sized coordinates.
        if (scene.Metadata.BackgroundResource is { } background)
        {
            var element = new SceneElement(Guid.NewGuid().ToString(), ElementType.Image, new Rect2D(0, 0, source.Width, source.Height),
                new ImageProperties { ImagePath = background.Path, Stretch = 1 });
            // One below the current lowest ZIndex keeps it behind every element, and 0 is used
            // when the scene is empty.
            element.ZIndex = scene.Elements.Count == 0 ? 0 : scene.Elements.Min(e => e.ZIndex) - 1;
            scene.AddElement(element);
            // Clearing the resource leaves the background only as an element, so a second call
            // does not add another.
            scene.Metadata.BackgroundResource = null;
        }
        else if (preserveBackgroundColor && scene.Metadata.BackgroundColor is { A: > 0 } backgroundColor)
        {
            var element = new SceneElement(Guid.NewGuid().ToString(), ElementType.Shape, new Rect2D(0, 0, source.Width, source.Height),
                new GeometricProperties
                {
                    ShapeKind = GeometricShapeKind.Rect,
                    Thickness = 0,
                    FillR = backgroundColor.R,
                    FillG = backgroundColor.G,
                    FillB = backgroundColor.B,
                    FillA = backgroundColor.A,
                    StartX = 0,
                    StartY = 0,
                    EndX = source.Width,
                    EndY = source.Height,
                })
            {
                IsLocked = true,
                ZIndex = scene.Elements.Count == 0 ? 0 : scene.Elements.Min(item => item.ZIndex) - 1,
            };
            scene.AddElement(element);
            scene.Metadata.BackgroundColor = null;
        }
        foreach (var element in scene.Elements)
        {
            // Scaling about the origin comes before moving because offset is in target units;
            // moving first would also scale the offset.
            element.Scale(new Point2D(0, 0), scale);
            element.Move(offset);
        }
        scene.Metadata.Size = target;
    }
}
