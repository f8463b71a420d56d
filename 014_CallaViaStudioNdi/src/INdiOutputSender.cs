namespace CallaVia.Studio.Ndi;

/// <summary>
/// NDI output contract. BGRA and NV12 frames are sent as raw output; use
/// <see cref="INdiProgramOutputSender"/> for timestamped program output.
/// Implementations are native-resource owners: dispose exactly once.
/// </summary>
public interface INdiOutputSender : IDisposable
{
    /// <summary>True iff the underlying native sender is usable.</summary>
    bool IsActive { get; }

    /// <summary>
    /// Sends a BGRA32 frame. No drop/resize/format conversion.
    /// </summary>
    /// <param name="data">BGRA32 pixels.</param>
    /// <param name="width">Source width.</param>
    /// <param name="height">Source height.</param>
    /// <param name="stride">Bytes per row.</param>
    void SendVideoBgra(nint data, int width, int height, int stride, int fpsN = 60, int fpsD = 1);

    /// <summary>
    /// Sends an NV12 frame: Y rows are <paramref name="stride"/> bytes and are immediately
    /// followed by UV rows addressed as <c>data + stride×height</c>.
    /// </summary>
    void SendVideoNv12(nint data, int width, int height, int stride, int fpsN = 60, int fpsD = 1);

    /// <summary>Sends one interleaved-float-PCM block. No mixing.</summary>
    void SendAudioInterleaved(ReadOnlySpan<float> interleaved, int channels, int sampleRate);
}

/// <summary>
/// Creates native NDI outputs for a source name.
/// </summary>
public interface INdiOutputSenderFactory
{
    INdiOutputSender Create(string sourceName, Action<string>? log = null);
}
