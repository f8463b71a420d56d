using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Subtitles.Registry;

namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// VadSegmented transcribes speech-bounded utterances; NativeStreaming takes continuous pushes.
/// </summary>
public enum TranscriberStreamingMode
{
    VadSegmented,
    NativeStreaming,
    Native = NativeStreaming
}

public interface IStreamingTranscriber : IAsyncDisposable
{
    TranscriberStreamingMode Mode { get; }

    Task StartAsync(
        SubtitleModelEntry entry,
        string language,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default);
    Task StopAsync();

    bool IsRunning { get; }
    SubtitleModelEntry? CurrentModel { get; }
    string? CurrentLanguage { get; }

    /// <summary>
    /// VAD path: offsetNs places the utterance on the session timeline so segment times come out
    /// absolute.
    /// </summary>
    Task<IReadOnlyList<SubtitleSegment>> TranscribeUtteranceAsync(
        ReadOnlyMemory<float> samples,
        long offsetNs,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Streaming path: may return partial segments as samples arrive.
    /// </summary>
    Task<IReadOnlyList<SubtitleSegment>> PushSamplesAsync(
        ReadOnlyMemory<float> samples,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Flushes buffered audio and returns the remaining segments when a stream ends.
    /// </summary>
    Task<IReadOnlyList<SubtitleSegment>> FinalizeAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Offline variant: decode and transcribe a mixed program wave in one call
    /// without touching this transcriber's live streaming session or offsets.
    /// Used by post-record passes so a second transcriber instance
    /// can run while live capture continues.
    /// </summary>
    Task<IReadOnlyList<SubtitleSegment>> TranscribeAsync(
        Stream waveStream,
        SubtitleModelEntry entry,
        string language,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default);
}
