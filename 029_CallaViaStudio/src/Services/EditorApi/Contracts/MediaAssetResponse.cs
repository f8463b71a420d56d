/*
 * Immutable positional records that carry media assets, paged lists, download links, library
 * additions and stock image search results; they hold data only and compare by value.
 */
namespace CallaVia.Studio.Services.EditorApi.Contracts;

/// <summary>
/// CreatedAt is kept as a string, so callers must parse any date themselves.
/// </summary>
public sealed record MediaAssetResponse(
    string Id,
    string FileName,
    string ContentType,
    long SizeBytes,
    string StorageKey,
    string DownloadUrl,
    string CreatedAt);

public sealed record EditorPagedList<T>(
    IReadOnlyList<T> Items,
    int TotalCount,
    int Page,
    int PageSize);

public sealed record DownloadUrlResponse(
    string DownloadUrl,
    string ExpiresAt);

/// <summary>
/// ContentType may be left out and then is null.
/// </summary>
public sealed record AddToLibraryRequest(
    string OrganizationId,
    string StorageKey,
    string? ContentType = null);

public sealed record StockImageResult(
    string Provider,
    string ExternalId,
    string Url,
    string ThumbnailUrl,
    string Photographer,
    string Alt,
    string ExternalPageUrl,
    int Width,
    int Height);

public sealed record StockSearchResponse(
    string Provider,
    string Query,
    IReadOnlyList<StockImageResult> Items);
