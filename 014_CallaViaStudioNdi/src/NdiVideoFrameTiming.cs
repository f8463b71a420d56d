namespace CallaVia.Studio.Ndi;

/// <summary>
/// Source timing copied from an NDI video descriptor. Values are descriptor values and do not
/// presuppose synchronized source, sender, or local clocks.
/// </summary>
public readonly record struct NdiVideoFrameTiming(
    long Timecode100ns,
    long SdkSenderTimestamp100ns,
    int FrameRateNumerator,
    int FrameRateDenominator);
