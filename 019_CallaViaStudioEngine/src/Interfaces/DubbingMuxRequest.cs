/*
 * Paths and language tags for muxing dub audio into a source video; both languages default to
 * "und".
 */
namespace CallaVia.Studio.Engine.Interfaces;

public sealed record DubbingMuxRequest(
    string SourceVideoPath,
    string DubAudioPath,
    string OutputPath,
    string TargetLanguage = "und",
    string SourceLanguage = "und");
