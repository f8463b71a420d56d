using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine;

/// <summary>
/// One publishing/recording output attached to the shared program graph.
/// </summary>
public sealed class OutputSession
{
    /// <summary>
    /// Settable only inside the assembly, through RecordingCompletion.
    /// </summary>
    private RecordingOutputCompletion? _recordingCompletion;

    /// <summary>
    /// Id and Kind are fixed for the session's lifetime; everything else is set after construction.
    /// </summary>
    public OutputSession(int id, OutputSessionKind kind)
    {
        Id = id;
        Kind = kind;
    }

    public int Id { get; }

    public OutputSessionKind Kind { get; }

    /// <summary>
    /// Per-session engine output id.
    /// </summary>
    public int EngineOutputId { get; set; }

    /// <summary>True for the primary session.</summary>
    public bool IsPrimary { get; set; }

    /// <summary>
    /// Recording source for this session.
    /// </summary>
    public RecordingSource? Source { get; set; }

    /// <summary>File path on disk for recording sessions; null otherwise.</summary>
    public string? OutputPath { get; set; }

    /// <summary>Staging path of the file awaiting post-recording remux.</summary>
    public string? PendingRemuxMkvPath { get; set; }

    /// <summary>
    /// Completion captured for the recording stop event, used to read the
    /// post-finalize path/size/error values; <c>null</c> when the session has
    /// no recording engine.
    /// </summary>
    internal RecordingOutputCompletion? RecordingCompletion
    {
        get => _recordingCompletion;
        set => _recordingCompletion = value;
    }

    /// <summary>Configuration requested for this session.</summary>
    public RecorderSettings RecorderSettings { get; set; } = null!;

    /// <summary>Live stream endpoint (streaming sessions only).</summary>
    public string? StreamUrl { get; set; }

    /// <summary>UI-facing summary for the output dock.</summary>
    public string? DisplayName { get; set; }
}
