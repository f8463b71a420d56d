/*
 * Output path, new subtitle codec and index, and Matroska fallback flags for a subtitle mux.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal sealed record SubtitleMuxPlan(
    string OutputPath,
    string NewSubtitleCodec,
    int NewSubtitleIndex,
    bool UsesMatroskaFallback,
    bool IsSpeculativeFallback);
