/*
 * Speech recognition engine families available for subtitle generation.
 */
namespace CallaVia.Studio.Engine.Subtitles;

public enum SubtitleEngine
{
    Whisper,
    Vosk,
    GigaAm,
    SherpaOnnx,
    MoonshineStreaming
}
