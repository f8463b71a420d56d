using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>
/// A UI value as diagnostics report it: its kind ("text", "number", "redacted", "opaque", …), the
/// safe payload when the kind has one, the runtime type name, and whether text was cut short.
/// </summary>
internal sealed record McpUiValue(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("value")] object? Value = null,
    [property: JsonPropertyName("typeName")] string? TypeName = null,
    [property: JsonPropertyName("truncated")] bool Truncated = false);
