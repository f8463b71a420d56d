/*
 * Reasons a recording output completion is rejected: invalid ids or paths, a missing or mismatched
 * runtime session, or colliding source, target and audio paths.
 */
namespace CallaVia.Studio.Engine.Output;

internal enum RecordingOutputCompletionFailure
{
    InvalidOutputId,
    InvalidArtifactPath,
    RuntimeSessionMissing,
    OutputIdMismatch,
    OutputKindMismatch,
    RuntimeLifecycleMismatch,
    SourcePathMismatch,
    TargetPathMatchesSource,
    SeparateAudioPathMatchesVideo,
    TargetPathMatchesSeparateAudio
}
