/*
 * Pairs a storage key with bounds, which pass to the base record.
 */
namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal sealed record JpresSvgRasterResult(
    string StorageKey,
    ElementBounds Bounds) : JpresSvgResult(Bounds);
