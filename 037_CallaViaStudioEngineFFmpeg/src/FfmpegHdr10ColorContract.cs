/*
 * Builds a fixed HDR10 color contract for FFmpeg output. Create accepts only the
 * Hdr10P010Bt2020PqLimited surface plus optional validated static metadata, and the constructor
 * turns that metadata into native mastering-display and content-light structs once.
 * ValidateNativeColor checks a frame's existing color tags against the mapped contract fields.
 * AddSideData copies a prepared struct into a native side-data array, and MatchesMastering
 * compares an existing mastering entry with the prepared values using rational equality.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.FFmpeg;

internal sealed partial class FfmpegHdr10ColorContract
{
    private const AVFrameSideDataType MasteringType = AVFrameSideDataType.AV_FRAME_DATA_MASTERING_DISPLAY_METADATA;
    private const AVFrameSideDataType LightType = AVFrameSideDataType.AV_FRAME_DATA_CONTENT_LIGHT_LEVEL;
    private readonly FfmpegVideoColorFields _color;
    private readonly AVMasteringDisplayMetadata _mastering;
    private readonly AVContentLightMetadata _light;
    /// <summary>
    /// True when either light level is nonzero, for example MaxCLL 1000 with MaxFALL 0. It stays
    /// false when metadata is null.
    /// </summary>
    private readonly bool _hasContentLight;

    private FfmpegHdr10ColorContract(
        VideoSurfaceDescriptor surface,
        HdrStaticMetadata? metadata)
    {
        Surface = surface;
        Metadata = metadata;
        _color = FfmpegVideoColorMapper.Map(surface.Color);
        // With null metadata, _mastering and _light keep their zeroed defaults and only the color
        // fields are set.
        if (metadata is not { } value)
        {
            return;
        }

        // Luminance is stored as num/10000, so 50 ten-thousandths becomes 50/10000, or 0.005 nits.
        // The checked cast throws OverflowException instead of wrapping when a value is above
        // int.MaxValue.
        _mastering = new AVMasteringDisplayMetadata
        {
            display_primaries = new AVRational_array3x2
            {
                [0] = Chromaticity(value.RedPrimary),
                [1] = Chromaticity(value.GreenPrimary),
                [2] = Chromaticity(value.BluePrimary),
            },
            white_point = Chromaticity(value.WhitePoint),
            min_luminance = new AVRational
            {
                num = checked((int)value.MinMasteringLuminanceTenThousandthsNits),
                den = 10000,
            },
            max_luminance = new AVRational
            {
                num = checked((int)value.MaxMasteringLuminanceTenThousandthsNits),
                den = 10000,
            },
            has_primaries = 1,
            has_luminance = 1,
        };
        _light = new AVContentLightMetadata
        {
            MaxCLL = value.MaxContentLightLevelNits,
            MaxFALL = value.MaxFrameAverageLightLevelNits,
        };
        _hasContentLight = _light.MaxCLL != 0 || _light.MaxFALL != 0;
    }

    public VideoSurfaceDescriptor Surface { get; }

    public HdrStaticMetadata? Metadata { get; }

    public static FfmpegHdr10ColorContract Create(
        VideoSurfaceDescriptor surface,
        HdrStaticMetadata? metadata)
    {
        // The surface is checked first, so a wrong surface fails before any metadata check.
        if (surface != VideoSurfaceDescriptor.Hdr10P010Bt2020PqLimited)
        {
            throw Failure(
                FfmpegVideoContractOperation.ValidateHdr10Surface,
                "HDR10 output requires opaque P010, BT.2020/PQ, limited range and left chroma.");
        }

        // Null metadata is allowed and skips validation. The error! assumes the validator always
        // sets error when it fails.
        if (metadata is { } value &&
            !HdrStaticMetadataValidator.TryValidate(value, out var error))
        {
            throw Failure(FfmpegVideoContractOperation.ValidateHdr10Metadata, error!);
        }

        return new(surface, metadata);
    }

    private void ValidateNativeColor(FfmpegVideoColorFields actual)
    {
        // Each tag passes if it is unspecified or equals the contract value. For example,
        // unspecified transfer with matching BT.2020 primaries passes, but any differing tag fails
        // because retagging does not convert pixels.
        var compatible =
            (actual.Primaries is AVColorPrimaries.AVCOL_PRI_UNSPECIFIED ||
                actual.Primaries == _color.Primaries) &&
            (actual.Transfer is AVColorTransferCharacteristic.AVCOL_TRC_UNSPECIFIED ||
                actual.Transfer == _color.Transfer) &&
            (actual.Matrix is AVColorSpace.AVCOL_SPC_UNSPECIFIED ||
                actual.Matrix == _color.Matrix) &&
            (actual.Range is AVColorRange.AVCOL_RANGE_UNSPECIFIED ||
                actual.Range == _color.Range) &&
            (actual.ChromaLocation is AVChromaLocation.AVCHROMA_LOC_UNSPECIFIED ||
                actual.ChromaLocation == _color.ChromaLocation);
        if (!compatible)
        {
            throw Failure(
                FfmpegVideoContractOperation.ValidateHdr10Surface,
                "Existing native color tags conflict with HDR10; relabeling is not color conversion.");
        }
    }

    /// <summary>
    /// entries and count are the caller's side-data array and its length. They go straight to
    /// av_frame_side_data_add, which updates them in place.
    /// </summary>
    private unsafe void AddSideData(AVFrameSideData*** entries, int* count, AVFrameSideDataType type)
    {
        var size = 0ul;
        // Any type other than MasteringType allocates content-light metadata. The allocator writes
        // the real native struct size into size.
        var entry = type == MasteringType
            ? (byte*)global::FFmpeg.AutoGen.ffmpeg.av_mastering_display_metadata_alloc_size(&size)
            : (byte*)global::FFmpeg.AutoGen.ffmpeg.av_content_light_metadata_alloc(&size);
        AVBufferRef* reference = null;
        try
        {
            if (entry == null)
            {
                throw AllocationFailure();
            }

            if (type == MasteringType)
            {
                // The copy below writes the full managed struct, so a smaller native allocation
                // would overrun.
                if (size < (ulong)sizeof(AVMasteringDisplayMetadata))
                {
                    throw Failure(
                        FfmpegVideoContractOperation.AttachHdr10Metadata,
                        "Native mastering metadata ABI is too small.");
                }

                *(AVMasteringDisplayMetadata*)entry = _mastering;
            }
            else
            {
                if (size < (ulong)sizeof(AVContentLightMetadata))
                {
                    throw Failure(
                        FfmpegVideoContractOperation.AttachHdr10Metadata,
                        "Native content-light metadata ABI is too small.");
                }

                *(AVContentLightMetadata*)entry = _light;
            }

            // With a null free callback, FFmpeg uses its default free, so the buffer now owns
            // entry.
            reference = global::FFmpeg.AutoGen.ffmpeg.av_buffer_create(
                entry,
                size,
                null,
                null,
                0);
            if (reference == null)
            {
                throw AllocationFailure();
            }

            // Ownership has moved to reference, so nulling entry stops the finally block from
            // freeing it twice.
            entry = null;
            // On success, FFmpeg takes the buffer reference and sets reference to null, which
            // makes the unref in finally do nothing.
            var attached = global::FFmpeg.AutoGen.ffmpeg.av_frame_side_data_add(entries, count, type, &reference, 0);
            if (attached == null)
            {
                throw AllocationFailure();
            }
        }
        finally
        {
            // Both calls accept null. They release whichever of the buffer or the raw allocation
            // is still owned on a failure path.
            global::FFmpeg.AutoGen.ffmpeg.av_buffer_unref(&reference);
            global::FFmpeg.AutoGen.ffmpeg.av_free(entry);
        }
    }

    private unsafe bool MatchesMastering(AVFrameSideData* entry)
    {
        if (entry->data == null || entry->size < (ulong)sizeof(AVMasteringDisplayMetadata))
        {
            return false;
        }

        var actual = *(AVMasteringDisplayMetadata*)entry->data;
        // Both presence flags must be exactly 1, and the luminance values must be numerically
        // equal even if their denominators differ.
        if (actual.has_primaries != 1 || actual.has_luminance != 1 ||
            !Equal(actual.min_luminance, _mastering.min_luminance) ||
            !Equal(actual.max_luminance, _mastering.max_luminance))
        {
            return false;
        }

        // point 0 is the x coordinate and point 1 is y. The inner loop checks red, green and blue
        // at that coordinate.
        for (uint point = 0; point < 2; ++point)
        {
            if (!Equal(actual.white_point[point], _mastering.white_point[point]))
            {
                return false;
            }

            for (uint primary = 0; primary < 3; ++primary)
            {
                if (!Equal(actual.display_primaries[primary][point], _mastering.display_primaries[primary][point]))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Cross-multiplying in long avoids int overflow. For example, 1/2 against 5000/10000 gives
    /// 1*10000 == 5000*2, so they are equal. A left denominator of zero or less always fails.
    /// </summary>
    private static bool Equal(AVRational left, AVRational right) =>
        left.den > 0 && (long)left.num * right.den == (long)right.num * left.den;

    /// <summary>
    /// Coordinates are in units of 1/50000, so X = 15635 becomes 15635/50000, or 0.3127.
    /// </summary>
    private static AVRational_array2 Chromaticity(VideoChromaticity value) => new()
    {
        [0] = new() { num = value.X, den = 50000 },
        [1] = new() { num = value.Y, den = 50000 },
    };

    /// <summary>
    /// Used when a native allocation or attach returns null, so it always reports
    /// AttachHdr10Metadata.
    /// </summary>
    private static FfmpegVideoContractException AllocationFailure() =>
        new FfmpegVideoContractException(
            FfmpegVideoContractOperation.AttachHdr10Metadata,
            "FFmpeg could not allocate or attach HDR10 side data (native API returned null).",
            null,
            null);

    private static FfmpegVideoContractException Failure(FfmpegVideoContractOperation operation, string message) =>
        new FfmpegVideoContractException(operation, message, null, null);
}

internal readonly record struct FfmpegVideoColorFields(
    AVColorPrimaries Primaries,
    AVColorTransferCharacteristic Transfer,
    AVColorSpace Matrix,
    AVColorRange Range,
    AVChromaLocation ChromaLocation);
