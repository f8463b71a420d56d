namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Point-in-time copy of one reader session's counters and last seen types; nullable fields stay
/// null when nothing was observed yet, such as no callback or no queried type.
/// </summary>
internal sealed record CameraMfReaderSnapshot(
    long SessionId,
    long? DecoderGeneration,
    long? TimelineEpoch,
    long TypeEpoch,
    CameraMfReaderCallback? LastCallback,
    CameraMfReaderMediaType? CurrentType,
    CameraMfReaderMediaType? NativeType,
    long Callbacks,
    long NormalCallbacks,
    long StreamTicks,
    long TypeFlags,
    long Errors,
    long EndOfStreams,
    long NullSamples,
    long UnknownFlags,
    long TypeObservations,
    long TypeBoundaries,
    long DiagnosticFailures,
    long ReadRequestFailures,
    long CoalescedEvents,
    long OverflowEvents,
    long OverflowObservations,
    IReadOnlyList<CameraMfReaderEvent> Events)
{
    /// <summary>
    /// Upper bound on the Events history; older entries are dropped or folded into the overflow and
    /// coalesced counters rather than growing the list.
    /// </summary>
    internal const int EventCapacity = 64;
    // These are actual callback values and actual queried current/native
    // types. The type epoch is independent of timeline epoch; the event
    // ring is bounded.
    internal const string MeasurementScope =
        "MF callback values and actual queried media types; diagnostic type epoch is independent of frame timeline; bounded history, no sample ownership or driver internals";

    /// <summary>
    /// Set through init after construction, so it sits outside positional equality and
    /// deconstruction.
    /// </summary>
    internal CameraMfReaderStartup Startup { get; init; }
}
