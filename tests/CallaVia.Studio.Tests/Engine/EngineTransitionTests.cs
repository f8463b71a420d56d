/*
 * Renders scene transitions at progress 0.5, with the first scene callback clearing to red and the
 * second to blue. It checks that a linear fade blends the two colours about equally and that a
 * left slide shows each scene on one half.
 */
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.SceneGraph;
using SkiaSharp;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class EngineTransitionTests
{
    private const int Width = 200, Height = 100;

    /// <summary>
    /// Draws on a black 200×100 surface and returns one pixel, so each assertion checks a single
    /// point.
    /// </summary>
    private static SKColor RenderMidpoint(BaseSceneTransition transition, int x, int y)
    {
        using var surface = SKSurface.Create(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Black);
        transition.Render(surface.Canvas, Width, Height,
            canvas => canvas.Clear(new SKColor(255, 0, 0)),
            canvas => canvas.Clear(new SKColor(0, 0, 255)),
            progress: 0.5f);
        using var image = surface.Snapshot();
        using var bitmap = SKBitmap.FromImage(image);
        return bitmap.GetPixel(x, y);
    }

    [Fact]
    public void CrossfadeAtItsMidpointBlendsBothScenesEvenly()
    {
        using var fade = new FadeTransition([], 1000, EasingType.Linear);
        var pixel = RenderMidpoint(fade, 100, 50);
        // Half of 255 is 127.5; the range 124..131 allows for rounding in the blend.
        Assert.InRange(pixel.Red, 124, 131);
        Assert.InRange(pixel.Blue, 124, 131);
        // Both scenes are opaque, so the blend must stay fully opaque.
        Assert.Equal(255, pixel.Alpha);
    }

    [Fact]
    public void SlideAtItsMidpointShowsHalfOfEachScene()
    {
        using var slide = new SlideTransition([], 1000, TransitionDirection.Left, EasingType.Linear);
        // Halfway through a left slide, x = 50 still shows the red scene and x = 150 shows the
        // blue one.
        Assert.Equal(new SKColor(255, 0, 0), RenderMidpoint(slide, 50, 50));
        Assert.Equal(new SKColor(0, 0, 255), RenderMidpoint(slide, 150, 50));
    }
}
