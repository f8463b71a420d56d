/*
 * Chooses the scene canvas and encoder surfaces for SDR or HDR10 output, depending on whether
 * HDR10 settings are given. It then checks codecs, scene plans and encoder surfaces against that
 * choice. Resolve runs the settings' own validation before building the plan, and each Validate
 * method throws when its input does not match.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Output;

public sealed record OutputColorPlan
{
    /// <summary>
    /// HDR scene canvas: linear-light BT.709 primaries in 16-bit float RGBA, full range, with an
    /// identity matrix.
    /// </summary>
    private static readonly VideoSurfaceDescriptor HdrSceneSurface =
        VideoSurfaceDescriptor.Create(
            VideoPixelFormat.Rgba16F,
            VideoColorDescriptor.Create(
                VideoColorPrimaries.Bt709,
                VideoTransferCharacteristic.Linear,
                VideoMatrixCoefficients.Identity,
                VideoColorRange.Full,
                VideoChromaLocation.Unspecified),
            VideoAlphaMode.PremultipliedTransfer);

    private readonly Hdr10OutputSettings? hdr10Output;
    private readonly VideoSurfaceDescriptor sceneSurface;
    private readonly VideoSurfaceDescriptor encoderSurface;

    private OutputColorPlan(Hdr10OutputSettings? hdr10Output)
    {
        this.hdr10Output = hdr10Output;
        sceneSurface = hdr10Output is null
            ? VideoSurfaceDescriptor.SdrBgra8SrgbFullPremultiplied : HdrSceneSurface;
        encoderSurface = hdr10Output is null
            ? VideoSurfaceDescriptor.SdrNv12Bt709Limited
            : VideoSurfaceDescriptor.Hdr10P010Bt2020PqLimited;
    }

    public Hdr10OutputSettings? Hdr10Output => hdr10Output;
    public bool IsHdr => Hdr10Output is not null;
    public VideoSurfaceDescriptor SceneSurface => sceneSurface;
    public VideoSurfaceDescriptor EncoderSurface => encoderSurface;

    public static OutputColorPlan Resolve(Hdr10OutputSettings? hdr10Output)
    {
        hdr10Output?.ValidateLinearRec709F16Scene();
        return new(hdr10Output);
    }

    public void ValidateCodec(VideoCodec codec)
    {
        if (!Enum.IsDefined(codec)) throw new ArgumentOutOfRangeException(nameof(codec));
        if (IsHdr && codec != VideoCodec.Hevc)
            throw new NotSupportedException(
                "HDR10 output requires the HEVC Main10 lane; H.264 and AV1 HDR output are not qualified.");
    }

    internal void ValidateSceneInput(OutputColorPlan scenePlan)
    {
        ArgumentNullException.ThrowIfNull(scenePlan);
        // SDR output accepts any scene plan. HDR output needs an HDR scene plan whose SDR white
        // luminance is equal.
        if (IsHdr && (!scenePlan.IsHdr ||
            Hdr10Output!.SdrWhiteNits != scenePlan.Hdr10Output!.SdrWhiteNits))
            throw new NotSupportedException(
                "HDR output requires an F16 Program canvas with the same SDR white luminance.");
    }

    internal static void ValidateEncoderSurface(
        VideoSurfaceDescriptor surface, Hdr10OutputSettings? hdr10Output)
    {
        var transfer = surface.Color.Transfer;
        // Under SDR policy only PQ or HLG transfers are rejected, so any other surface passes.
        // Under HDR10 policy the surface must equal the P010 BT.2020 PQ limited-range descriptor
        // exactly.
        var encodedHdr = transfer is VideoTransferCharacteristic.Pq or VideoTransferCharacteristic.Hlg;
        if ((hdr10Output is null && encodedHdr) ||
            (hdr10Output is not null && surface != VideoSurfaceDescriptor.Hdr10P010Bt2020PqLimited))
            throw new ArgumentException("Encoder surface and explicit HDR10 display policy must agree.", nameof(surface));
    }
}
