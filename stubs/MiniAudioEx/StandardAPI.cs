// Stand-in for the MiniAudioEx audio library (not served here): there is no audio device, so the context never initialises.
using MiniAudioEx.Native;

namespace MiniAudioEx.Core.StandardAPI;

public delegate void AudioReadEvent(NativeArray<float> framesOut, ulong frameCount, int channels);

public static class AudioContext
{
    public static bool IsInitialized { get; private set; }

    /// <summary>
    /// Initialize always throws, so IsInitialized stays false and every AudioSource constructor
    /// throws; MiniAudioEx opens a playback device here instead.
    /// </summary>
    public static void Initialize(uint sampleRate, uint channels, uint periodSizeInFrames = 0, object? deviceInfo = null) =>
        throw new InvalidOperationException("No audio playback device: audio output is not supported in this build.");

    public static void Update()
    {
        if (!IsInitialized) throw new InvalidOperationException("The audio context is not initialised.");
    }

    public static void Deinitialize() => IsInitialized = false;
}

public sealed class AudioSource : IDisposable
{
    public AudioSource(int maxQueuedBuffers)
    {
        if (!AudioContext.IsInitialized) throw new InvalidOperationException("The audio context is not initialised.");
    }

    public float Volume { get; set; } = 1f;
    public event AudioReadEvent? Read;

    public void Play() => throw new InvalidOperationException("The audio context is not initialised.");
    public void Stop() { }
    public void Dispose() => Read = null;
}
