using System.Text.Json.Serialization;

namespace CallaVia.Studio.Mcp;

/// <summary>MCP-visible asset metadata contract. Never includes paths, ACLs, or object keys.</summary>
public sealed record McpAssetInfo(
    [property: JsonPropertyName("assetRef")] string AssetRef,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("mimeType")] string MimeType,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("encodedBytes")] int EncodedBytes,
    [property: JsonPropertyName("sourceKind")] string SourceKind,
    [property: JsonPropertyName("attribution")] string Attribution,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);
