namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// The AAC timing flag is an init-only property that defaults to false, so plain recording remux
/// keeps its existing sample timing unless a caller opts in.
/// </summary>
public readonly record struct MediaRemuxOptions(bool DeleteSourceOnSuccess)
{
    /// <summary>
    /// Rebuild AAC TimeToSampleBox as continuous 1024-frame presentation deltas.
    /// Used only for web-safe delivery output, not recording remux.
    /// </summary>
    public bool UseAacPresentationTiming { get; init; }
}
