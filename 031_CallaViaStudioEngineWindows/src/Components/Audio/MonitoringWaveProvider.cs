using System;
using System.Runtime.InteropServices;
using NAudio.Wave;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>
/// Adapts the engine's monitoring buffer to NAudio as 32-bit float stereo.
/// Any trailing bytes that do not form a whole frame are filled with silence.
/// </summary>
internal sealed class MonitoringWaveProvider : IWaveProvider
{
    private readonly MonitoringAudioBuffer _buffer;

    internal MonitoringWaveProvider(MonitoringAudioBuffer buffer, int sampleRate)
    {
        _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(byte[] buffer, int offset, int count)
    {
        const int floatBytes = sizeof(float) * 2;
        // Only whole stereo float frames are read from the buffer. For example, with count 20 and
        // 8-byte frames, 16 bytes are read and 4 are cleared to silence.
        int usable = count - count % floatBytes;
        var output = buffer.AsSpan(offset, count);
        _buffer.Read(MemoryMarshal.Cast<byte, float>(output[..usable]));
        output[usable..].Clear();
        // Always reports the full count, so the output device never sees the end of the stream.
        return count;
    }
}
