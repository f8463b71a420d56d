using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>
/// Cached layout of one node, and hit tests at a local point. Layout is read as Avalonia cached it
/// (no pass is forced); native window geometry is a Windows-only query and is reported as
/// unsupported elsewhere.
/// </summary>
internal static class McpUiGeometryReader
{
    internal static McpUiDiagnosticsResult GetLayout(AvaloniaObject node, bool includeNativeGeometry)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (node is not Visual visual)
            return McpUiDiagnosticsResult.Error("UI_LAYOUT_UNAVAILABLE", "The node is not a visual element.");
        var layoutable = visual as Layoutable;
        var root = TopLevel.GetTopLevel(visual);
        return McpUiDiagnosticsResult.Success(new
        {
            bounds = Rect(visual.Bounds),
            desiredSize = layoutable is null ? null : new { width = Finite(layoutable.DesiredSize.Width), height = Finite(layoutable.DesiredSize.Height) },
            isMeasureValid = layoutable?.IsMeasureValid,
            isArrangeValid = layoutable?.IsArrangeValid,
            isVisible = visual.IsVisible,
            isEffectivelyVisible = visual.IsEffectivelyVisible,
            renderScaling = root?.RenderScaling,
            attachedToVisualTree = root is not null,
            nativeGeometry = includeNativeGeometry
                ? new { supported = false, reason = OperatingSystem.IsWindows() ? "native window geometry is not read by this host" : "native window geometry is read on Windows only" }
                : null
        });
    }

    /// <summary>
    /// The argument is {"x":…, "y":…, "enabledElementsOnly":…} in the node's local DIPs.
    /// </summary>
    internal static Task<McpUiDiagnosticsResult> HitTestAsync(AvaloniaObject node, string valueJson, Func<AvaloniaObject, string?> nodeId, CancellationToken cancellationToken)
    {
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        if (node is not Visual visual || TopLevel.GetTopLevel(visual) is not Visual root)
            return Task.FromResult(McpUiDiagnosticsResult.Error("UI_HIT_TEST_UNAVAILABLE", "The node is not attached to a visual tree."));
        double x, y;
        bool enabledOnly;
        try
        {
            using var document = JsonDocument.Parse(valueJson);
            x = document.RootElement.GetProperty("x").GetDouble();
            y = document.RootElement.GetProperty("y").GetDouble();
            enabledOnly = !document.RootElement.TryGetProperty("enabledElementsOnly", out var flag) || flag.GetBoolean();
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Task.FromResult(McpUiDiagnosticsResult.Error("INVALID_UI_POINT", "Use finite local point coordinates."));
        }
        if (!double.IsFinite(x) || !double.IsFinite(y))
            return Task.FromResult(McpUiDiagnosticsResult.Error("INVALID_UI_POINT", "Use finite local point coordinates."));
        if (visual.TranslatePoint(new Point(x, y), root) is not { } rootPoint)
            return Task.FromResult(McpUiDiagnosticsResult.Error("UI_HIT_TEST_UNAVAILABLE", "The point cannot be mapped to the window."));
        IInputElement? hit = root is IInputElement input ? input.InputHitTest(rootPoint, enabledOnly) : null;
        var element = hit as AvaloniaObject;
        return Task.FromResult(McpUiDiagnosticsResult.Success(new
        {
            hit = element is not null,
            nodeId = element is null ? null : nodeId(element),
            type = element is null ? null : McpUiSafeValue.TypeName(element.GetType()),
            rootPoint = new { x = rootPoint.X, y = rootPoint.Y },
            enabledElementsOnly = enabledOnly
        }));
    }

    private static object Rect(Rect rect) => new { x = Finite(rect.X), y = Finite(rect.Y), width = Finite(rect.Width), height = Finite(rect.Height) };

    private static double? Finite(double value) => double.IsFinite(value) ? value : null;
}
