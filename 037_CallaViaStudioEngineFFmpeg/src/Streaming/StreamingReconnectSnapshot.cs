/*
 * Immutable view of reconnect state, attempt and completion counts, minimum input generation and
 * first video PTS.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Streaming;

internal readonly record struct StreamingReconnectSnapshot(
    bool Reconnecting,
    int Attempts,
    long CompletedReconnects,
    long MinimumInputGeneration,
    long FirstVideoPts);
