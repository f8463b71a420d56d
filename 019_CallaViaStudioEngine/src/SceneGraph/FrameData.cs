/*
 * Describes one video frame in one of several storage forms: a raw CPU pointer with stride, a Skia
 * bitmap or image, a D3D11 texture with an optional array slice, or a shared BGRA texture handle.
 * FrameData's constructors each fill the fields of one form and leave the rest zeroed, and Format
 * tells readers which fields are meaningful. CpuFrameFormat maps decoder pixel layouts to frame
 * formats. BgraGpuFrameReadLease returns a GPU frame read to its owner by token on Dispose.
 * CanvasOverflowInsets scales overflow margins down to fit the room left around content.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Core.Media;
using SkiaSharp;

namespace CallaVia.Studio.Engine.SceneGraph;

public static class CpuFrameFormat
{
    public static FrameFormat Of(VideoPixelFormat pixelFormat)
    {
        // Of is the throwing form of TryOf and raises ArgumentOutOfRangeException for any layout
        // without a mapping.
        return TryOf(pixelFormat, out var format)
            ? format
            : throw new ArgumentOutOfRangeException(
                nameof(pixelFormat), pixelFormat,
                "No borrowed CPU frame format for this layout.");
    }

    public static bool TryOf(VideoPixelFormat pixelFormat, out FrameFormat format)
    {
        switch (pixelFormat)
        {
            case VideoPixelFormat.Nv12:
                format = FrameFormat.NV12;
                return true;
            case VideoPixelFormat.P010Le:
                format = FrameFormat.P010;
                return true;
            case VideoPixelFormat.Bgra:
                format = FrameFormat.BGRA;
                return true;
            case VideoPixelFormat.Uyvy422:
                format = FrameFormat.UYVY;
                return true;
            case VideoPixelFormat.Yuv420P:
                format = FrameFormat.I420;
                return true;
            case VideoPixelFormat.Yuyv422:
                format = FrameFormat.YUY2;
                return true;
            case VideoPixelFormat.Yvyu422:
                format = FrameFormat.YVYU;
                return true;
            case VideoPixelFormat.Gray8:
                format = FrameFormat.Gray8;
                return true;
            case VideoPixelFormat.V210:
                format = FrameFormat.V210;
                return true;
            default:
                // The out value must be set even on failure; the false return, not NV12, is what
                // marks the layout as unmapped.
                format = FrameFormat.NV12;
                return false;
        }
    }
}

/// <summary>
/// Every constructor assigns all fields, as a readonly struct requires, so the fields a form does
/// not use read as zero or null.
/// </summary>
public readonly record struct FrameData
{
    public readonly nint DataPointer;
    public readonly int Width;
    public readonly int Height;
    public readonly int Stride;
    public readonly FrameFormat Format;
    public readonly SKBitmap? Bitmap;
    public readonly SKImage? Image;
    public readonly long PresentationTimestampNs;
    public readonly VideoSurfaceDescriptor SurfaceDescriptor;
    public readonly HdrToneMapParameters ToneMapParameters;

    public readonly nint D3D11Texture;    // ID3D11Texture2D pointer
    public readonly int  D3D11ArrayIndex; // D3D11_TEXTURE2D_ARRAY slice index (0 for non-array textures)
    public readonly nint SharedBgraHandle; // Shared handle to a D3D11 BGRA texture

    // 通用帧构造
    public FrameData(nint dataPointer, int width, int height, int stride,
                     FrameFormat format, long ptsNs = 0,
                     VideoSurfaceDescriptor surfaceDescriptor = default,
                     HdrToneMapParameters toneMapParameters = default)
    {
        // This CPU-pointer form leaves every GPU field at zero; Stride is the caller's row pitch
        // in bytes.
        D3D11Texture = 0; D3D11ArrayIndex = 0; SharedBgraHandle = 0;
        DataPointer = dataPointer; Width = width; Height = height;
        Stride = stride; Format = format;
        Bitmap = null; Image = null; PresentationTimestampNs = ptsNs;
        SurfaceDescriptor = surfaceDescriptor;
        ToneMapParameters = toneMapParameters;
    }

    // 位图帧构造
    public FrameData(SKBitmap bitmap, long ptsNs = 0,
                     VideoSurfaceDescriptor surfaceDescriptor = default)
    {
        D3D11Texture = 0; D3D11ArrayIndex = 0; SharedBgraHandle = 0;
        DataPointer = nint.Zero;
        // Size and stride come from the bitmap itself, so a null bitmap throws here rather than
        // producing an empty frame.
        Width = bitmap.Width; Height = bitmap.Height;
        Stride = bitmap.RowBytes; Format = FrameFormat.Bitmap;
        Bitmap = bitmap; Image = null; PresentationTimestampNs = ptsNs;
        SurfaceDescriptor = surfaceDescriptor;
        ToneMapParameters = default;
    }

    public FrameData(SKBitmap bitmap, SKImage? image, long ptsNs = 0,
                     VideoSurfaceDescriptor surfaceDescriptor = default)
    {
        // Same as the bitmap form, but it also carries an SKImage, which may be null.
        D3D11Texture = 0; D3D11ArrayIndex = 0; SharedBgraHandle = 0;
        DataPointer = nint.Zero;
        Width = bitmap.Width; Height = bitmap.Height;
        Stride = bitmap.RowBytes; Format = FrameFormat.Bitmap;
        Bitmap = bitmap; Image = image; PresentationTimestampNs = ptsNs;
        SurfaceDescriptor = surfaceDescriptor;
        ToneMapParameters = default;
    }

    // D3D11 GPU 纹理帧构造（零拷贝路径，GPU→GPU）
    public FrameData(nint d3d11Texture, int width, int height,
                     FrameFormat format, long ptsNs = 0,
                     VideoSurfaceDescriptor surfaceDescriptor = default)
    {
        // In this GPU-texture form Stride is 0 because there is no CPU memory, the slice is always
        // 0 and tone-map parameters stay at their defaults. The caller chooses the format.
        SharedBgraHandle = 0;
        DataPointer = nint.Zero;
        Width = width; Height = height; Stride = 0;
        Format = format; Bitmap = null; Image = null;
        PresentationTimestampNs = ptsNs;
        SurfaceDescriptor = surfaceDescriptor;
        ToneMapParameters = default;
        D3D11Texture = d3d11Texture;
        D3D11ArrayIndex = 0;
    }

    public FrameData(nint sharedHandle, int width, int height, long ptsNs = 0,
                     VideoSurfaceDescriptor surfaceDescriptor = default)
    {
        DataPointer = nint.Zero;
        Width = width;
        Height = height;
        Stride = 0;
        // The shared-handle form fixes the format to D3D11BgraTexture and keeps D3D11Texture at
        // zero, so SharedBgraHandle is the only resource field that is set.
        Format = FrameFormat.D3D11BgraTexture;
        Bitmap = null;
        Image = null;
        PresentationTimestampNs = ptsNs;
        SurfaceDescriptor = surfaceDescriptor;
        ToneMapParameters = default;
        D3D11Texture = nint.Zero;
        D3D11ArrayIndex = 0;
        SharedBgraHandle = sharedHandle;
    }

    /// <summary>带 arrayIndex 的 D3D11 纹理构造——用于调用者需要指定 D3D11_TEXTURE2D_ARRAY 非 0 slice 的场合。</summary>
    public FrameData(nint d3d11Texture, int arrayIndex, int width, int height,
                     long ptsNs = 0,
                     VideoSurfaceDescriptor surfaceDescriptor = default,
                     HdrToneMapParameters toneMapParameters = default)
    {
        SharedBgraHandle = 0;
        DataPointer = nint.Zero;
        Width = width; Height = height; Stride = 0;
        // Unlike the other texture form, this one always uses D3D11Texture, takes a slice index
        // and keeps the supplied tone-map parameters.
        Format = FrameFormat.D3D11Texture; Bitmap = null; Image = null;
        PresentationTimestampNs = ptsNs;
        SurfaceDescriptor = surfaceDescriptor;
        ToneMapParameters = toneMapParameters;
        D3D11Texture = d3d11Texture;
        D3D11ArrayIndex = arrayIndex;
    }

    /// <summary>检查帧是否有效。</summary>
    public bool IsValid => Format switch
    {
        FrameFormat.Bitmap => Bitmap is not null,
        FrameFormat.D3D11BgraTexture or FrameFormat.D3D11Texture =>
            (D3D11Texture != nint.Zero || SharedBgraHandle != nint.Zero) && Width > 0 && Height > 0,
        _ => DataPointer != nint.Zero && Width > 0 && Height > 0
    };
}

/// <summary>
/// A value snapshot of a BGRA GPU texture read; the lease below hands it out together with the
/// token used to return it.
/// </summary>
public readonly record struct BgraGpuFrameRead(
    nint TexturePointer,
    int Width,
    int Height,
    long TextureEpoch,
    long FrameVersion,
    Core.CaptureRouteSnapshot CaptureRoute);

/// <summary>
/// As a ref struct, the lease cannot be boxed or stored on the heap, so it cannot outlive the scope
/// that acquired it.
/// </summary>
public ref struct BgraGpuFrameReadLease
{
    private IBgraGpuFrameReadLeaseOwner? _owner;
    private readonly long _leaseToken;

    private BgraGpuFrameReadLease(
        BgraGpuFrameRead frame,
        IBgraGpuFrameReadLeaseOwner owner,
        long leaseToken)
    {
        Frame = frame;
        _owner = owner;
        _leaseToken = leaseToken;
    }

    public BgraGpuFrameRead Frame { get; }

    public void Dispose()
    {
        var owner = _owner;
        // Clearing the owner before releasing makes a second Dispose do nothing, so each token is
        // released at most once.
        _owner = null;
        owner?.ReleaseGpuFrameRead(_leaseToken);
    }

    internal static BgraGpuFrameReadLease Create(
        BgraGpuFrameRead frame,
        IBgraGpuFrameReadLeaseOwner owner,
        long leaseToken)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // A zero token is rejected, so every lease created here carries a non-zero token for its
        // owner.
        return leaseToken != 0
            ? new BgraGpuFrameReadLease(frame, owner, leaseToken)
            : throw new ArgumentOutOfRangeException(nameof(leaseToken));
    }
}

public readonly record struct CanvasOverflowInsets(
    float Left,
    float Top,
    float Right,
    float Bottom)
{
    public static readonly CanvasOverflowInsets Empty = default;

    public CanvasOverflowInsets FitWithin(
        float contentWidth,
        float contentHeight,
        float maxWidth,
        float maxHeight)
    {
        // Non-finite or negative margins are treated as 0 before any fitting.
        var left = float.IsFinite(Left) ? Math.Max(0, Left) : 0;
        var top = float.IsFinite(Top) ? Math.Max(0, Top) : 0;
        var right = float.IsFinite(Right) ? Math.Max(0, Right) : 0;
        var bottom = float.IsFinite(Bottom) ? Math.Max(0, Bottom) : 0;
        // The sums are computed in double, so two very large finite floats add up without
        // overflowing to infinity.
        var horizontal = (double)left + right;
        var vertical = (double)top + bottom;
        // The available room is the maximum minus the content size, with negative content counted
        // as 0. A non-finite maximum leaves no room at all.
        double horizontalAvailable = float.IsFinite(maxWidth)
            ? Math.Max(0, maxWidth - Math.Max(0, contentWidth))
            : 0;
        double verticalAvailable = float.IsFinite(maxHeight)
            ? Math.Max(0, maxHeight - Math.Max(0, contentHeight))
            : 0;
        // Opposite margins shrink together in proportion. For example, left 10 and right 30, with
        // content 100 and max 120, give 20 available against 40, a scale of 0.5, and a result of
        // left 5 and right 15. The horizontal > 0 test prevents dividing by zero.
        if (horizontal > horizontalAvailable && horizontal > 0)
        {
            var scale = horizontalAvailable / horizontal;
            left = (float)(left * scale);
            right = (float)(right * scale);
        }

        // The vertical axis is fitted on its own, so squeezing one axis never changes the other.
        if (vertical > verticalAvailable && vertical > 0)
        {
            var scale = verticalAvailable / vertical;
            top = (float)(top * scale);
            bottom = (float)(bottom * scale);
        }

        return new CanvasOverflowInsets(left, top, right, bottom);
    }
}
