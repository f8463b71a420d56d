/*
 * Mutable value describing one reader event by kind and session, with optional callback, media
 * types, failure code, epochs and counts.
 */
namespace CallaVia.Studio.Camera.Abstractions;

internal record struct CameraMfReaderEvent(
    CameraMfReaderEventKind Kind, long SessionId, long? DecoderGeneration, long? TimelineEpoch,
    long TypeEpoch, CameraMfReaderCallback? Callback, CameraMfReaderMediaType? CurrentType,
    CameraMfReaderMediaType? NativeType, int? FailureHResult, long Count, long FirstQpc, long LastQpc);
