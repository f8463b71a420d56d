/*
 * Holds interleaved float samples in one array, always keeping one slot empty so that equal read
 * and write positions mean empty rather than full. Write copies as much as fits, splitting into at
 * most two chunks around the wrap. Read copies what is available and fills the rest of the output
 * with zeros. Consumed and dropped samples are added to TotalSamplesRead, which the audio master
 * clock turns into playback time. Clear resets both positions and totals.
 */
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.MediaPlayer;

public sealed class AudioRingBuffer
{
    private readonly float[] _buffer;
    private readonly int _capacity;
    private volatile int _writePos;
    private volatile int _readPos;
    private long _totalSamplesWritten;
    /// <summary>
    /// Counts every sample consumed by Read or skipped by DropOldestToFit since the last Clear.
    /// </summary>
    private long _totalSamplesRead;

    public long TotalSamplesRead => Volatile.Read(in _totalSamplesRead);
    public int Available
    {
        get
        {
            var w = _writePos;
            var r = _readPos;
            // Wrapped case example: capacity 10, w = 2, r = 8 gives 10 - 8 + 2 = 4 samples
            // available.
            return w >= r ? w - r : _capacity - r + w;
        }
    }
    /// <summary>
    /// One slot is subtracted for the sentinel that separates full from empty.
    /// </summary>
    public int FreeSpace => _capacity - Available - 1;

    public AudioRingBuffer(double durationSeconds = 2.0, int sampleRate = 48000, int channels = 2)
    {
        // Example: 2.0 s × 48000 Hz × 2 channels = 192000 samples, plus the sentinel, gives 192001
        // elements.
        _capacity = (int)(durationSeconds * sampleRate * channels) + 1; // +1 sentinel
        _buffer = new float[_capacity];
    }

    /// <summary>按帧数与通道数构造：容量为 capacityFrames x channels + 1 哨兵。
    /// 两个参数都必须为正，且总容量不得超出 int 范围。</summary>
    public AudioRingBuffer(int capacityFrames, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacityFrames);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        // Keeps capacityFrames × channels + 1 within int range.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            capacityFrames,
            (int.MaxValue - 1) / channels,
            nameof(capacityFrames));

        _capacity = capacityFrames * channels + 1; // +1 哨兵容纳满缓冲状态
        _buffer = new float[_capacity];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Write(ReadOnlySpan<float> samples)
    {
        var free = FreeSpace;
        var toWrite = Math.Min(samples.Length, free);
        // A full buffer or empty input writes nothing; samples that don't fit are not stored, and
        // the return value shows how many were.
        if (toWrite <= 0) return 0;

        var wp = _writePos;
        // Example: capacity 10, wp = 8, toWrite = 5 puts 2 samples at indices 8–9 and 3 at 0–2,
        // leaving the write position at 3.
        var firstChunk = Math.Min(toWrite, _capacity - wp);
        samples[..firstChunk].CopyTo(_buffer.AsSpan(wp, firstChunk));
        if (toWrite > firstChunk)
            samples[firstChunk..toWrite].CopyTo(_buffer.AsSpan(0, toWrite - firstChunk));

        // The position is moved only after the data is copied, so Available never counts slots not
        // yet filled.
        _writePos = (wp + toWrite) % _capacity;
        Interlocked.Add(ref _totalSamplesWritten, toWrite);
        return toWrite;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Read(Span<float> output)
    {
        var avail = Available;
        var toRead = Math.Min(output.Length, avail);

        if (toRead > 0)
        {
            var rp = _readPos;
            var firstChunk = Math.Min(toRead, _capacity - rp);
            _buffer.AsSpan(rp, firstChunk).CopyTo(output[..firstChunk]);
            if (toRead > firstChunk)
                _buffer.AsSpan(0, toRead - firstChunk).CopyTo(output[firstChunk..toRead]);

            _readPos = (rp + toRead) % _capacity;
            Interlocked.Add(ref _totalSamplesRead, toRead);
        }

        // Zero-fill remainder (silence pad)
        if (toRead < output.Length)
            output[toRead..].Clear();

        // The count excludes the zero padding.
        return toRead;
    }

    /// <summary>将读指针快进，使缓冲区中剩余的样本数不超过 <paramref name="maxSamples"/>。
    /// 丢弃的样本计入 TotalSamplesRead。返回已丢弃的样本数。</summary>
    public int DropOldestToFit(int maxSamples)
    {
        // A negative limit is treated as zero, which drops everything queued.
        if (maxSamples < 0) maxSamples = 0;
        var w = _writePos;
        var r = _readPos;
        var avail = w >= r ? w - r : _capacity - r + w;
        // Example: 100 available with a limit of 40 drops 60.
        var drop = avail - maxSamples;
        if (drop <= 0) return 0;
        _readPos = (r + drop) % _capacity;
        // Dropped samples count as read, so the clock moves ahead as if they had played.
        Interlocked.Add(ref _totalSamplesRead, drop);
        return drop;
    }

    public void Clear()
    {
        _writePos = 0;
        _readPos = 0;
        // Zeroing the read total restarts clock time at the seek offset.
        Interlocked.Exchange(ref _totalSamplesRead, 0);
        Interlocked.Exchange(ref _totalSamplesWritten, 0);
    }
}
