/*
 * JSON-serializable records describe motion edits on a document: a context snapshot listing slides
 * with a token and revision, apply and patch requests carrying an expected revision and
 * idempotency key, an apply result, and a PNG preview. Wire names are fixed camelCase through
 * attributes rather than naming policy.
 */
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Slides.Motion;

namespace CallaVia.Studio.Mcp;

public sealed record McpMotionContext(
    [property: JsonPropertyName("documentToken")] string DocumentToken,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("activeSlideId")] Guid? ActiveSlideId,
    [property: JsonPropertyName("slides")] IReadOnlyList<McpMotionSlideInfo> Slides);

public sealed record McpMotionApplyRequest(
    [property: JsonPropertyName("documentToken")] string DocumentToken,
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("specJson")] string SpecJson)
{
    /// <summary>
    /// Declared outside the positional parameters so callers may omit it with an object
    /// initializer, leaving it null.
    /// </summary>
    [JsonPropertyName("compositionToken")]
    public string? CompositionToken { get; init; }
}

public sealed record McpMotionApplyResult(
    [property: JsonPropertyName("applied")] bool Applied,
    [property: JsonPropertyName("replayed")] bool Replayed,
    [property: JsonPropertyName("documentToken")] string DocumentToken,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("slideIds")] IReadOnlyList<Guid> SlideIds,
    [property: JsonPropertyName("findings")] IReadOnlyList<MotionFinding> Findings)
{
    /// <summary>
    /// Defaults to the constructor's Applied value, so Applied true gives Changed true unless an
    /// initializer overrides it, such as Changed = false.
    /// </summary>
    [JsonPropertyName("changed")]
    public bool Changed { get; init; } = Applied;
}

public sealed record McpMotionPatchRequest(
    [property: JsonPropertyName("documentToken")] string DocumentToken,
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("slideId")] Guid SlideId,
    [property: JsonPropertyName("patchJson")] string PatchJson);

/// <summary>
/// Without name attributes these properties serialize under default naming, and System.Text.Json
/// writes the byte array as a base64 string.
/// </summary>
public sealed record McpMotionPreviewResult(
    byte[] Png,
    McpMotionInspection Inspection);
