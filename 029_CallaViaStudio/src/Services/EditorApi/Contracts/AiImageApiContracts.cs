/*
 * Immutable positional records carrying an AI image-variant generation request and each returned
 * variant preview.
 */
namespace CallaVia.Studio.Services.EditorApi.Contracts;

/// <summary>
/// Count is the only optional member; omitting it passes null.
/// </summary>
public sealed record GenerateVariantsRequest(
    string OrganizationId,
    string Prompt,
    string RequestFingerprint,
    string Size,
    int? Count = null);

public sealed record AiImageVariantPreview(
    string TempStorageKey,
    string PreviewUrl,
    string FileName,
    string ContentType,
    long SizeBytes,
    string ExpiresAt);
