/*
 * Calls static helpers of D3D11CompositorDevice directly, so no Direct3D device is created. Each
 * clip is a unit-square path that a ClipTransform scales in x by a width fraction and shifts by an
 * offset, both relative to the element.
 */
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Windows.Components;
using SkiaSharp;
using Xunit;

namespace CallaVia.Studio.Tests.EngineWindows;

/// <summary>The compositor's device-independent rules: readback classification and element clip budgets.</summary>
public sealed class D3D11CompositorDeviceTests
{
    private const string UnitSquare =
        """{"fillRule":"nonzero","commands":[{"op":"move","points":[0,0]},{"op":"line","points":[1,0]},{"op":"line","points":[1,1]},{"op":"line","points":[0,1]},{"op":"close","points":[]}]}""";

    /// <summary>
    /// HRESULTs are negative as signed ints, hence the unchecked casts in the InlineData arguments.
    /// </summary>
    [Theory]
    [InlineData(0, Nv12ReadbackStatus.Success)]
    [InlineData(unchecked((int)0x887A000A), Nv12ReadbackStatus.NotReady)]
    [InlineData(unchecked((int)0x887A0005), Nv12ReadbackStatus.DeviceUnavailable)]
    [InlineData(unchecked((int)0x887A0006), Nv12ReadbackStatus.DeviceUnavailable)]
    [InlineData(unchecked((int)0x80004005), Nv12ReadbackStatus.FaultedFrame)]
    public void ReadbackMapResultSeparatesBusyLostDeviceAndFaultedFrame(int hresult, Nv12ReadbackStatus expected)
    {
        Assert.Equal(expected, D3D11CompositorDevice.ClassifyNv12ReadbackMapHResult(hresult));
    }

    [Fact]
    public void ClipBoundsCoverTheClippedPartOutsetByOnePixel()
    {
        // The square scaled to width 0.5 covers the element's left half.
        var leftHalf = new ElementClipChain([Clip(0.5, 0)]);

        var bounds = D3D11CompositorDevice.ComputeClipPixelBounds(
            leftHalf, new Rect2D(100, 100, 200, 100), new Point2D(0.5, 0.5), 0, 1920, 1080);

        // For the 200×100 element at (100,100), the left half spans x 100–200 and y 100–200; a
        // one-pixel outset on each side gives (99, 99, 201, 201).
        Assert.Equal(new SKRectI(99, 99, 201, 201), bounds);
    }

    [Fact]
    public void DisjointClipsGiveEmptyBounds()
    {
        // The clips cover 0–0.25 and 0.75–1 of the width, so their intersection is empty.
        var disjoint = new ElementClipChain([Clip(0.25, 0), Clip(0.25, 0.75)]);

        var bounds = D3D11CompositorDevice.ComputeClipPixelBounds(
            disjoint, new Rect2D(100, 100, 200, 100), new Point2D(0.5, 0.5), 0, 1920, 1080);

        Assert.Equal(SKRectI.Empty, bounds);
    }

    [Fact]
    public void ClipSurfaceBudgetRetiresOnRetainedPressureAndRejectsOversizedSurfaces()
    {
        // Zero retained pressure needs no retirement, while half of long.MaxValue forces it.
        Assert.False(D3D11CompositorDevice.RequiresClipSurfaceRetirement(0, 256, 256, 4));
        Assert.True(D3D11CompositorDevice.RequiresClipSurfaceRetirement(long.MaxValue / 2, 256, 256, 4));
        // A 65536×65536 logical surface is refused outright.
        Assert.Throws<InvalidOperationException>(() =>
            D3D11CompositorDevice.ValidateClipLogicalSurface(65536, 65536, 8));
    }

    private static ElementClip Clip(double width, double offsetX) =>
        new(VectorPathData.Parse(UnitSquare), new ClipTransform(width, 0, 0, 1, offsetX, 0));
}
