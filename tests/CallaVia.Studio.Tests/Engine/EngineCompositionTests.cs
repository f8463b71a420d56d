/*
 * Checks that scene items with canvas renderers composite into readable pixels, that shape kinds
 * build their own outlines, and that stroke renderers follow property changes. It also checks that
 * a stroke's point copy is never torn while points are replaced, and that a program frame is
 * cropped, scaled and read as NV12. The composition tests share one pattern: fill a RecordingScene
 * with SceneItems, build a SkiaGpuCompositor of a fixed size, call CompositeFrame, then read the
 * pixels back. Files such as the test image go in a temporary folder that belongs to the test
 * instance.
 */
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Snapshots;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
using SkiaSharp;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class EngineCompositionTests : IDisposable
{
    private const int Width = 320, Height = 180;
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temporary folder, and
    /// Dispose deletes that folder recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("callavia-compose-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Copies the element's Rect2D into float bounds and makes the item visible at full opacity, so
    /// the item draws exactly where its element says. The name has the form "Type:Id", for example
    /// "Rectangle:shape".
    /// </summary>
    private static SceneItem Item(int id, SceneElement element, IDirectCanvasRenderer renderer) => new(id)
    {
        Name = $"{element.Type}:{element.Id}",
        CanvasRenderer = renderer,
        Bounds = new RectF((float)element.Bounds.X, (float)element.Bounds.Y, (float)element.Bounds.Width, (float)element.Bounds.Height),
        Visible = true,
        Opacity = 1
    };

    /// <summary>
    /// The buffer is row-major with Width pixels per row and 4 bytes per pixel. For example, (240,
    /// 60) starts at (60 × 320 + 240) × 4 = 77760.
    /// </summary>
    private static SKColor Pixel(byte[] bgra, int x, int y)
    {
        var i = (y * Width + x) * 4;
        // The bytes are stored in the order B, G, R, A, so red is read from i + 2 and blue from i.
        return new SKColor(bgra[i + 2], bgra[i + 1], bgra[i], bgra[i + 3]);
    }

    [Fact]
    public void SceneWithBackgroundTextImageAndShapeComposesToCpuPixels()
    {
        // Writes a 16×16 solid blue PNG, which the image element loads from disk.
        var imagePath = Path.Combine(_directory, "blue.png");
        using (var bitmap = new SKBitmap(16, 16))
        {
            bitmap.Erase(new SKColor(0, 0, 255));
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(imagePath, data.ToArray());
        }

        // The red filled rectangle covers x 20..80 and y 20..60, so the probe point (50, 40) falls
        // inside the fill and away from the 2-pixel outline.
        var shape = new SceneElement("shape", ElementType.Rectangle, new Rect2D(20, 20, 60, 40), new GeometricProperties
        {
            StartX = 20, StartY = 20, EndX = 80, EndY = 60,
            ShapeKind = GeometricShapeKind.Rectangle, HasFill = true, FillR = 255, FillG = 0, FillB = 0, FillA = 255,
            ColorR = 255, ColorG = 0, ColorB = 0, ColorA = 255, Thickness = 2
        });
        // The image covers x 200..280 and y 20..100, so the probe point (240, 60) sits well inside
        // the stretched blue picture.
        var image = new SceneElement("image", ElementType.Image, new Rect2D(200, 20, 80, 80),
            new ImageProperties { ImagePath = imagePath, Stretch = 1 });
        var text = new SceneElement("text", ElementType.Text, new Rect2D(20, 110, 280, 60), new TextProperties
        {
            Text = "MMMM", FontFamily = "DejaVu Sans", FontSize = 40, ColorR = 255, ColorG = 255, ColorB = 255, ColorA = 255
        });

        // The green background is checked at (5, 5), a point that lies outside every element.
        var scene = new RecordingScene { BackgroundColor = new SceneBackgroundColor(0, 128, 0, 255) };
        scene.AddItem(1, Item(1, shape, new GeometricCanvasRenderer(shape)));
        scene.AddItem(1, Item(2, image, new ImageCanvasRenderer(image)));
        scene.AddItem(1, Item(3, text, new TextCanvasRenderer(text)));

        using var compositor = new SkiaGpuCompositor(scene, Width, Height);
        var pixels = new byte[Width * Height * 4];
        // Images decode off the render thread, so a few frames may pass before the image shows.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // The loop stops when the image pixel turns blue or after 10 seconds. It does not fail on
        // timeout by itself; the assertion on (240, 60) below does.
        while (DateTime.UtcNow < deadline)
        {
            compositor.CompositeFrame();
            Assert.True(compositor.TryReadPixels(pixels));
            if (Pixel(pixels, 240, 60) == new SKColor(0, 0, 255)) break;
            Thread.Sleep(20);
        }

        Assert.Equal(new SKColor(0, 128, 0), Pixel(pixels, 5, 5));
        Assert.Equal(new SKColor(255, 0, 0), Pixel(pixels, 50, 40));
        Assert.Equal(new SKColor(0, 0, 255), Pixel(pixels, 240, 60));
        // Counts near-white pixels in the 280×60 text box. A threshold of 100 only proves that
        // glyphs were drawn, not what shape they have.
        var textPixels = 0;
        for (var y = 110; y < 170; y++)
        for (var x = 20; x < 300; x++)
            if (Pixel(pixels, x, y).Red > 200 && Pixel(pixels, x, y).Green > 200) textPixels++;
        Assert.True(textPixels > 100, $"text drew {textPixels} white pixels");
    }

    [Fact]
    public void ShapeKindsOfTheShapePickerDrawTheirOwnOutline()
    {
        // Each Update rebuilds the path for the same 100×100 bounds, so one GeometricShapePath can
        // be reused for several kinds.
        using var shape = new GeometricShapePath();
        var bounds = new SKRect(0, 0, 100, 100);
        shape.Update(bounds, new GeometricProperties { ShapeKind = GeometricShapeKind.Bullet });
        // A bullet outline leaves the corner point (3, 3) outside the path.
        Assert.False(shape.Path.Contains(3, 3));
        // A donut is a ring: the centre (50, 50) is a hole, while (50, 10), on the ring, is
        // inside.
        shape.Update(bounds, new GeometricProperties { ShapeKind = GeometricShapeKind.Donut });
        Assert.False(shape.Path.Contains(50, 50));
        Assert.True(shape.Path.Contains(50, 10));
        // A diagonal stripe leaves the top-right point (95, 5) uncovered.
        shape.Update(bounds, new GeometricProperties { ShapeKind = GeometricShapeKind.DiagonalStripe });
        Assert.False(shape.Path.Contains(95, 5));
    }

    [Fact]
    public void AStrokeGivenNewPropertiesDrawsAtItsNewPoints()
    {
        // Points are added as x, y pairs: a horizontal line at y = 10, so the visible bounds start
        // above 20.
        var stroke = new StrokeProperties();
        stroke.AddPoint(10, 10);
        stroke.AddPoint(100, 10);
        using var renderer = new StrokeCanvasRenderer(new SceneElement("stroke", ElementType.Stroke, new Rect2D(0, 0, 120, 120), stroke));
        Assert.True(renderer.GetVisibleBounds()!.Value.Y < 20);

        // The flat array is two x, y pairs that move the line to y = 80. The renderer built
        // earlier must pick this up through ImportProperties, which pushes Y above 70.
        var moved = stroke.ExportProperties();
        moved["points"] = new[] { 10d, 80, 100, 80 };
        stroke.ImportProperties(moved);
        Assert.True(renderer.GetVisibleBounds()!.Value.Y > 70);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PointsReplacedWhileTheRenderThreadCopiesThemAreCopiedWhole(bool byUndo)
    {
        // A race: a copy that overlaps a replacement shows within a few hundred of them.
        var stroke = new StrokeProperties();
        // Each array holds a single repeated value (4000 copies of 2, or four copies of 1), so any
        // copy that mixes the two shows up as differing values.
        var element = new SceneElement("stroke", ElementType.Stroke, new Rect2D(0, 0, 100, 100), stroke);
        double[] shortPoints = [1, 1, 1, 1], longPoints = Enumerable.Repeat(2d, 4000).ToArray();
        // One snapshot is taken with each point set, so the undo case can switch between them with
        // Restore instead of SetPoints.
        stroke.SetPoints(longPoints);
        using var longState = ElementSnapshot.Capture(element);
        stroke.SetPoints(shortPoints);
        using var shortState = ElementSnapshot.Capture(element);
        // The render thread reads done with Volatile.Read, so it sees the stop signal written
        // below.
        var done = false;
        Exception? failure = null;
        var render = new Thread(() =>
        {
            var pressures = Array.Empty<float>();
            try
            {
                while (!Volatile.Read(ref done))
                {
                    // A new empty array is passed each time, so CopyRenderSnapshot must grow it
                    // itself and report how many values are valid.
                    var coordinates = Array.Empty<double>();
                    var count = stroke.CopyRenderSnapshot(ref coordinates, ref pressures, out _);
                    // A whole copy has 4 or 4000 values, all equal to the first. For example, 4000
                    // values that contain some 1s would be a torn copy.
                    if (count != 4 && count != 4000 || coordinates.AsSpan(0, count).ContainsAnyExcept(coordinates[0]))
                        throw new InvalidOperationException($"torn copy of {count}");
                }
            }
            catch (Exception e) { failure = e; }
        });
        render.Start();
        // Swaps the points 20000 times, either directly or through snapshot restores, and stops
        // early once the render thread records a failure.
        for (var i = 0; i < 20000 && failure is null; i++)
            if (byUndo) (i % 2 == 0 ? longState : shortState).Restore(element);
            else stroke.SetPoints(i % 2 == 0 ? longPoints : shortPoints);
        // Stops the reader and joins it before checking, so any exception it caught is visible
        // here.
        Volatile.Write(ref done, true);
        render.Join();
        Assert.Null(failure);
    }
}

/// <summary>
/// Places a red 32×32 square on the left half of a 64×32 blue canvas, then reads the transformed
/// program frame as limited-range BT.709 NV12.
/// </summary>
public sealed class EngineProgramFrameTests
{
    [Fact]
    public void ProgramFrameIsCroppedScaledAndReadAsLimitedRangeBt709Nv12()
    {
        var shape = new SceneElement("left", ElementType.Rectangle, new Rect2D(0, 0, 32, 32), new GeometricProperties
        {
            StartX = 0, StartY = 0, EndX = 32, EndY = 32, ShapeKind = GeometricShapeKind.Rectangle,
            HasFill = true, FillR = 255, FillG = 0, FillB = 0, FillA = 255, ColorR = 255, ColorG = 0, ColorB = 0, ColorA = 255,
            Thickness = 0
        });
        var scene = new RecordingScene { BackgroundColor = new SceneBackgroundColor(0, 0, 255, 255) };
        scene.AddItem(1, new SceneItem(1) { Name = "left", CanvasRenderer = new GeometricCanvasRenderer(shape), Bounds = new RectF(0, 0, 32, 32), Visible = true, Opacity = 1 });
        using var compositor = new SkiaGpuCompositor(scene, 64, 32);
        // The left (red) half, 32x32, delivered at 16x16.
        compositor.ConfigureProgramFrameTransform(new CallaVia.Studio.Engine.Output.ProgramFrameTransform(16, 16, 0, 0, sourceWidth: 32, sourceHeight: 32));
        compositor.CompositeFrame();
        compositor.RetainProgramFrame();

        // NV12 at 16×16 holds 256 luma bytes followed by 8×8 interleaved U, V pairs (128 bytes),
        // for 384 bytes in total.
        var nv12 = new byte[16 * 16 * 3 / 2];
        Assert.True(compositor.TryReadProgramNv12(nv12));
        // Pure red in limited-range BT.709 gives luma 16 + 219 × 0.2126 ≈ 62.6, which rounds to
        // 63.
        Assert.All(nv12[..256], y => Assert.Equal(63, y));
        for (var i = 256; i < nv12.Length; i += 2)
        {
            // For red, Cb = 128 + 224 × (−0.2126 / 1.8556) ≈ 102.3, giving 102. Cr = 128 + 224 ×
            // 0.5 = 240, because (1 − 0.2126) / 1.5748 = 0.5. U comes before V in each pair.
            Assert.Equal(102, nv12[i]);
            Assert.Equal(240, nv12[i + 1]);
        }
    }
}
