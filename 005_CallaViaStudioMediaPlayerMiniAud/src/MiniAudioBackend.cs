/*
 * Provides one shared, process-wide audio backend on top of MiniAudioEx's AudioContext.
 * GetOrCreate builds it lazily using double-checked locking, and Initialize records the sample
 * rate and channel count before starting the context. CreateSource hands out player sources and
 * keeps each one in a bag so they can be torn down later. Update pumps the context. Dispose
 * disposes every tracked source, deinitializes the context and clears the shared instance so a
 * later GetOrCreate starts over.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using CallaVia.Studio.MediaPlayer.Interfaces;
using MiniAudioEx.Core.StandardAPI;

namespace CallaVia.Studio.MediaPlayer.MiniAudio;

public sealed class MiniAudioBackend : IAudioBackend
{
    private static MiniAudioBackend? _instance;
    private static readonly Lock _initLock = new();
    private readonly ConcurrentBag<MiniAudioPlayerSource> _sources = new();
    private bool _initialized;

    public int SampleRate { get; private set; } = 48000;
    public int Channels { get; private set; } = 2;

    private float _masterVolume = 1.0f;
    public float MasterVolume
    {
        get => _masterVolume;
        // Clamped to the 0 to 1 range, so 1.5 becomes 1 and -0.2 becomes 0.
        set => _masterVolume = Math.Clamp(value, 0f, 1f);
    }

    public static MiniAudioBackend GetOrCreate(int sampleRate = 48000, int channels = 2)
    {
        // This lock-free fast path returns the existing instance. Once an initialized instance
        // exists, the arguments are ignored, so the first caller's rate and channels win.
        if (_instance != null && _instance._initialized) return _instance;
        lock (_initLock)
        {
            // The check is repeated inside the lock so that two threads racing past the first test
            // create only one context.
            if (_instance != null && _instance._initialized) return _instance;
            _instance = new MiniAudioBackend();
            _instance.Initialize(sampleRate, channels);
            return _instance;
        }
    }

    private void Initialize(int sampleRate, int channels)
    {
        SampleRate = sampleRate;
        Channels = channels;
        AudioContext.Initialize((uint)sampleRate, (uint)channels, 0u, null);
        _initialized = true;
    }

    public IAudioSource CreateSource()
    {
        if (!_initialized) throw new InvalidOperationException("MiniAudioBackend not initialized");
        var source = new MiniAudioPlayerSource(this);
        _sources.Add(source);
        return source;
    }

    public void Update()
    {
        if (_initialized) AudioContext.Update();
    }

    public void Dispose()
    {
        if (!_initialized) return;
        foreach (var src in _sources)
            src.Dispose();
        AudioContext.Deinitialize();
        // Clearing both the flag and the static instance lets GetOrCreate build a fresh backend
        // afterward.
        _initialized = false;
        _instance = null;
    }
}
