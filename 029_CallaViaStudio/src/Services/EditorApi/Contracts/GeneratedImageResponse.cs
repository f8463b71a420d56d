/*
 * Immutable record describing one stored image by its ids, URL, file metadata, byte size and
 * expiry string.
 */
#pragma warning disable CS8618
namespace CallaVia.Studio.Services.EditorApi.Contracts;

public sealed record GeneratedImageResponse(
    string MediaAssetId,
    string StorageKey,
    string DownloadUrl,
    string FileName,
    string ContentType,
    long SizeBytes,
    string ExpiresAt);
