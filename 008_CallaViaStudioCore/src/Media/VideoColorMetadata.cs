/*
 * Describes video color metadata as byte enums, where many alias names fold onto a few stored
 * values. It also derives the numbers for Y'CbCr to R'G'B' decoding. Every For overload resolves
 * to the core overload, which picks luma weights for the matrix and derives range offsets and
 * scales from the bit depth. Decode then applies those numbers to one sample whose components are
 * normalized to the maximum code value.
 */
namespace CallaVia.Studio.Core.Media;

public enum VideoColorPrimaries : byte
{
    Unspecified,
    Bt601Ntsc,
    Bt601Pal,
    Bt709,
    Bt2020,
    DciP3,

    Unknown = Unspecified,
    Bt470M = Bt601Ntsc,
    Bt601 = Bt601Ntsc,
    Bt601Smpte170M = Bt601Ntsc,
    Smpte170m = Bt601Ntsc,
    Rec601 = Bt601Ntsc,
    Bt470Bg = Bt601Pal,
    Bt470bg = Bt601Pal,
    Bt601Bt470Bg = Bt601Pal
}

public enum VideoTransferCharacteristic : byte
{
    Unspecified,
    Linear,
    Srgb,
    Bt601Ntsc,
    Bt601Pal,
    Bt709,
    Pq,
    Hlg,

    Unknown = Unspecified,
    Bt470M = Bt601Ntsc,
    Bt601 = Bt601Ntsc,
    Bt601Smpte170M = Bt601Ntsc,
    Smpte170M = Bt601Ntsc,
    Bt470Bg = Bt601Pal,
    Bt470bg = Bt601Pal,
    /// <summary>
    /// Gamma28 stores Bt601Pal's value and Bt2020 stores Bt709's, so after assignment neither can
    /// be told apart from the value it aliases.
    /// </summary>
    Gamma28 = Bt601Pal,
    Bt2020 = Bt709,
    Smpte2084Pq = Pq,
    AribStdB67Hlg = Hlg
}

public enum VideoMatrixCoefficients : byte
{
    Unspecified,
    Identity,
    Bt601Ntsc,
    Bt601Pal,
    Bt709,
    Bt2020NonConstantLuminance,

    Unknown = Unspecified,
    Bt601 = Bt601Ntsc,
    Bt601Smpte170M = Bt601Ntsc,
    Smpte170m = Bt601Ntsc,
    Bt470BgBt601 = Bt601Pal,
    Bt470bg = Bt601Pal,
    Bt601Bt470Bg = Bt601Pal,
    Bt709Ncl = Bt709,
    Bt2020Ncl = Bt2020NonConstantLuminance,
    Bt2020NonConstant = Bt2020NonConstantLuminance,
}

/// <summary>
/// Studio is stored as Limited, value 2.
/// </summary>
public enum VideoColorRange : byte { Unspecified, Full, Limited, Unknown = Unspecified, Studio = Limited }

/// <summary>
/// Range offsets and scales plus the chroma terms of the Y'CbCr to
/// R'G'B' conversion for one matrix and bit depth.
/// </summary>
public readonly record struct YuvToRgbCoefficients(
    float YOffset,
    float YScale,
    float UvOffset,
    float UvScale,
    float RFromV,
    float GFromU,
    float GFromV,
    float BFromU)
{
    public static YuvToRgbCoefficients For(
        VideoColorDescriptor color,
        int bitsPerComponent = 8) =>
        For(
            color.Range == VideoColorRange.Full,
            color.Matrix,
            bitsPerComponent);

    /// <summary>
    /// A false flag selects Bt601Pal, which decodes with the same weights as Bt601Ntsc.
    /// </summary>
    public static YuvToRgbCoefficients For(
        bool isFullRange,
        bool isBt709) =>
        For(
            isFullRange,
            isBt709
                ? VideoMatrixCoefficients.Bt709
                : VideoMatrixCoefficients.Bt601Pal,
            bitsPerComponent: 8);

    public static YuvToRgbCoefficients For(
        bool isFullRange,
        VideoMatrixCoefficients matrix,
        int bitsPerComponent)
    {
        // Bit depths outside 8 to 16 throw before any value is derived.
        if (bitsPerComponent is < 8 or > 16)
            throw new ArgumentOutOfRangeException(
                nameof(bitsPerComponent), bitsPerComponent, "Expected 8…16 bits.");
        // Unspecified, Identity and any unnamed value throw; aliases such as Bt709Ncl or Bt2020Ncl
        // resolve to the same stored values and decode normally.
        var (kr, kb) = matrix switch
        {
            VideoMatrixCoefficients.Bt709 => (0.2126f, 0.0722f),
            VideoMatrixCoefficients.Bt2020NonConstantLuminance =>
                (0.2627f, 0.0593f),
            VideoMatrixCoefficients.Bt601Ntsc or VideoMatrixCoefficients.Bt601Pal =>
                (0.299f, 0.114f),
            _ => throw new ArgumentOutOfRangeException(
                nameof(matrix), matrix, "No Y'CbCr decode for this matrix.")
        };
        var kg = 1 - kr - kb;
        // Worked example for limited 10-bit: scale = 4 and maximum = 1023, giving YOffset 64/1023
        // ≈ 0.0626, YScale 1023/876 ≈ 1.168, UvOffset 512/1023 ≈ 0.5005 and UvScale 1023/896 ≈
        // 1.142.
        var scale = 1 << (bitsPerComponent - 8);
        var maximum = (1 << bitsPerComponent) - 1;
        // Full range keeps luma offset 0 and scale 1, but chroma still subtracts UvOffset so that
        // the neutral code maps to zero chroma.
        return new(
            YOffset: isFullRange ? 0 : 16f * scale / maximum,
            YScale: isFullRange ? 1 : maximum / (219f * scale),
            UvOffset: 128f * scale / maximum,
            UvScale: isFullRange ? 1 : maximum / (224f * scale),
            RFromV: 2 * (1 - kr),
            GFromU: -2 * kb * (1 - kb) / kg,
            GFromV: -2 * kr * (1 - kr) / kg,
            BFromU: 2 * (1 - kb));
    }

    public (float R, float G, float B) Decode(float y, float cb, float cr)
    {
        // No clamping is applied, so inputs outside the nominal range can give components below 0
        // or above 1.
        var scaledY = (y - YOffset) * YScale;
        var chromaU = (cb - UvOffset) * UvScale;
        var chromaV = (cr - UvOffset) * UvScale;
        return (
            scaledY + RFromV * chromaV,
            scaledY + GFromU * chromaU + GFromV * chromaV,
            scaledY + BFromU * chromaU);
    }
}

public enum VideoAlphaMode : byte
{
    Unspecified,       // caller did not attach metadata
    Opaque,
    Straight,
    Premultiplied,

    Unknown = Unspecified,
    None = Opaque,
    Ignored = Opaque,
    StraightEncoded = Straight,
    PremultipliedTransfer = Premultiplied
}

public enum VideoRotation : byte
{
    None,
    Ccw90,
    Rotate180,
    Ccw270,

    Rotate0 = None,
    Angle0 = None,
    /// <summary>
    /// Clockwise names alias the counterclockwise turn with the same result, so Cw90 is stored as
    /// Ccw270 (3) and Cw270 as Ccw90 (1).
    /// </summary>
    Cw90 = Ccw270,
    Cw180 = Rotate180,
    Cw270 = Ccw90
}

public enum VideoChromaLocation : byte
{
    Unspecified,
    Left,
    Center,
    Unknown = Unspecified
}
