/*
 * Creates a streaming transcriber for a selected subtitle model entry.
 */
namespace CallaVia.Studio.Engine.Subtitles.Registry;

public interface ITranscriberFactory
{
    IStreamingTranscriber Create(SubtitleModelEntry entry);
}
