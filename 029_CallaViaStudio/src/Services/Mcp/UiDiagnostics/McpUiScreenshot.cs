using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>
/// Renders one live visual into a PNG at a bounded scale. The image is the framework's own render
/// of the node, not a copy of the presented screen.
/// </summary>
internal static class McpUiScreenshot
{
    private const int MaximumPixels = 4096;
    private static int s_nativeRegionSubscriptions;
    private static int s_geometrySubscriptions;

    /// <summary>Native region watches in flight; this host holds none between captures.</summary>
    internal static int ActiveNativeRegionSubscriptions => Volatile.Read(ref s_nativeRegionSubscriptions);

    /// <summary>Layout watches held while a capture waits for its render.</summary>
    internal static int ActiveGeometrySubscriptions => Volatile.Read(ref s_geometrySubscriptions);

    internal static async Task<McpUiDiagnosticsResult> CaptureAsync(Visual visual, string nodeId, string session, double scale, CancellationToken cancellationToken)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (!double.IsFinite(scale) || scale is < 0.1 or > 4)
            return McpUiDiagnosticsResult.Error("INVALID_UI_CAPTURE_SCALE", "Use a scale between 0.1 and 4.");
        Interlocked.Increment(ref s_geometrySubscriptions);
        try
        {
            // Lets a pending layout pass finish so the capture sees the node's current bounds.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render, cancellationToken);
            var size = visual.Bounds.Size;
            int width = (int)Math.Ceiling(size.Width * scale), height = (int)Math.Ceiling(size.Height * scale);
            if (width < 1 || height < 1)
                return McpUiDiagnosticsResult.Error("UI_CAPTURE_EMPTY", "The node has no visible size.");
            if (width > MaximumPixels || height > MaximumPixels)
                return McpUiDiagnosticsResult.Error("UI_CAPTURE_TOO_LARGE", "The capture exceeds 4096 pixels on a side; use a smaller scale.");
            cancellationToken.ThrowIfCancellationRequested();
            using var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96 * scale, 96 * scale));
            bitmap.Render(visual);
            using var png = new MemoryStream();
            bitmap.Save(png);
            return McpUiDiagnosticsResult.Success(new
            {
                nodeId,
                session,
                width,
                height,
                scale,
                bounds = new { width = size.Width, height = size.Height },
                source = "framework-render"
            }, png.ToArray());
        }
        finally
        {
            Interlocked.Decrement(ref s_geometrySubscriptions);
        }
    }
}
