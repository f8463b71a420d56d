/*
 * Refers to an unmanaged frame by pointer, size and row pitch.
 */
namespace CallaVia.Studio.Core.Media;

public readonly record struct BrowserCpuFrame(nint DataPointer, int Width, int Height, int RowPitch, bool SourceIsRgba = false);
