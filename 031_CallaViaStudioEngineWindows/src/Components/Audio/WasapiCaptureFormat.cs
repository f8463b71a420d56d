/*
 * Immutable description of a capture stream's sample layout; MaxBufferFrames and
 * ValidBitsPerSample default to zero when omitted.
 */
namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal sealed record WasapiCaptureFormat(
    int SampleRate,
    int Channels,
    int BitsPerSample,
    int BlockAlign,
    int AverageBytesPerSecond,
    WasapiSampleEncoding Encoding,
    uint? ChannelMask,
    int MaxBufferFrames = 0,
    int ValidBitsPerSample = 0);
