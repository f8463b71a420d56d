/*
 * Applies an HDR10 color contract to an encoder context before it opens and to each frame. The
 * existing color fields are first passed to ValidateNativeColor and then overwritten with the
 * contract's primaries, transfer, matrix, range and chroma location. AttachMetadata then adds
 * mastering and content-light side data where it is absent, and throws when data already present
 * differs from the contract.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg;

internal sealed partial class FfmpegHdr10ColorContract
{
    /// <summary>
    /// Tags the encoder before it opens and hands it the static metadata as decoded side data.
    /// </summary>
    public unsafe void Apply(AVCodecContext* codecContext)
    {
        if (codecContext == null)
            throw Failure(FfmpegVideoContractOperation.ValidateCodecContext, "FFmpeg AVCodecContext is null while applying HDR10.");
        ValidateNativeColor(new FfmpegVideoColorFields(codecContext->color_primaries, codecContext->color_trc,
            codecContext->colorspace, codecContext->color_range, codecContext->chroma_sample_location));
        // The native values are validated before they are overwritten.
        codecContext->color_primaries = _color.Primaries;
        codecContext->color_trc = _color.Transfer;
        codecContext->colorspace = _color.Matrix;
        codecContext->color_range = _color.Range;
        codecContext->chroma_sample_location = _color.ChromaLocation;
        AttachMetadata(&codecContext->decoded_side_data, &codecContext->nb_decoded_side_data);
    }

    /// <summary>
    /// Tags each frame as the encoder is tagged; metadata already on the frame must be the same.
    /// </summary>
    public unsafe void Apply(AVFrame* frame)
    {
        if (frame == null)
            throw Failure(FfmpegVideoContractOperation.ValidateFrame, "FFmpeg AVFrame is null while applying HDR10.");
        ValidateNativeColor(new FfmpegVideoColorFields(frame->color_primaries, frame->color_trc,
            frame->colorspace, frame->color_range, frame->chroma_location));
        frame->color_primaries = _color.Primaries;
        frame->color_trc = _color.Transfer;
        frame->colorspace = _color.Matrix;
        frame->color_range = _color.Range;
        frame->chroma_location = _color.ChromaLocation;
        AttachMetadata(&frame->side_data, &frame->nb_side_data);
    }

    private unsafe void AttachMetadata(AVFrameSideData*** entries, int* count)
    {
        // When the contract has no metadata, neither entry is added or checked.
        if (Metadata is null) return;
        AVFrameSideData* mastering = Find(*entries, *count, MasteringType);
        if (mastering == null) AddSideData(entries, count, MasteringType);
        else if (!MatchesMastering(mastering))
            throw Failure(FfmpegVideoContractOperation.AttachHdr10Metadata, "Existing mastering metadata differs from the HDR10 contract.");
        // Content-light data is handled only when the contract carries it, and in that case any
        // content-light entry already present is left unchecked.
        if (!_hasContentLight) return;
        AVFrameSideData* light = Find(*entries, *count, LightType);
        // An existing content-light entry matches only when its data is present, is large enough
        // for AVContentLightMetadata, and carries the same MaxCLL and MaxFALL.
        if (light == null) AddSideData(entries, count, LightType);
        else if (light->data == null || light->size < (ulong)sizeof(AVContentLightMetadata) ||
            ((AVContentLightMetadata*)light->data)->MaxCLL != _light.MaxCLL ||
            ((AVContentLightMetadata*)light->data)->MaxFALL != _light.MaxFALL)
            throw Failure(FfmpegVideoContractOperation.AttachHdr10Metadata, "Existing content-light metadata differs from the HDR10 contract.");
    }

    private static unsafe AVFrameSideData* Find(AVFrameSideData** entries, int count, AVFrameSideDataType type)
    {
        // A linear scan returns the first entry of the given type, skipping null slots and
        // treating a null array as empty.
        for (int i = 0; i < count && entries != null; i++)
            if (entries[i] != null && entries[i]->type == type) return entries[i];
        return null;
    }
}
