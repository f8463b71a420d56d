/*
 * Holds the color metadata fields read from a decoded FFmpeg video frame.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal readonly record struct FfmpegDecodedVideoColorFields(
    AVColorPrimaries Primaries,
    AVColorTransferCharacteristic Transfer,
    AVColorSpace Matrix,
    AVColorRange Range,
    AVChromaLocation ChromaLocation);
