/*
 * Names each step of the FFmpeg video colour contract, from mapping colour descriptors through
 * encoder pixel format checks to HDR10 metadata.
 */
namespace CallaVia.Studio.Engine.FFmpeg
{
    public enum FfmpegVideoContractOperation
    {
        MapDomainColorDescriptor = 0,
        MapNativeColorFields = 1,
        ValidateEncoderCodec = 2,
        QueryEncoderPixelFormats = 3,
        SelectEncoderPixelFormat = 4,
        ValidateCodecContext = 5,
        ValidateFrame = 6,
        ValidateSwsContext = 7,
        GetBt709Coefficients = 8,
        SetColorspaceDetails = 9,
        ValidateHdr10Surface = 10,
        ValidateHdr10Metadata = 11,
        AttachHdr10Metadata = 12,
        /// <summary>
        /// Mapping and NativeMapping reuse values 0 and 1, so they compare equal to the first two
        /// members, and ToString may report either name.
        /// </summary>
        Mapping = MapDomainColorDescriptor,
        NativeMapping = MapNativeColorFields,
    }
}
