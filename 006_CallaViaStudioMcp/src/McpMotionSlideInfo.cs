using System;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Mcp;

/// <summary>One entry of a <c>slideshow_list_slides</c> MCP result.</summary>
public sealed record McpMotionSlideInfo(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("elementCount")] int ElementCount);
