/*
 * Support types for a Direct3D 11 compositor. The scene render target builds one GPU texture and
 * three views over it: a render-target view for drawing, and linear and sRGB shader-resource views
 * for reading. The constant-buffer structs give the byte layouts that shaders read. The CPU upload
 * source checks BGRA frames or Skia pixels and copies them into mapped upload rows, converting
 * Skia input through an SKSurface when it is not already sRGB premultiplied BGRA. Test hooks can
 * replace upload texture and view creation, and small value records carry transfer counters, NV12
 * metadata and device-removal notices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using SkiaSharp;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
using Format = Vortice.DXGI.Format;

namespace CallaVia.Studio.Engine.Windows.Components;

public sealed partial class D3D11CompositorDevice : IDisposable
{
    private sealed partial class SceneRenderTarget : IDisposable
    {
        internal ID3D11Texture2D? Texture { get; private set; }
        internal ID3D11RenderTargetView? RenderTargetView { get; private set; }
        internal ID3D11ShaderResourceView? LinearView { get; private set; }
        internal ID3D11ShaderResourceView? SrgbView { get; private set; }
        /// <summary>
        /// True only once Initialize has assigned all four resources; a throw partway through or a
        /// Dispose leaves it false.
        /// </summary>
        internal bool IsComplete => Texture is not null && RenderTargetView is not null &&
                                    LinearView is not null && SrgbView is not null;

        /// <summary>
        /// Each resource is stored as soon as it exists, so if a later step throws, Dispose still
        /// releases what was already made. Width and height are cast to uint, so they are expected
        /// to be positive.
        /// </summary>
        internal void Initialize(ID3D11Device device, int width, int height, bool hdr = false)
        {
            // SDR uses a typeless format so that both UNorm and UNorm_SRgb views can read the same
            // texels; HDR uses a single half-float format for every view.
            var texture = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = hdr ? Format.R16G16B16A16_Float : Format.B8G8R8A8_Typeless,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget
            });
            // Throwing before assignment keeps a null texture out of the Texture property.
            if (texture is null)
                throw new InvalidOperationException("D3D11 did not create the scene texture.");
            Texture = texture;

            // In SDR the render target writes through UNorm, so stored bytes are written without
            // sRGB encoding.
            var renderTargetView = device.CreateRenderTargetView(
                texture,
                new RenderTargetViewDescription
                {
                    Format = hdr ? Format.R16G16B16A16_Float : Format.B8G8R8A8_UNorm,
                    ViewDimension = RenderTargetViewDimension.Texture2D
                });
            if (renderTargetView is null)
                throw new InvalidOperationException(
                    "D3D11 did not create the scene render-target view.");
            RenderTargetView = renderTargetView;

            // Reads the stored values unchanged, with no sRGB decode.
            var linearView = device.CreateShaderResourceView(
                texture,
                new ShaderResourceViewDescription
                {
                    Format = hdr ? Format.R16G16B16A16_Float : Format.B8G8R8A8_UNorm,
                    ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
                    Texture2D = new Texture2DShaderResourceView { MipLevels = 1 }
                });
            if (linearView is null)
                throw new InvalidOperationException("D3D11 did not create the linear scene view.");
            LinearView = linearView;

            // In SDR, sampling through this view decodes sRGB to linear. In HDR it has the same
            // float format as the linear view, so the two views read identically.
            var srgbView = device.CreateShaderResourceView(
                texture,
                new ShaderResourceViewDescription
                {
                    Format = hdr ? Format.R16G16B16A16_Float : Format.B8G8R8A8_UNorm_SRgb,
                    ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
                    Texture2D = new Texture2DShaderResourceView { MipLevels = 1 }
                });
            if (srgbView is null)
                throw new InvalidOperationException("D3D11 did not create the sRGB scene view.");
            SrgbView = srgbView;
        }

        /// <summary>
        /// Releases views before the texture they reference, the reverse of creation order. Nulling
        /// each property makes a second Dispose do nothing and turns IsComplete false.
        /// </summary>
        public void Dispose()
        {
            SdrTarget?.Dispose();
            SdrTarget = null;
            SrgbView?.Dispose();
            SrgbView = null;
            LinearView?.Dispose();
            LinearView = null;
            RenderTargetView?.Dispose();
            RenderTargetView = null;
            Texture?.Dispose();
            Texture = null;
        }
    }

    /// <summary>
    /// Four floats fill one 16-byte constant register. The inverse fields hold reciprocals, for
    /// example a width of 1920 gives 1/1920.
    /// </summary>
    private struct OutputScaleConstants
    {
        public float SourceWidth;
        public float SourceHeight;
        public float InverseSourceWidth;
        public float InverseSourceHeight;
    }

    /// <summary>
    /// Twelve floats fill three 16-byte registers. Declaration order fixes which float the shader
    /// reads at each offset, so reordering fields changes what the shader sees.
    /// </summary>
    private struct SourceConstants
    {
        public float DstX, DstY, DstW, DstH, Opacity;
        public float TexScaleX, TexScaleY, TexOffsetX;
        public float RotSin, RotCos, RotAspect, TexOffsetY;
    }

    /// <summary>
    /// Three Vector4 values, one Vector2 and two floats total 64 bytes. Nearest and Antialias are
    /// stored as floats because they are passed in the constant buffer beside the other values.
    /// </summary>
    private struct ImageRasterConstants
    {
        internal Vector4 Destination;
        internal Vector4 Clip;
        internal Vector4 AntialiasClip;
        internal Vector2 SourceSize;
        internal float Nearest;
        internal float Antialias;
    }

    private struct MediaToneMapConstants
    {
        /// <summary>
        /// Pad0 and Pad1 fill the first 16-byte row so the chroma values start on the next one.
        /// </summary>
        public float InputPeakNits, OutputPeakNits, Pad0, Pad1;
        /// <summary>
        /// Padding completes the second row, giving 32 bytes in all.
        /// </summary>
        public float ChromaWidth, ChromaHeight, ChromaOffsetX, Padding;
    }

    /// <summary>
    /// Sixteen bytes. IsFullRange and Matrix are passed to the shader as floats.
    /// </summary>
    private struct UyvyConstants
    {
        public float SourceWidth;
        public float SourceHeight;
        public float IsFullRange;
        public float Matrix;
    }

    private enum SceneOutputSource
    {
        Unavailable,
        Current,
        Spare
    }
}

/// <summary>
/// Typed source accepted by the default CPU-upload path: either a typed BGRA
/// frame or Skia pixels of a known alpha type.
/// </summary>
internal readonly ref struct D3D11CpuUploadSource
{
    /// <summary>
    /// Raw address of the first source row; nothing here owns or frees this memory.
    /// </summary>
    private readonly nint _pixels;
    private readonly int _stride;
    /// <summary>
    /// Byte length of the source span as computed by GetExtent from the size, stride and bytes per
    /// pixel.
    /// </summary>
    private readonly int _extent;
    private readonly VideoSurfaceDescriptor _descriptor;
    /// <summary>
    /// Null marks a source built from a frame; when set, it holds the Skia layout resized to the
    /// visible area.
    /// </summary>
    private readonly SKImageInfo? _skiaInfo;

    private D3D11CpuUploadSource(
        nint pixels, int width, int height, int stride, int extent,
        VideoSurfaceDescriptor descriptor, SKImageInfo? skiaInfo)
    {
        _pixels = pixels;
        Width = width;
        Height = height;
        _stride = stride;
        _extent = extent;
        _descriptor = descriptor;
        _skiaInfo = skiaInfo;
    }

    internal int Width { get; }

    internal int Height { get; }

    /// <summary>
    /// Only Bgra32 frames with a non-null pointer are accepted, and the surface descriptor is
    /// validated before the extent is computed at 4 bytes per pixel.
    /// </summary>
    internal static D3D11CpuUploadSource FromFrame(in FrameData frame)
    {
        if (frame.Format != FrameFormat.Bgra32)
            throw new NotSupportedException(
                "Raw CPU upload requires a typed BGRA frame.");
        if (frame.DataPointer == nint.Zero)
            throw new ArgumentException(
                "Frame pixels must be non-null.", nameof(frame));
        BgraPremultipliedRowCopy.ValidateSurface(frame.SurfaceDescriptor);
        var extent = BgraPremultipliedRowCopy.GetExtent(
            frame.Width, frame.Height, frame.Stride, 4);
        return new(frame.DataPointer, frame.Width, frame.Height,
            frame.Stride, extent, frame.SurfaceDescriptor, null);
    }

    /// <summary>
    /// The visible area may be smaller than the Skia allocation. The extent uses the image's own
    /// bytes per pixel, so non-BGRA color types are accepted here and converted later in CopyTo.
    /// The descriptor is left default because this path uses the Skia info instead.
    /// </summary>
    internal static D3D11CpuUploadSource FromSkiaPixels(
        SKImageInfo info, nint pixels, int stride,
        int visibleWidth, int visibleHeight)
    {
        if (pixels == nint.Zero)
            throw new ArgumentException(
                "Skia pixels must be non-null.", nameof(pixels));
        if (visibleWidth > info.Width || visibleHeight > info.Height)
            throw new ArgumentException(
                "Visible pixels must fit their Skia allocation.",
                nameof(info));
        if (info.AlphaType is not (SKAlphaType.Opaque
            or SKAlphaType.Premul or SKAlphaType.Unpremul))
            throw new NotSupportedException(
                "Skia upload requires a known alpha type.");
        var extent = BgraPremultipliedRowCopy.GetExtent(
            visibleWidth, visibleHeight, stride, info.BytesPerPixel);
        return new(pixels, visibleWidth, visibleHeight, stride, extent,
            default, info.WithSize(visibleWidth, visibleHeight));
    }

    internal void Validate()
    {
        // A default-constructed instance has a zero pointer and zero extent, so this check rejects
        // it.
        if (_pixels == nint.Zero || _extent <= 0)
            throw new InvalidOperationException(
                "Default CPU upload sources cannot be admitted.");
    }

    /// <summary>
    /// Copies the source pixels into the mapped upload rows after checking that
    /// they do not overlap. Skia input that is not already sRGB premultiplied BGRA
    /// is converted through an SKSurface that wraps the mapped pixels.
    /// </summary>
    internal unsafe void CopyTo(nint destination, int destinationStride)
    {
        Validate();
        if (destination == nint.Zero)
            throw new ArgumentException(
                "Mapped upload pixels must be non-null.", nameof(destination));
        // Mapped rows are always 4-byte BGRA, whatever the source pixel size.
        var destinationExtent = BgraPremultipliedRowCopy.GetExtent(
            Width, Height, destinationStride, 4);
        var source = new ReadOnlySpan<byte>((void*)_pixels, _extent);
        var mapped = new Span<byte>((void*)destination, destinationExtent);
        // Prevents reading from and writing to the same memory within one copy.
        if (source.Overlaps(mapped))
            throw new ArgumentException(
                "Source pixels must not alias the GPU upload mapping.",
                nameof(destination));

        // Frame sources are copied using their own surface descriptor.
        if (_skiaInfo is not { } sourceInfo)
        {
            BgraPremultipliedRowCopy.Copy(source, Width, Height, _stride,
                _descriptor, mapped, destinationStride);
            return;
        }
        // Skia BGRA premultiplied input with no color space, or with sRGB, is treated as already
        // matching the upload format, so it takes the same row copy as frames.
        if (sourceInfo.ColorType == SKColorType.Bgra8888 &&
            sourceInfo.AlphaType == SKAlphaType.Premul &&
            (sourceInfo.ColorSpace is null || sourceInfo.ColorSpace.IsSrgb))
        {
            BgraPremultipliedRowCopy.Copy(source, Width, Height, _stride,
                VideoSurfaceDescriptor.SdrBgra8SrgbFullPremultiplied,
                mapped, destinationStride);
            return;
        }

        // The converted output is always sRGB premultiplied BGRA, written directly into the mapped
        // upload memory.
        using var sourceColorSpace = SKColorSpace.CreateSrgb();
        var normalized = new SKImageInfo(
            Width, Height, SKColorType.Bgra8888,
            SKAlphaType.Premul, sourceColorSpace);
        using var sourceImage = SKImage.FromPixels(sourceInfo, _pixels, _stride)
            ?? throw new InvalidOperationException(
                "Cannot wrap Skia source pixels for upload conversion.");
        using var destinationSurface = SKSurface.Create(
            normalized, destination, destinationStride)
            ?? throw new InvalidOperationException(
                "Cannot wrap mapped pixels for Skia upload conversion.");
        // Clearing first means the source-over draw does not blend with leftover mapped bytes.
        // Flush makes Skia finish writing before the mapping is used.
        destinationSurface.Canvas.Clear(SKColors.Transparent);
        destinationSurface.Canvas.DrawImage(sourceImage, 0, 0);
        destinationSurface.Flush();
    }

    /// <summary>
    /// Like <see cref="CopyTo"/>, then un-premultiplies the mapped rows so they hold straight-alpha
    /// sRGB BGRA.
    /// </summary>
    internal unsafe void CopyStraightTo(nint destination, int destinationStride)
    {
        // Each row span covers Width*4 bytes, skipping stride padding, and the row offset is
        // computed in long so that y*stride cannot overflow int.
        CopyTo(destination, destinationStride);
        for (var y = 0; y < Height; y++)
        {
            var row = new Span<byte>((byte*)destination + (long)y * destinationStride, Width * 4);
            for (var x = 0; x < row.Length; x += 4)
            {
                int a = row[x + 3];
                // Alpha 0 would divide by zero, and alpha 255 leaves the channels unchanged, so
                // both are skipped.
                if (a is 0 or 255) continue;
                // Rounds to the nearest value: with a=128 and a channel of 64, (16320+64)/128 =
                // 128. A channel above its alpha is clamped, for example 200 with a=100 gives 510,
                // stored as 255.
                row[x] = (byte)Math.Min(255, (row[x] * 255 + a / 2) / a);
                row[x + 1] = (byte)Math.Min(255, (row[x + 1] * 255 + a / 2) / a);
                row[x + 2] = (byte)Math.Min(255, (row[x + 2] * 255 + a / 2) / a);
            }
        }
    }
}

/// <summary>
/// Every hook is optional. When a hook is absent, each method falls back to the normal device call
/// or does nothing.
/// </summary>
internal sealed class D3D11CompositorDeviceTestHooks
{
    private readonly Action? _afterOutputTransformRgbTextureCreated;
    private readonly Action? _beforeOutputTransformRgbTextureDisposed;
    private readonly Func<IDXGIKeyedMutex, IDXGIKeyedMutex>?
        _sharedOutputInitializationMutex;
    private readonly Func<ID3D11Device, ID3D11Texture2D,
        ID3D11ShaderResourceView>? _createCpuUploadView;
    private readonly Func<ID3D11Device, Texture2DDescription,
        ID3D11Texture2D>? _createCpuUploadTexture;

    public D3D11CompositorDeviceTestHooks(
        Action? afterOutputTransformRgbTextureCreated,
        Action? beforeOutputTransformRgbTextureDisposed,
        D3D11SkiaCanvasTestHooks? svgCanvasHooks = null,
        Func<IDXGIKeyedMutex, IDXGIKeyedMutex>?
            sharedOutputInitializationMutex = null,
        Func<ID3D11Device, ID3D11Texture2D, ID3D11ShaderResourceView>?
            createCpuUploadView = null,
        Func<ID3D11Device, Texture2DDescription, ID3D11Texture2D>?
            createCpuUploadTexture = null,
        Action<string>? canvasGeometryStage = null,
        Action<int, string, int?, Exception>?
            sharedOutputPublicationRejected = null)
    {
        _afterOutputTransformRgbTextureCreated =
            afterOutputTransformRgbTextureCreated;
        _beforeOutputTransformRgbTextureDisposed =
            beforeOutputTransformRgbTextureDisposed;
        _sharedOutputInitializationMutex = sharedOutputInitializationMutex;
        _createCpuUploadView = createCpuUploadView;
        _createCpuUploadTexture = createCpuUploadTexture;
        SvgCanvasHooks = svgCanvasHooks;
        CanvasGeometryStage = canvasGeometryStage;
        SharedOutputPublicationRejected =
            sharedOutputPublicationRejected;
    }

    internal D3D11SkiaCanvasTestHooks? SvgCanvasHooks { get; }
    internal Action<string>? CanvasGeometryStage { get; }
    internal Action<int, string, int?, Exception>?
        SharedOutputPublicationRejected { get; }

    /// <summary>
    /// With no override, the texture is created by the device from the same description.
    /// </summary>
    internal ID3D11Texture2D CreateCpuUploadTexture(
        ID3D11Device device, Texture2DDescription description) =>
        _createCpuUploadTexture is not null
            ? _createCpuUploadTexture(device, description)
            : device.CreateTexture2D(description);

    internal ID3D11ShaderResourceView CreateCpuUploadView(
        ID3D11Device device, ID3D11Texture2D texture) =>
        _createCpuUploadView is not null
            ? _createCpuUploadView(device, texture)
            : device.CreateShaderResourceView(texture);

    /// <summary>
    /// Returns the real mutex when no hook is set or when the hook returns null.
    /// </summary>
    internal IDXGIKeyedMutex SharedOutputInitializationMutex(
        IDXGIKeyedMutex actual) =>
        _sharedOutputInitializationMutex?.Invoke(actual) ?? actual;

    internal void AfterOutputTransformRgbTextureCreated() =>
        _afterOutputTransformRgbTextureCreated?.Invoke();

    internal void BeforeOutputTransformRgbTextureDisposed() =>
        _beforeOutputTransformRgbTextureDisposed?.Invoke();
}

/// <summary>
/// Immutable snapshot of preview transfer counters and the last source and destination sizes,
/// compared by value.
/// </summary>
internal readonly record struct PreviewGpuTransferSnapshot(
    long FrameCount,
    long DestinationBytes,
    long FullCanvasFrameCount,
    int LastSourceWidth,
    int LastSourceHeight,
    int LastDestinationWidth,
    int LastDestinationHeight);

internal static class D3D11CompositorOutputMetadataFactory
{
    /// <summary>
    /// Always tags the frame with the SDR BT.709 limited-range NV12 descriptor; the program span
    /// and camera timing are optional and default when omitted.
    /// </summary>
    internal static Nv12FrameMetadata CreateSdrNv12(
        long generation, long timestampNs,
        ProgramFrameSpan? programSpan = null,
        CameraProgramTimingStamp cameraTiming = default) =>
        new(generation, timestampNs,
            VideoSurfaceDescriptor.SdrNv12Bt709Limited,
            programSpan, cameraTiming);
}

/// <summary>
/// ReasonQueryFailure is nullable, so a notice can be sent with or without that text alongside the
/// diagnostic.
/// </summary>
internal readonly record struct GpuDeviceRemovedEventNotification(
    long Generation,
    GpuFaultDiagnostic Diagnostic,
    string? ReasonQueryFailure);
