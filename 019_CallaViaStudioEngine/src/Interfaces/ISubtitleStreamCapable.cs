/*
 * Lets an output toggle an embedded subtitle stream with language and title, then write text cues
 * timed in nanoseconds.
 */
namespace CallaVia.Studio.Engine.Interfaces;

public interface ISubtitleStreamCapable
{
    /// <summary>
    /// "und" is the ISO 639-2 code for an undetermined language.
    /// </summary>
    void SetSubtitleStreamEnabled(bool enabled, string language = "und", string title = "Subtitles");
    bool IsSubtitleStreamActive { get; }
    bool WriteSubtitleCue(string text, long startNs, long endNs);
}
