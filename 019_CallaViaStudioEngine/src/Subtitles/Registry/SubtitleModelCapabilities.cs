/*
 * Bit flags describing a subtitle model; values combine, so Multilingual | WordTimestamps equals
 * 3.
 */
namespace CallaVia.Studio.Engine.Subtitles.Registry;

[Flags]
public enum SubtitleModelCapabilities
{
    None = 0,
    Multilingual = 1 << 0,
    WordTimestamps = 1 << 1,
    PunctuationCapitalization = 1 << 2,
    GpuAccelerated = 1 << 3,
    OfflineOnly = 1 << 4,
    Managed = 1 << 5
}
