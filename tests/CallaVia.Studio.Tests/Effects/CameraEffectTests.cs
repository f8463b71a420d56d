/*
 * Checks how CameraEffectRegistry chooses a camera effect provider, and how
 * MaskComposite.OverColor mixes a frame with a fill colour through a per-pixel mask. A fake
 * provider returns a fixed id, priority and probe status, so automatic and named selection can be
 * compared. The compositing test pins managed arrays and passes their addresses, then checks the
 * destination bytes.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Effects;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Composite;
using CallaVia.Studio.Effects.Registry;
using Xunit;

namespace CallaVia.Studio.Tests.Effects;

public class CameraEffectTests
{
    /// <summary>
    /// Every answer comes from the constructor: the probe returns the given status with the id as
    /// its detail, and the stage passes frames through.
    /// </summary>
    private sealed class Provider(string id, int priority, CameraEffectStatus status) : ICameraEffectProvider
    {
        public string Name => id;
        public string Id => id;
        public int Priority => priority;
        public CameraEffectCapabilities Capabilities => CameraEffectCapabilities.BackgroundRemoval;
        public FrameSurfaceCapabilities AcceptedInputs => FrameSurfaceCapabilities.CpuNv12 | FrameSurfaceCapabilities.CpuBgra32;
        public CameraEffectStatus ProbeAvailability(out string detail)
        {
            detail = id;
            return status;
        }
        public ICameraEffectStage CreateStage() => new PassThroughStage();
    }

    [Fact]
    public void SelectsTheBestAvailableProviderUnderTheAppsNames()
    {
        var registry = new CameraEffectRegistry();
        // "maxine" has the higher priority but probes unavailable, while "onnx" has priority 1 and
        // is available.
        registry.Register(new Provider("maxine", 10, CameraEffectStatus.Unavailable));
        registry.Register(new Provider("onnx", 1, CameraEffectStatus.Available));

        // A null name asks for automatic choice, which skips the unavailable provider; naming
        // "maxine" gets no substitute and returns RequestedProviderUnavailable.
        var auto = registry.SelectProvider(CameraEffectCapabilities.BackgroundMask, null, FrameSurfaceCapabilities.Cpu);
        var maxine = registry.SelectProvider(CameraEffectCapabilities.BackgroundMask, "maxine", FrameSurfaceCapabilities.Cpu);

        Assert.True(auto.IsSelected);
        Assert.Equal("onnx", auto.Provider!.Id);
        Assert.False(maxine.IsSelected);
        Assert.Equal(CameraEffectProviderSelectionDiagnostic.RequestedProviderUnavailable, maxine.Diagnostic);
    }

    [Fact]
    public void OverColorKeepsForegroundAndFillsBackground()
    {
        // Two 4-byte pixels with alpha 0, and one mask byte per pixel: 255 for the first pixel and
        // 0 for the second.
        byte[] src = [10, 20, 30, 0, 10, 20, 30, 0];
        byte[] mask = [255, 0];
        var dst = new byte[8];
        // Pinning keeps the arrays from moving while their addresses are in use, and the finally
        // block releases them even if the call throws.
        var hs = GCHandle.Alloc(src, GCHandleType.Pinned);
        var hm = GCHandle.Alloc(mask, GCHandleType.Pinned);
        var hd = GCHandle.Alloc(dst, GCHandleType.Pinned);
        try
        {
            // The numbers after each pointer match one row's length in bytes, 8 and 2, followed by
            // a 2×1 size and the fill colour.
            MaskComposite.OverColor(hs.AddrOfPinnedObject(), 8, hm.AddrOfPinnedObject(), 2,
                hd.AddrOfPinnedObject(), 8, 2, 1, RgbaColor.Green);
        }
        finally
        {
            hs.Free();
            hm.Free();
            hd.Free();
        }

        // The masked-in pixel keeps 10,20,30 and gets alpha 255, and the masked-out one becomes
        // 0,255,0,255.
        Assert.Equal(new byte[] { 10, 20, 30, 255, 0, 255, 0, 255 }, dst);
    }
}
