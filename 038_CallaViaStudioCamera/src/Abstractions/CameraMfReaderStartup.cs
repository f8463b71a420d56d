/*
 * Records a camera's first start as nullable stamps that stay null until set. It keeps full
 * records for only the first two read requests and sink callbacks, while counting all of them.
 * These types impose no order on the stamps.
 */
namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Owns stable first-start Media Foundation integration counters without exposing
/// raw device paths, callback arguments, PROPVARIANT contents, or service state.
/// </summary>
internal record struct CameraMfReaderStartup
{
    internal long? ReservationAcquiredQpc { get; set; }

    internal long? SessionCreatedQpc { get; set; }

    internal long? MediaFoundationStartedQpc { get; set; }

    internal long? SourceCreatedQpc { get; set; }

    internal long? ReaderCreatedQpc { get; set; }

    internal long? NativeTypeSelectedQpc { get; set; }

    internal long? OutputTypeSelectedQpc { get; set; }

    internal CameraMfReaderReadRequest? FirstReadRequest { get; set; }

    internal CameraMfReaderReadRequest? SecondReadRequest { get; set; }

    /// <summary>
    /// Read from FirstReadRequest, so these three stay null until it is set.
    /// </summary>
    internal long? FirstReadEntryQpc => FirstReadRequest?.EntryQpc;

    internal long? FirstReadReturnQpc => FirstReadRequest?.ReturnQpc;

    internal int? FirstReadHResult => FirstReadRequest?.HResult;

    internal long ReadRequests { get; set; }

    internal long ReadReturns { get; set; }

    /// <summary>
    /// Counts requests beyond the two traced slots. For example, 5 requests give 3, while 0 to 2
    /// requests give 0 because Math.Max clamps the negative difference.
    /// </summary>
    internal long ReadRequestTraceOverflows =>
        Math.Max(0, ReadRequests - 2);

    internal CameraMfReaderCallback? FirstCallback { get; set; }

    internal CameraMfReaderSinkCallback? FirstSinkCallback { get; set; }

    internal CameraMfReaderSinkCallback? SecondSinkCallback { get; set; }

    internal long SinkCallbacks { get; set; }

    /// <summary>
    /// Uses the same clamp as ReadRequestTraceOverflows, applied to sink callbacks.
    /// </summary>
    internal long SinkCallbackTraceOverflows =>
        Math.Max(0, SinkCallbacks - 2);

    internal long? FirstSampleQpc { get; set; }

    internal long? FirstValidatedQpc { get; set; }

    internal long? FirstPublishedQpc { get; set; }

    internal long? FlushRequestedQpc { get; set; }

    internal long? FlushReturnedQpc { get; set; }

    internal long? FlushAcknowledgedQpc { get; set; }

    internal long? NativeCleanupCompletedQpc { get; set; }

    internal long? ReservationReleasedQpc { get; set; }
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
    /// <summary>
    /// Any value here makes IsComplete false, whatever the other fields hold.
    /// </summary>
    internal int? ExtractionFailureHResult { get; init; }

    /// <summary>
    /// Needs a non-empty subtype and positive width, height and frame-rate parts, and null fails
    /// each pattern. Stride, colour fields and rotation are not checked.
    /// </summary>
    internal bool IsComplete => ExtractionFailureHResult is null &&
        Subtype is { } subtype && subtype != Guid.Empty &&
        Width is > 0 && Height is > 0 &&
        FpsNumerator is > 0 && FpsDenominator is > 0;
}
