using CallaVia.Studio.Engine.Compositor;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Platform video encoder.  Accepts GPU textures or CPU frames and produces
/// bitstream packets via <see cref="TryGetPacket"/> in a
/// non-blocking pull model.
/// </summary>
public interface IVideoEncoder : IDisposable
{
    void Initialize(EncoderConfig config);
    bool SupportsGpuInput { get; }
    void EncodeGpuFrame(GpuTextureHandle texture, long ptsNs);
    void EncodeCpuFrame(ReadOnlySpan<byte> data, int width, int height, int stride, long ptsNs);
    bool TryGetPacket(out EncodedPacket packet);
    void ForceKeyframe();
    void UpdateBitrate(int bps);
    void InvalidateRefFrames(long firstPtsNs, long lastPtsNs);
    void Flush();

    /// <summary>
    /// Initializes the encoder asynchronously.  The default implementation
    /// calls <see cref="Initialize"/> synchronously.
    /// </summary>
    Task InitializeAsync(EncoderConfig config)
    {
        // Exceptions from Initialize surface through the returned task's caller synchronously, not
        // as a faulted task.
        Initialize(config);
        return Task.CompletedTask;
    }

    bool TryEncodeNv12Frame(ReadOnlySpan<byte> nv12Data, long ptsNs)
    {
        // The default passes zero width, height and stride, so the encoder must derive the frame
        // layout from its own configuration; it always reports success.
        EncodeCpuFrame(nv12Data, 0, 0, 0, ptsNs);
        return true;
    }
}
