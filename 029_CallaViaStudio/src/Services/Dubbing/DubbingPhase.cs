namespace CallaVia.Studio.Services.Dubbing;

/// <summary>Progress stage of the dubbing pipeline (direct-dub and translate-edit flows).</summary>
public enum DubbingPhase
{
    /// <summary>
    /// Values follow the pipeline order; RoundTrip is a diagnostic only and never gates the output.
    /// </summary>
    Transcript,
    Translate,
    Synthesize,
    Align,
    Mux,
    RoundTrip,
}
