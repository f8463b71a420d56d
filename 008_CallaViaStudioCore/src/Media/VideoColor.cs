namespace CallaVia.Studio.Core.Media;

/// <summary>
/// A resolved color description: primaries + transfer + matrix + range. Defaults of
/// 0 (Unspecified) on every axis means "not declared" — not a "guess", the descriptor
/// itself is just absent and downstream callers must decide how to treat it.
/// </summary>
public readonly record struct VideoColorDescriptor
{
    public VideoColorPrimaries Primaries { get; }
    public VideoTransferCharacteristic Transfer { get; }
    public VideoMatrixCoefficients Matrix { get; }
    public VideoColorRange Range { get; }
    public VideoChromaLocation ChromaLocation { get; }

    /// <summary>Fully-specified SDR sRGB, full-range color. The default for an SDR RGB surface.</summary>
    public static VideoColorDescriptor SrgbFull { get; } = new(
        VideoColorPrimaries.Bt709,
        VideoTransferCharacteristic.Srgb,
        VideoMatrixCoefficients.Identity,
        VideoColorRange.Full,
        VideoChromaLocation.Unspecified);

    /// <summary>SDR BT.709 limited-range, as used by HD video streams.</summary>
    public static VideoColorDescriptor SdrBt709Limited { get; } = new(
        VideoColorPrimaries.Bt709,
        VideoTransferCharacteristic.Bt709,
        VideoMatrixCoefficients.Bt709,
        VideoColorRange.Limited,
        VideoChromaLocation.Left);

    /// <summary>SDR BT.601 (NTSC/525-line) limited-range.</summary>
    public static VideoColorDescriptor SdrBt601NtscLimited { get; } = new(
        VideoColorPrimaries.Bt601Ntsc,
        VideoTransferCharacteristic.Bt601Ntsc,
        VideoMatrixCoefficients.Bt601Ntsc,
        VideoColorRange.Limited,
        VideoChromaLocation.Left);

    /// <summary>SDR BT.601 (PAL/625-line) limited-range.</summary>
    public static VideoColorDescriptor SdrBt601PalLimited { get; } = new(
        VideoColorPrimaries.Bt601Pal,
        VideoTransferCharacteristic.Bt601Pal,
        VideoMatrixCoefficients.Bt601Pal,
        VideoColorRange.Limited,
        VideoChromaLocation.Left);

    /// <summary>SDR BT.2020 (UHD) limited-range, BT.709 transfer.</summary>
    public static VideoColorDescriptor SdrBt2020Limited { get; } = new(
        VideoColorPrimaries.Bt2020,
        VideoTransferCharacteristic.Bt709,
        VideoMatrixCoefficients.Bt2020NonConstantLuminance,
        VideoColorRange.Limited,
        VideoChromaLocation.Left);

    /// <summary>HDR10 / HDR10+ — BT.2020 + SMPTE ST 2084 (PQ) + BT.2020 NCL + limited-range.</summary>
    public static VideoColorDescriptor Hdr10Bt2020PqLimited { get; } = new(
        VideoColorPrimaries.Bt2020,
        VideoTransferCharacteristic.Pq,
        VideoMatrixCoefficients.Bt2020NonConstantLuminance,
        VideoColorRange.Limited,
        VideoChromaLocation.Left);

    /// <summary>
    /// Does no validation. Only the static presets call it, so each preset has to already meet the
    /// rules that Create enforces.
    /// </summary>
    private VideoColorDescriptor(
        VideoColorPrimaries primaries,
        VideoTransferCharacteristic transfer,
        VideoMatrixCoefficients matrix,
        VideoColorRange range,
        VideoChromaLocation chromaLocation)
    {
        Primaries = primaries;
        Transfer = transfer;
        Matrix = matrix;
        Range = range;
        ChromaLocation = chromaLocation;
    }

    /// <summary>
    /// True when primaries + transfer + matrix + range are all declared (non-Unspecified)
    /// — i.e. the descriptor is a complete description of the color space, not just a hint.
    /// </summary>
    public bool IsSpecified =>
        Primaries != VideoColorPrimaries.Unspecified &&
        Transfer != VideoTransferCharacteristic.Unspecified &&
        Matrix != VideoMatrixCoefficients.Unspecified &&
        Range != VideoColorRange.Unspecified;

    /// <summary>
    /// Validates a constructed descriptor's axes: every value must be a defined member of
    /// its enum, primaries/transfer/matrix/range must be specified, and an RGB-domain
    /// matrix (Identity) cannot also declare a subsampled chroma location — chroma
    /// location is a YUV-side concept. A YUV-domain matrix requires an explicit
    /// chroma location (Unspecified is rejected; the caller picks the correct siting).
    /// </summary>
    public static VideoColorDescriptor Create(
        VideoColorPrimaries primaries,
        VideoTransferCharacteristic transfer,
        VideoMatrixCoefficients matrix,
        VideoColorRange range,
        VideoChromaLocation chromaLocation)
    {
        // Enum.IsDefined catches values cast from out-of-range integers. The Unspecified members
        // still pass this check, so they are rejected separately below.
        if (!Enum.IsDefined(primaries)) throw new ArgumentOutOfRangeException(nameof(primaries), primaries, "Unknown color primaries.");
        if (!Enum.IsDefined(transfer)) throw new ArgumentOutOfRangeException(nameof(transfer), transfer, "Unknown transfer characteristic.");
        if (!Enum.IsDefined(matrix)) throw new ArgumentOutOfRangeException(nameof(matrix), matrix, "Unknown matrix coefficients.");
        if (!Enum.IsDefined(range)) throw new ArgumentOutOfRangeException(nameof(range), range, "Unknown color range.");
        if (!Enum.IsDefined(chromaLocation)) throw new ArgumentOutOfRangeException(nameof(chromaLocation), chromaLocation, "Unknown chroma location.");

        // A descriptor built through Create is therefore always IsSpecified. Only the private
        // constructor used by the presets can leave an axis Unspecified.
        if (primaries == VideoColorPrimaries.Unspecified
            || transfer == VideoTransferCharacteristic.Unspecified
            || matrix == VideoMatrixCoefficients.Unspecified
            || range == VideoColorRange.Unspecified)
        {
            throw new ArgumentException(
                "A specified video color descriptor requires primaries, transfer, matrix and range.");
        }

        // Identity marks the RGB domain, so chroma location has to be Unspecified. Every other
        // matrix needs an explicit siting; these two rules are exclusive and together cover every
        // matrix value.
        var isRgbMatrix = matrix == VideoMatrixCoefficients.Identity;
        if (isRgbMatrix && chromaLocation != VideoChromaLocation.Unspecified)
        {
            throw new ArgumentException(
                "RGB color descriptors cannot declare a subsampled chroma location.");
        }
        if (!isRgbMatrix && chromaLocation == VideoChromaLocation.Unspecified)
        {
            throw new ArgumentException(
                "YUV color descriptors require an explicit chroma location.");
        }

        return new VideoColorDescriptor(primaries, transfer, matrix, range, chromaLocation);
    }
}

/// <summary>
/// Couples a pixel format, a color descriptor, and an alpha mode. RGB formats must declare
/// an Identity matrix (RGB has no YUV-matrix coefficient definition); YUV formats must
/// declare a non-Identity matrix, a non-Unspecified chroma location, and Opaque alpha.
/// </summary>
public readonly record struct VideoSurfaceDescriptor
{
    public VideoPixelFormat PixelFormat { get; }
    public VideoColorDescriptor Color { get; }
    public VideoAlphaMode AlphaMode { get; }

    /// <summary>The engine's default SDR RGB compositor format: 8-bit BGRA, full-range sRGB, premultiplied.</summary>
    public static VideoSurfaceDescriptor SdrBgra8SrgbFullPremultiplied { get; } = new(
        VideoPixelFormat.Bgra8,
        VideoColorDescriptor.SrgbFull,
        VideoAlphaMode.Premultiplied);

    /// <summary>Compatibility RGBA surface: 8-bit RGBA, full-range sRGB, premultiplied.</summary>
    public static VideoSurfaceDescriptor SdrRgba8SrgbFullPremultiplied { get; } = new(
        VideoPixelFormat.Rgba8,
        VideoColorDescriptor.SrgbFull,
        VideoAlphaMode.Premultiplied);

    /// <summary>SDR HD video: NV12, BT.709 limited, opaque (4:2:0 cannot carry alpha).</summary>
    public static VideoSurfaceDescriptor SdrNv12Bt709Limited { get; } = new(
        VideoPixelFormat.Nv12,
        VideoColorDescriptor.SdrBt709Limited,
        VideoAlphaMode.Opaque);

    /// <summary>SDR UYVY: BT.601 NTSC limited, opaque (NTSC/525-line SD video).</summary>
    public static VideoSurfaceDescriptor SdrUyvyBt601NtscLimited { get; } = new(
        VideoPixelFormat.Uyvy,
        VideoColorDescriptor.SdrBt601NtscLimited,
        VideoAlphaMode.Opaque);

    /// <summary>SDR UYVY: BT.601 PAL limited, opaque (PAL/625-line SD video).</summary>
    public static VideoSurfaceDescriptor SdrUyvyBt601PalLimited { get; } = new(
        VideoPixelFormat.Uyvy,
        VideoColorDescriptor.SdrBt601PalLimited,
        VideoAlphaMode.Opaque);

    /// <summary>SDR UYVY: BT.709 limited, opaque (HD video).</summary>
    public static VideoSurfaceDescriptor SdrUyvyBt709Limited { get; } = new(
        VideoPixelFormat.Uyvy,
        VideoColorDescriptor.SdrBt709Limited,
        VideoAlphaMode.Opaque);

    /// <summary>SDR UYVY: BT.2020 limited, opaque (UHD SDR acquisition path).</summary>
    public static VideoSurfaceDescriptor SdrUyvyBt2020Limited { get; } = new(
        VideoPixelFormat.Uyvy,
        VideoColorDescriptor.SdrBt2020Limited,
        VideoAlphaMode.Opaque);

    /// <summary>SDR YUV420P: BT.709 limited, opaque.</summary>
    public static VideoSurfaceDescriptor SdrYuv420PBt709Limited { get; } = new(
        VideoPixelFormat.Yuv420P,
        VideoColorDescriptor.SdrBt709Limited,
        VideoAlphaMode.Opaque);

    /// <summary>HDR10 video: P010 + BT.2020 PQ + BT.2020 NCL + limited, opaque.</summary>
    public static VideoSurfaceDescriptor Hdr10P010Bt2020PqLimited { get; } = new(
        VideoPixelFormat.P010,
        VideoColorDescriptor.Hdr10Bt2020PqLimited,
        VideoAlphaMode.Opaque);

    /// <summary>
    /// Built once when the type is initialised, so the CreateNv12Srgb and CreateYuvSrgb calls only
    /// do a lookup and return the same values every time.
    /// </summary>
    private static readonly VideoSurfaceDescriptor[] YuvSrgbDescriptors = CreateYuvSrgbDescriptors();

    /// <summary>
    /// Index 0 is limited range and index 1 is full range, matching the isFullRange argument order.
    /// </summary>
    private static readonly VideoSurfaceDescriptor[] RgbSrgbDescriptors =
    [
        CreateRgbSrgbDescriptor(isFullRange: false),
        CreateRgbSrgbDescriptor(isFullRange: true),
    ];

    /// <summary>Cached opaque sRGB descriptor for a BGRA capture layout.</summary>
    public static VideoSurfaceDescriptor CreateRgbSrgb(bool isFullRange) =>
        RgbSrgbDescriptors[isFullRange ? 1 : 0];

    /// <summary>Cached sRGB compatibility descriptor for an NV12 layout.</summary>
    public static VideoSurfaceDescriptor CreateNv12Srgb(bool isFullRange, bool isBt709) =>
        CreateYuvSrgb(VideoPixelFormat.Nv12, isFullRange, isBt709);

    /// <summary>
    /// Cached sRGB compatibility descriptor for a YUV capture layout.
    /// The pixel codec remains the authority for exact component order, swap order, and
    /// 10-bit words; this descriptor records sRGB + matrix + range + opaque alpha.
    /// </summary>
    public static VideoSurfaceDescriptor CreateYuvSrgb(
        VideoPixelFormat pixelFormat,
        bool isFullRange,
        bool isBt709)
    {
        // The guard has to run before the table lookup: a format that is not capture YUV would
        // otherwise read a default entry with no valid fields instead of throwing.
        if (!IsCaptureYuv(pixelFormat)) throw new ArgumentOutOfRangeException(nameof(pixelFormat), pixelFormat, "Not a capture YUV layout.");
        // Four slots per pixel format, indexed by the format's integer value: bit 1 is full range,
        // bit 0 is BT.709. Example: a format with value 3, full range, BT.601 NTSC matrix gives 3
        // * 4 + 2 + 0 = 14. This must stay in step with the bit tests in CreateYuvSrgbDescriptors.
        return YuvSrgbDescriptors[((int)pixelFormat) * 4 + (isFullRange ? 2 : 0) + (isBt709 ? 1 : 0)];
    }

    /// <summary>
    /// The YUV layouts capture backends store: packed 4:2:2, NV12, I420 (DirectShow stores I420
    /// and YV12 deliveries as I420), P010, V210 and grey.
    /// </summary>
    private static bool IsCaptureYuv(VideoPixelFormat pixelFormat) =>
        pixelFormat is VideoPixelFormat.Uyvy or VideoPixelFormat.Yuy2 or VideoPixelFormat.Yvyu
            or VideoPixelFormat.Nv12 or VideoPixelFormat.Yuv420P
            or VideoPixelFormat.P010
            or VideoPixelFormat.V210
            or VideoPixelFormat.Gray8;

    private static VideoSurfaceDescriptor[] CreateYuvSrgbDescriptors()
    {
        // Size from the enum, not from a hardcoded literal, so future format additions stay consistent.
        var formats = Enum.GetValues<VideoPixelFormat>();
        // Sized from the number of enum members times four, so indexing by the integer value stays
        // in bounds only while the enum values run from zero up without gaps. Slots for formats
        // that are not capture YUV keep the default value and are never returned.
        var result = new VideoSurfaceDescriptor[formats.Length * 4];
        foreach (var format in formats)
        {
            if (!IsCaptureYuv(format))
            {
                continue;
            }

            for (var index = 0; index < 4; index++)
            {
                // Decodes the same two bits that CreateYuvSrgb packs into its index: 0b10 means
                // full range and 0b01 means the BT.709 matrix. Changing either side alone would
                // hand out the wrong descriptor.
                var isFullRange = (index & 0b10) != 0;
                var isBt709 = (index & 0b01) != 0;
                // Left siting is used for every cached entry because VideoSurfaceDescriptor.Create
                // rejects a YUV format whose chroma location is Unspecified.
                var chromaLocation = VideoChromaLocation.Left;
                // Goes through both Create validators, so an invalid combination fails while the
                // static fields are being initialised, not when a descriptor is first handed out.
                result[((int)format) * 4 + index] = VideoSurfaceDescriptor.Create(
                    format,
                    VideoColorDescriptor.Create(
                        VideoColorPrimaries.Bt709,
                        VideoTransferCharacteristic.Srgb,
                        isBt709 ? VideoMatrixCoefficients.Bt709 : VideoMatrixCoefficients.Bt601Ntsc,
                        isFullRange ? VideoColorRange.Full : VideoColorRange.Limited,
                        chromaLocation),
                    VideoAlphaMode.Opaque);
            }
        }

        return result;
    }

    /// <summary>
    /// Limited-range RGB has no preset, so it is built here with an Identity matrix and Unspecified
    /// chroma location, which is what the RGB check in Create requires. Both entries are Opaque,
    /// unlike the premultiplied presets.
    /// </summary>
    private static VideoSurfaceDescriptor CreateRgbSrgbDescriptor(bool isFullRange) =>
        VideoSurfaceDescriptor.Create(
            VideoPixelFormat.Bgra8,
            isFullRange
                ? VideoColorDescriptor.SrgbFull
                : VideoColorDescriptor.Create(
                    VideoColorPrimaries.Bt709,
                    VideoTransferCharacteristic.Srgb,
                    VideoMatrixCoefficients.Identity,
                    VideoColorRange.Limited,
                    VideoChromaLocation.Unspecified),
            VideoAlphaMode.Opaque);

    private VideoSurfaceDescriptor(
        VideoPixelFormat pixelFormat,
        VideoColorDescriptor color,
        VideoAlphaMode alphaMode)
    {
        PixelFormat = pixelFormat;
        Color = color;
        AlphaMode = alphaMode;
    }

    /// <summary>True when pixel format, color, and alpha mode are all specified.</summary>
    public bool IsSpecified =>
        PixelFormat != VideoPixelFormat.Unspecified &&
        Color.IsSpecified &&
        AlphaMode != VideoAlphaMode.Unspecified;

    /// <summary>True for YUV pixel formats; the descriptor must carry a non-Identity matrix and chroma location.</summary>
    public bool IsYuv => IsYuvFormat(PixelFormat);

    /// <summary>Bit depth of the storage layout (8 for BGRA/YUV420P, 10 for P010, 16 for half-float RGB).</summary>
    public int BitDepth => PixelFormat switch
    {
        VideoPixelFormat.Bgra8 or VideoPixelFormat.Uyvy or VideoPixelFormat.Nv12 or VideoPixelFormat.Yuv420P
            or VideoPixelFormat.Rgba8 or VideoPixelFormat.Yuy2 or VideoPixelFormat.Yvyu or VideoPixelFormat.Gray8 => 8,
        VideoPixelFormat.P010 or VideoPixelFormat.V210 => 10,
        VideoPixelFormat.Rgba16Float => 16,
        _ => 0,
    };

    /// <summary>True when <paramref name="pixelFormat"/> stores Y'CbCr data (so a YUV-domain matrix is required).</summary>
    public static bool IsYuvFormat(VideoPixelFormat pixelFormat) => pixelFormat
        is VideoPixelFormat.Uyvy
        or VideoPixelFormat.Yuy2
        or VideoPixelFormat.Yvyu
        or VideoPixelFormat.Nv12
        or VideoPixelFormat.Yuv420P
        or VideoPixelFormat.P010
        or VideoPixelFormat.V210
        or VideoPixelFormat.Gray8;

    /// <summary>
    /// Validates a constructed surface. RGB formats must declare an Identity matrix (RGB
    /// has no YUV-matrix coefficient definition and the matrix slot is unused by codecs);
    /// YUV formats (UYVY, YUY2, YVYU, NV12, YUV420P, P010, V210, grayscale) must declare a matrix,
    /// a chroma location, and Opaque alpha.
    /// </summary>
    public static VideoSurfaceDescriptor Create(
        VideoPixelFormat pixelFormat,
        VideoColorDescriptor color,
        VideoAlphaMode alphaMode)
    {
        // Only pixel format and alpha are range-checked here, because the color descriptor was
        // already validated when it was built. A default-valued descriptor is rejected by the
        // IsSpecified check below.
        if (!Enum.IsDefined(pixelFormat)) throw new ArgumentOutOfRangeException(nameof(pixelFormat), pixelFormat, "Unknown pixel format.");
        if (!Enum.IsDefined(alphaMode)) throw new ArgumentOutOfRangeException(nameof(alphaMode), alphaMode, "Unknown alpha mode.");

        if (pixelFormat == VideoPixelFormat.Unspecified)
        {
            throw new ArgumentException("A video surface requires a specified pixel format.");
        }

        if (!color.IsSpecified)
        {
            throw new ArgumentException("A video surface requires a specified color descriptor.");
        }

        if (alphaMode == VideoAlphaMode.Unspecified)
        {
            throw new ArgumentException("A video surface requires an explicit alpha mode.");
        }

        // Gray8 counts as YUV, so it too needs a non-Identity matrix, explicit siting and Opaque
        // alpha.
        if (IsYuvFormat(pixelFormat))
        {
            if (alphaMode != VideoAlphaMode.Opaque)
            {
                throw new ArgumentException(
                    "YUV surfaces (UYVY, YUY2, YVYU, NV12, YUV420P, P010, grayscale) are opaque and cannot carry alpha.");
            }

            // This check repeats the pairing rule from VideoColorDescriptor.Create, so it still
            // holds for preset descriptors that were built without going through that method.
            if (color.Matrix == VideoMatrixCoefficients.Identity
                || color.ChromaLocation == VideoChromaLocation.Unspecified)
            {
                throw new ArgumentException(
                    "YUV surfaces require a non-identity matrix and explicit chroma location.");
            }
        }
        else if (color.Matrix != VideoMatrixCoefficients.Identity
                 || color.ChromaLocation != VideoChromaLocation.Unspecified)
        {
            throw new ArgumentException(
                "RGB surfaces require identity matrix coefficients and no chroma location.");
        }

        return new VideoSurfaceDescriptor(pixelFormat, color, alphaMode);
    }
}

/// <summary>CIE xy chromaticity in the SMPTE ST 2086 fixed-point form (units: 0.00002).</summary>
public readonly record struct VideoChromaticity(ushort X, ushort Y);

/// <summary>SMPTE ST 2086 mastering display + content light-level metadata.</summary>
public readonly record struct HdrStaticMetadata(
    VideoChromaticity RedPrimary,
    VideoChromaticity GreenPrimary,
    VideoChromaticity BluePrimary,
    VideoChromaticity WhitePoint,
    uint MinMasteringLuminanceTenThousandthsNits,
    uint MaxMasteringLuminanceTenThousandthsNits,
    ushort MaxContentLightLevelNits,
    ushort MaxFrameAverageLightLevelNits);
