using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>
/// The resources a node (or the application) declares itself: keys in ordinal order, paged, each
/// with its value in the safe encoding; merged dictionaries and theme dictionaries are counted,
/// not walked (resolve_resource follows the full lookup).
/// </summary>
internal static class McpUiResourceInspector
{
    internal static McpUiDiagnosticsResult List(AvaloniaObject node, McpUiDiagnosticsRequest request, CancellationToken cancellationToken, Application? application)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (request.Offset < 0 || request.Limit is < 1 or > 200)
            return McpUiDiagnosticsResult.Error("INVALID_UI_QUERY", "Use a non-negative offset and a limit between 1 and 200.");
        IResourceDictionary? resources = node switch
        {
            StyledElement element => element.Resources,
            Application app => app.Resources,
            _ => null
        };
        if (resources is null)
            return McpUiDiagnosticsResult.Error("UI_RESOURCES_UNAVAILABLE", "The node holds no resources.");
        var entries = new List<(string Sort, object Key, object? Value)>();
        foreach (var key in resources.Keys)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string text = key?.ToString() ?? "";
            if (request.Filter is { Length: > 0 } filter && !text.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
            resources.TryGetResource(key!, null, out var value);
            entries.Add((text, key!, value));
        }
        entries.Sort((left, right) => string.CompareOrdinal(left.Sort, right.Sort));
        return McpUiDiagnosticsResult.Success(new
        {
            owner = McpUiSafeValue.TypeName(node.GetType()),
            isApplication = ReferenceEquals(node, application),
            total = entries.Count,
            offset = request.Offset,
            limit = request.Limit,
            resources = entries.Skip(request.Offset).Take(request.Limit).Select(entry => new
            {
                key = McpUiSafeValue.ResourceKey(entry.Key),
                value = McpUiSafeValue.Encode(entry.Value)
            }).ToArray(),
            mergedDictionaries = resources.MergedDictionaries.Count,
            themeDictionaries = resources.ThemeDictionaries.Count
        });
    }
}
