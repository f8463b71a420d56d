/*
 * Describes a native texture pointer with its pixel size and format; as a record struct it is
 * compared field by field.
 */
namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// Native GPU texture handle with metadata for compositing.
/// </summary>
public readonly record struct GpuTextureHandle
{
    public readonly nint NativePointer;
    public readonly int Width;
    public readonly int Height;
    public readonly GpuTextureFormat Format;

    public GpuTextureHandle(
        nint nativePointer,
        int width,
        int height,
        GpuTextureFormat format)
    {
        NativePointer = nativePointer;
        Width = width;
        Height = height;
        Format = format;
    }

    /// <summary>
    /// Only checks for a non-zero pointer and a positive size. It neither inspects Format nor
    /// confirms that the pointer still names a live texture.
    /// </summary>
    public bool IsValid => NativePointer != IntPtr.Zero && Width > 0 && Height > 0;
}
