/*
 * Describes one UI diagnostics call as a JSON-bound record: an operation name plus optional
 * arguments, each bound to a fixed JSON key. The original arguments are positional constructor
 * parameters, and System.Text.Json supplies their declared defaults when a key is missing. Later
 * arguments are init-only properties, whose initializers fill the same role. The record only
 * carries values and checks no ranges or combinations.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Mcp.UiDiagnostics;

/// <summary>
/// For example, a body holding only "operation" deserializes with Tree "visual", Depth 3, Limit
/// 100, Offset 0, Scale 1, MaximumAssetBytes 65,536 and RefreshAssetIds false.
/// </summary>
public sealed record McpUiDiagnosticsRequest(
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("nodeId")] string? NodeId = null,
    [property: JsonPropertyName("tree")] string Tree = "visual",
    [property: JsonPropertyName("depth")] int Depth = 3,
    [property: JsonPropertyName("limit")] int Limit = 100,
    [property: JsonPropertyName("offset")] int Offset = 0,
    [property: JsonPropertyName("filter")] string? Filter = null,
    [property: JsonPropertyName("property")] string? Property = null,
    [property: JsonPropertyName("owner")] string? Owner = null,
    [property: JsonPropertyName("valueJson")] string? ValueJson = null,
    [property: JsonPropertyName("mode")] string? Mode = null,
    [property: JsonPropertyName("scale")] double Scale = 1,
    [property: JsonPropertyName("controlSession")] string? ControlSession = null,
    [property: JsonPropertyName("operationId")] string? OperationId = null,
    [property: JsonPropertyName("argument")] string? Argument = null,
    [property: JsonPropertyName("assetId")] string? AssetId = null,
    [property: JsonPropertyName("maximumAssetBytes")] int MaximumAssetBytes = 65_536,
    [property: JsonPropertyName("refreshAssetIds")] bool RefreshAssetIds = false,
    [property: JsonPropertyName("resourceKey")] string? ResourceKey = null,
    [property: JsonPropertyName("watchId")] string? WatchId = null,
    [property: JsonPropertyName("afterSequence")] long AfterSequence = 0)
{
    [JsonPropertyName("captureId")]
    public string? CaptureId { get; init; }

    /// <summary>
    /// Nullable, so an omitted revision stays null and can be told apart from an explicit 0.
    /// </summary>
    [JsonPropertyName("expectedRevision")]
    public long? ExpectedRevision { get; init; }

    [JsonPropertyName("logEpoch")]
    public string? LogEpoch { get; init; }

    [JsonPropertyName("textEpoch")]
    public string? TextEpoch { get; init; }

    [JsonPropertyName("logFileId")]
    public string? LogFileId { get; init; }

    /// <summary>
    /// Not nullable, unlike LogFileId, so an omitted offset reads as 0.
    /// </summary>
    [JsonPropertyName("logByteOffset")]
    public long LogByteOffset { get; init; }

    /// <summary>
    /// When the key is absent the setter never runs, so initializers like this 16,384 and the later
    /// 1000 ms survive deserialization.
    /// </summary>
    [JsonPropertyName("maximumLogTextCharacters")]
    public int MaximumLogTextCharacters { get; init; } = 16_384;

    /// <summary>
    /// An omitted process id stays null.
    /// </summary>
    [JsonPropertyName("targetProcessId")]
    public int? TargetProcessId { get; init; }

    [JsonPropertyName("expectedCreationTimeUtcTicks")]
    public string? ExpectedCreationTimeUtcTicks { get; init; }

    [JsonPropertyName("captureDurationMs")]
    public int CaptureDurationMs { get; init; } = 1000;

    [JsonPropertyName("includeNativeGeometry")]
    public bool IncludeNativeGeometry { get; init; }
}
