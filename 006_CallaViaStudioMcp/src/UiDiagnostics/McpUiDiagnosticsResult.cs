/*
 * Wraps a diagnostics reply as a JSON element, an error flag and optional PNG bytes, built through
 * two factories that share one serializer configuration.
 */
using System.Text.Json;

namespace CallaVia.Studio.Mcp.UiDiagnostics;

public sealed record McpUiDiagnosticsResult(JsonElement Data, bool IsError = false, byte[]? Png = null)
{
    /// <summary>
    /// Web defaults give camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions s_options = new(JsonSerializerDefaults.Web);

    public static McpUiDiagnosticsResult Success<T>(T value, byte[]? png = null)
    {
        // Serialized right away, so later changes to value don't reach the result.
        var element = JsonSerializer.SerializeToElement(value, s_options);
        return new McpUiDiagnosticsResult(element, Png: png);
    }

    public static McpUiDiagnosticsResult Error(string code, string message)
    {
        var element = JsonSerializer.SerializeToElement(new { error = new { code, message } }, s_options);
        // Error replies never carry PNG bytes.
        return new McpUiDiagnosticsResult(element, IsError: true);
    }
}
