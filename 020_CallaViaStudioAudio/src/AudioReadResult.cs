namespace CallaVia.Studio.Audio;

/// <summary>Safe packet-boundary read result with the buffer position at which it ended.</summary>
public readonly record struct AudioReadResult(
    int InterleavedSampleCount,
    int PacketCount,
    AudioBufferPosition BufferPosition = default);
