/*
 * Creates local-only streaming transcribers for a given model entry.
 */
namespace CallaVia.Studio.Engine.Subtitles.Registry;

public interface ILocalOnlyTranscriberFactory
{
    IStreamingTranscriber CreateLocalOnly(SubtitleModelEntry entry);
}
