/*
 * Splits dubbing into three awaitable steps: extracting a video's audio to WAV, time-stretching a
 * WAV by a tempo factor, and muxing according to a DubbingMuxRequest. Each step reports success as
 * a bool and accepts cancellation.
 */
namespace CallaVia.Studio.Engine.Interfaces;

public interface IDubAudioExtractor
{
    Task<bool> ExtractToWavAsync(string inputVideoPath, string outputWavPath, CancellationToken cancellationToken = default);
}

public interface IDubAudioTimeStretch
{
    Task<bool> StretchAsync(string inputWavPath, string outputWavPath, double tempo, CancellationToken cancellationToken = default);
}

public interface IDubbingMuxService
{
    Task<bool> MuxAsync(DubbingMuxRequest request, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
}
