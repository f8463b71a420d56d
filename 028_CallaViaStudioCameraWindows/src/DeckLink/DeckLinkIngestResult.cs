/*
 * Ingest outcomes, where Success is an alias of Published and both equal zero.
 */
namespace CallaVia.Studio.Camera.Windows.DeckLink;

internal enum DeckLinkIngestResult
{
    Published = 0,
    Rejected = 1,
    Dropped = 2,
    Success = Published,
}
