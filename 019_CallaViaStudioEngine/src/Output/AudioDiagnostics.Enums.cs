/*
 * Enumerates how diagnostic audio was placed in time and whether published diagnostics could be
 * read; Actual and NotPublished are aliases.
 */
namespace CallaVia.Studio.Engine.Output;

internal enum AudioDiagnosticPlacementMode
{
    Unavailable,
    Authoritative,
    SequentialFallback,
    RejectedStaleTiming,
    NoClock,
    Actual = Authoritative
}

internal enum AudioDiagnosticsPublishedReadState
{
    NeverPublished,
    NotPublished = NeverPublished,
    Available,
    Incoherent
}
