namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Audio encoder contract. `EncodeFrame` / `Flush` are Capture-thread only;
/// `TryGetPacket` is consumed by the dedicated Muxer thread; cross-thread
/// hand-off flows through `ConcurrentQueue` on the concrete implementation.
/// </summary>
public interface IAudioEncoder : IDisposable
{
    /// <summary>
    /// Starts AAC encoding.
    /// </summary>
    void Initialize(EncoderConfig config);

    /// <summary>
    /// Capture thread only.
    /// </summary>
    void EncodeFrame(ReadOnlySpan<float> samples, long ptsNs);

    /// <summary>
    /// Muxer thread only: dequeues the next encoded packet.
    /// Capture thread writes to the packet queue, Muxer thread reads.
    /// </summary>
    bool TryGetPacket(out EncodedPacket packet);

    /// <summary>Capture thread only.</summary>
    void Flush();
}
