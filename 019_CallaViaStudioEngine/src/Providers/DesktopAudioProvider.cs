/*
 * Stores interleaved float samples in a fixed ring. The writer copies samples in and advances
 * _writePos, and the reader copies out what lies between _readPos and _writePos and advances
 * _readPos. Each position is published with Volatile reads and writes. Flush drops unread samples
 * by moving the read position to the write position.
 */
using System;
using CallaVia.Studio.Audio;
namespace CallaVia.Studio.Engine.Providers;
public sealed class DesktopAudioProvider : IAudioProvider
{
    private readonly float[] _ringBuffer;
    private int _writePos, _readPos;
    private readonly int _capacity;
    private volatile bool _active;
    public bool IsActive => _active;
    public DesktopAudioProvider(int sampleRate = 48000, int channels = 2, double bufferSeconds = 2.0)
    {
        // With the defaults this is 48000 × 2 × 2.0 = 192000 floats.
        _capacity = (int)(sampleRate * channels * bufferSeconds);
        _ringBuffer = new float[_capacity];
    }
    public void WriteSamples(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0) return;
        _active = true;
        var writePos = System.Threading.Volatile.Read(ref _writePos);
        for (int i = 0; i < samples.Length; i++) { _ringBuffer[writePos] = samples[i]; writePos = (writePos + 1) % _capacity; }
        System.Threading.Volatile.Write(ref _writePos, writePos);
    }
    public void Flush() { System.Threading.Volatile.Write(ref _readPos, System.Threading.Volatile.Read(ref _writePos)); }
    public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
    {
        var rp = System.Threading.Volatile.Read(ref _readPos);
        var wp = System.Threading.Volatile.Read(ref _writePos);
        // Wrapped case example: capacity 10, rp 8, wp 3 gives 10 − 8 + 3 = 5 samples; equal
        // positions give 0.
        int available = wp >= rp ? wp - rp : _capacity - rp + wp;
        int toRead = Math.Min(available, buffer.Length);
        if (toRead == 0) return 0;
        for (int i = 0; i < toRead; i++) { buffer[i] = _ringBuffer[rp]; rp = (rp + 1) % _capacity; }
        System.Threading.Volatile.Write(ref _readPos, rp);
        return toRead;
    }
}
