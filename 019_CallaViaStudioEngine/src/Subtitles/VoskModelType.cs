/*
 * Vosk model choices by size and language, Russian or English.
 */
namespace CallaVia.Studio.Engine.Subtitles;

public enum VoskModelType
{
    SmallRu,
    BigRu,
    SmallEn,
    BigEn
}
