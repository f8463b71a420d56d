namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Owns stable first-start Media Foundation integration counters without exposing
/// raw device paths, callback arguments, PROPVARIANT contents, or service state.
/// </summary>
internal readonly record struct CameraMfReaderStartup
{
    internal long? ReservationAcquiredQpc { get; init; }

    internal long? SessionCreatedQpc { get; init; }

    internal long? MediaFoundationStartedQpc { get; init; }

    internal long? SourceCreatedQpc { get; init; }

    internal long? ReaderCreatedQpc { get; init; }

    internal long? NativeTypeSelectedQpc { get; init; }

    internal long? OutputTypeSelectedQpc { get; init; }

    internal CameraMfReaderReadRequest? FirstReadRequest { get; init; }

    internal CameraMfReaderReadRequest? SecondReadRequest { get; init; }

    /// <summary>
    /// Null until a first read request is recorded.
    /// </summary>
    internal long? FirstReadEntryQpc => FirstReadRequest?.EntryQpc;

    internal long? FirstReadReturnQpc => FirstReadRequest?.ReturnQpc;

    internal int? FirstReadHResult => FirstReadRequest?.HResult;

    internal long ReadRequests { get; init; }

    internal long ReadReturns { get; init; }

    /// <summary>
    /// Only the first two read requests are kept in detail; each request after that counts as one
    /// overflow, so 5 requests give 3. Fewer than 2 requests clamp to 0, never negative.
    /// </summary>
    internal long ReadRequestTraceOverflows =>
        Math.Max(0, ReadRequests - 2);

    internal CameraMfReaderCallback? FirstCallback { get; init; }

    internal CameraMfReaderSinkCallback? FirstSinkCallback { get; init; }

    internal CameraMfReaderSinkCallback? SecondSinkCallback { get; init; }

    internal long SinkCallbacks { get; init; }

    /// <summary>
    /// Same rule as read requests: two sink callbacks are traced, and every further one counts
    /// here, so 2 or fewer give 0.
    /// </summary>
    internal long SinkCallbackTraceOverflows =>
        Math.Max(0, SinkCallbacks - 2);

    internal long? FirstSampleQpc { get; init; }

    internal long? FirstValidatedQpc { get; init; }

    internal long? FirstPublishedQpc { get; init; }

    internal long? FlushRequestedQpc { get; init; }

    internal long? FlushReturnedQpc { get; init; }

    internal long? FlushAcknowledgedQpc { get; init; }

    internal long? NativeCleanupCompletedQpc { get; init; }

    internal long? ReservationReleasedQpc { get; init; }
}

/// <summary>
/// Carries only non-sensitive media-type fields useful for startup diagnosis.
/// </summary>
internal readonly record struct CameraMfReaderMediaType(
    Guid? Subtype,
    uint? Width,
    uint? Height,
    uint? FpsNumerator,
    uint? FpsDenominator,
    int? Stride,
    uint? Matrix,
    uint? Range,
    uint? Primaries,
    uint? Transfer,
    uint? Rotation)
{
    internal int? ExtractionFailureHResult { get; init; }

    /// <summary>
    /// Complete needs extraction to have succeeded and a non-empty subtype, positive width and
    /// height, and a frame rate with both parts above zero. Stride, colour fields and rotation may
    /// stay null without making the type incomplete.
    /// </summary>
    internal bool IsComplete => ExtractionFailureHResult is null &&
        Subtype is { } subtype && subtype != Guid.Empty &&
        Width is > 0 && Height is > 0 &&
        FpsNumerator is > 0 && FpsDenominator is > 0;
}
