/// <summary>
/// Abstraction of an audio output source for use by unified audio player.
/// </summary>
public interface IAudioSource : IDisposable
{
    int SourceId { get; }
    /// <summary>
    /// Takes decoded PCM blocks in play order.
    /// </summary>
    void EnqueueSamples(byte[] pcmData);
    void Play();
    void Pause();
    void Resume();
    void Stop();
    bool IsPlaying { get; }
    int QueuedBuffersCount { get; }
    int ProcessedBuffersCount { get; }
}
