/*
 * Holds a mask buffer pointer, its size, and the mask and source frame versions.
 */
namespace CallaVia.Studio.Effects.Abstractions;

public readonly record struct AiMaskFrame(
    nint Data,
    int Width,
    int Height,
    long MaskVersion,
    long SourceFrameVersion);
