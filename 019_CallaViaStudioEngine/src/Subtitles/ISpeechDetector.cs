/*
 * Scores speech in sample frames of FrameSize samples and can be reset.
 */
namespace CallaVia.Studio.Engine.Subtitles;

public interface ISpeechDetector : IDisposable
{
    int FrameSize { get; }

    float DetectSpeech(ReadOnlySpan<float> frame);

    void Reset();
}
