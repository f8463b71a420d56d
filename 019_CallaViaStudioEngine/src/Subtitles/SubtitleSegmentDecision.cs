/*
 * Whether a transcribed subtitle segment is dropped or passed on.
 */
namespace CallaVia.Studio.Engine.Subtitles;

public enum SubtitleSegmentDecision
{
    Drop,
    Pass
}
