namespace CallaVia.Studio.Services.Dubbing;

/// <summary>Where the dubbing pipeline's original transcript came from.</summary>
public enum DubTranscriptSource
{
    /// <summary>
    /// SrtSidecar is tried first; ReAsr is used only when no sidecar is usable.
    /// </summary>
    SrtSidecar,
    ReAsr,
}
