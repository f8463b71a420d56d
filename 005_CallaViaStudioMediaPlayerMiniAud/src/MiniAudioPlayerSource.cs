/*
 * Wraps one MiniAudioEx AudioSource and fills its output on each audio callback by asking
 * ReadRequested subscribers for interleaved float samples. Play, Pause and Stop flip a flag the
 * callback reads; while it is off, or when no handler is attached, the callback writes silence
 * instead. Samples delivered to the device are summed atomically and read through
 * TotalSamplesConsumed.
 */
using System;
using System.Threading;
using CallaVia.Studio.MediaPlayer.Interfaces;
using MiniAudioEx.Core.StandardAPI;
using MiniAudioEx.Native;

namespace CallaVia.Studio.MediaPlayer.MiniAudio;

public sealed class MiniAudioPlayerSource : IAudioSource
{
    private AudioSource? _source;
    private bool _isPlaying;
    public float Volume
    {
        get => _source?.Volume ?? 1.0f;
        set { if (_source != null) _source.Volume = value; }
    }
    public bool IsMuted { get; set; }
    private long _totalSamplesConsumed;
    public long TotalSamplesConsumed => Volatile.Read(ref _totalSamplesConsumed);

    public event AudioReadDelegate? ReadRequested;

    internal MiniAudioPlayerSource(MiniAudioBackend backend)
    {
        _source = new AudioSource(16);
        _source.Read += OnMiniAudioRead;
    }

    private unsafe void OnMiniAudioRead(NativeArray<float> framesOut, ulong frameCount, int channels)
    {
        // Interleaved sample count: 512 frames in stereo gives 1024 floats.
        int totalSamples = (int)frameCount * channels;

        if (!_isPlaying || ReadRequested == null)
        {
            // 未播放或无回调时输出静音
            for (int i = 0; i < totalSamples && i < framesOut.Length; i++)
                framesOut[i] = 0f;
            return;
        }

        // The span points directly at the native buffer, so the handler writes output in place
        // without a copy.
        Span<float> span = new(framesOut.Pointer.ToPointer(), totalSamples);
        ReadRequested.Invoke(span, (int)frameCount, channels);
        // Muting after the handler lets the handler keep advancing its stream; only the output is
        // zeroed, and the samples still count.
        if (IsMuted) span.Clear();

        // 统计消耗的 samples
        Interlocked.Add(ref _totalSamplesConsumed, totalSamples);
    }

    public void Play()
    {
        _isPlaying = true;
        _source?.Play();
    }

    public void Pause()
    {
        // The native source keeps running, so callbacks continue with silence and the counter
        // stops growing until Play.
        _isPlaying = false;
    }

    public void Stop()
    {
        _isPlaying = false;
        _source?.Stop();
        _totalSamplesConsumed = 0;
    }

    public void Dispose()
    {
        _isPlaying = false;
        if (_source != null)
        {
            // The handler is detached before disposal so no callback reaches this object
            // afterward.
            _source.Read -= OnMiniAudioRead;
            _source.Dispose();
            _source = null;
        }
    }
}
