namespace CallaVia.Studio.Services;

/// <summary>Selects which compositor output a recording adapter consumes.</summary>
internal enum RecordingOutputAudience
{
    /// <summary>
    /// Each value selects one compositor output for the recording adapter.
    /// </summary>
    Primary, Graph, Mini, Agent
}
