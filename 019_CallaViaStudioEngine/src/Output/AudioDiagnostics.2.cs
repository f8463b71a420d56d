namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// How audio diagnostics placement was resolved; Unavailable means no data.
/// </summary>
internal enum AudioDiagnosticPlacementMode
{
    Unavailable,
    Authoritative,
    SequentialFallback
}

internal enum AudioDiagnosticsPublishedReadState
{
    NeverPublished,
    Available,
    Incoherent
}
