namespace CallaVia.Studio.Camera.Abstractions;

/// <remarks>
/// Every field names one refusal, so "frames arrive but nothing displays" can be
/// read as a reason.
/// </remarks>
public readonly record struct CameraFrameRejections(
    long SizeMismatch,
    long UnknownLayout,
    long UnsupportedFormat,
    long OddGeometry,
    long NoDecodedFrame,
    long ConversionFailed,
    long PublishRejected,
    long NoInputSignal)
{
    /// <summary>
    /// A plain sum with no overflow check: each rejected frame counts once per reason recorded, so
    /// Total is reason events, which can exceed the frame count.
    /// </summary>
    public long Total =>
        SizeMismatch +
        UnknownLayout +
        UnsupportedFormat +
        OddGeometry +
        NoDecodedFrame +
        ConversionFailed +
        PublishRejected +
        NoInputSignal;
}
