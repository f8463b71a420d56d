/*
 * Holds the fully resolved encoder configuration as one immutable value: backend, adapter, codec,
 * size, surface, timing, rate control and HDR settings. Being a record struct, two descriptors
 * compare equal only when every field matches.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Hdr10Output defaults to null, so callers that build a descriptor without HDR10 output can leave
/// it out.
/// </summary>
public readonly record struct ResolvedVideoEncoderDescriptor(
    string Backend,
    long AdapterLuid,
    EncoderInputMode InputMode,
    VideoCodec Codec,
    int Width,
    int Height,
    OutputScaleFilter ScaleFilter,
    VideoSurfaceDescriptor Surface,
    HdrStaticMetadata? HdrStaticMetadata,
    int FrameRateNumerator,
    int FrameRateDenominator,
    int TimeBaseNumerator,
    int TimeBaseDenominator,
    EncoderPtsDomain PtsDomain,
    StreamingRateControl RateControl,
    int BitrateKbps,
    int Quality,
    string Profile,
    int GopFrames,
    int MaxBFrames,
    string Preset,
    string EncoderOptions,
    bool GlobalHeader,
    bool LowDelay,
    Hdr10OutputSettings? Hdr10Output = null);
