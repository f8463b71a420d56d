namespace CallaVia.Studio.VCamSource.Protocol;

/// <summary>
/// Per-frame record published beside the pixels: producer session, frame counter, the source
/// generation and timestamp, the transport generation and an optional program span.
/// </summary>
public readonly record struct VCamFrameMetadata
{
    public VCamFrameMetadata(
        Guid sessionId,
        ulong frameCounter,
        long sourceGeneration,
        long timestampNs,
        ulong transportGeneration,
        VCamProgramFrameSpan? programSpan = null)
    {
        SessionId = sessionId;
        FrameCounter = frameCounter;
        SourceGeneration = sourceGeneration;
        TimestampNs = timestampNs;
        TransportGeneration = transportGeneration;
        ProgramSpan = programSpan;
        Validate();
    }

    public Guid SessionId { get; }
    public ulong FrameCounter { get; }
    public long SourceGeneration { get; }
    public long TimestampNs { get; }
    public ulong TransportGeneration { get; }
    public VCamProgramFrameSpan? ProgramSpan { get; }

    internal void Validate()
    {
        if (SessionId == Guid.Empty)
            throw new ArgumentException("Frame metadata requires a producer session.", nameof(SessionId));
        // Counters and transport generations start at 1, so zero marks a record never written.
        ArgumentOutOfRangeException.ThrowIfZero(FrameCounter);
        ArgumentOutOfRangeException.ThrowIfZero(TransportGeneration);
        ArgumentOutOfRangeException.ThrowIfNegative(SourceGeneration);
        ArgumentOutOfRangeException.ThrowIfNegative(TimestampNs);
        ProgramSpan?.Validate();
    }
}
