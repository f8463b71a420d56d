/*
 * Turns a validated CPU camera frame, or a GPU RGB texture, into two compute-written output
 * textures: a full-size Y plane and a chroma plane whose size depends on the source layout.
 * Normalize sizes the textures through EnsureTextures, copies each raw plane into a dynamic upload
 * texture with UploadPlane, writes CameraPlaneConstants into the device's constant buffer, and
 * then Dispatch runs the device's compute shader over the raw views. NormalizeRgbTexture skips the
 * upload and passes the caller's view straight to Dispatch. Textures are reused while format, size
 * and upload mode stay the same, and ReleaseTextures drops them all together.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Converts a raw Windows camera frame to the luma/chroma texture pair that
/// the compositor's sampling paths already understand.
/// </summary>
internal sealed class CameraPlaneNormalizer : IDisposable
{
    /// <summary>
    /// Byte size of the constant block. Eight uints make 32 bytes, a multiple of the 16 bytes
    /// Direct3D 11 requires for constant buffers, which is why Pad0 and Pad1 exist.
    /// </summary>
    internal static readonly int ConstantsSize = Unsafe.SizeOf<CameraPlaneConstants>();

    /// <summary>
    /// Codes written into RawKind. The struct that carries them must match the compute shader, so
    /// these values pair with its branches. Gray is also the fallback branch in Normalize.
    /// </summary>
    private const uint KindUyvy = 0;
    private const uint KindYuy2 = 1;
    private const uint KindYvyu = 2;
    private const uint KindI420 = 3;
    private const uint KindBgra = 4;
    private const uint KindGray = 5;
    private const uint KindV210 = 6;

    // Raw compositor sources also need an upload texture and matching SRV.
    private readonly ID3D11Texture2D?[] _raw = new ID3D11Texture2D?[3];
    /// <summary>
    /// Slot 0 holds the only raw plane for packed, BGRA, V210 and Gray frames. Slots 1 and 2 hold
    /// I420's U and V planes and stay null otherwise, which Dispatch relies on when it binds them
    /// unconditionally.
    /// </summary>
    private readonly ID3D11ShaderResourceView?[] _rawSrv = new ID3D11ShaderResourceView?[3];

    private ID3D11Texture2D? _y;
    private ID3D11Texture2D? _uv;
    private ID3D11ShaderResourceView? _ySrv;
    private ID3D11ShaderResourceView? _uvSrv;
    private ID3D11UnorderedAccessView? _yUav;
    private ID3D11UnorderedAccessView? _uvUav;
    /// <summary>
    /// _format, _width, _height and _hasUploadPlanes form the key that EnsureTextures compares when
    /// deciding whether the current textures can be reused.
    /// </summary>
    private VideoPixelFormat _format;
    private int _width;
    private int _height;
    private bool _hasUploadPlanes;

    /// <summary>Luma/RGB source bound to the draw stage. Valid until the next normalisation.</summary>
    public ID3D11ShaderResourceView? YSrv => _ySrv;

    /// <summary>Interleaved chroma source bound as shader stage 1.</summary>
    public ID3D11ShaderResourceView? UvSrv => _uvSrv;

    /// <summary>Full-resolution normalised Y or RGB texture for the virtual-camera path.</summary>
    internal ID3D11Texture2D? YTexture => _y;

    /// <summary>Half-size interleaved chroma texture paired with <see cref="YTexture"/>.</summary>
    internal ID3D11Texture2D? UvTexture => _uv;

    /// <summary>
    /// Accepts only fully specified frames in a raw camera layout this class can normalise.
    /// </summary>
    public static bool Supports(VideoSurfaceDescriptor surface) => surface.IsSpecified &&
        surface.PixelFormat switch
        {
            VideoPixelFormat.Yuy2 or VideoPixelFormat.Uyvy or VideoPixelFormat.Yvyu or
            VideoPixelFormat.I420 or VideoPixelFormat.Gray or VideoPixelFormat.V210 => true,
            VideoPixelFormat.Bgra => surface.AlphaMode == VideoAlphaMode.Straight,
            _ => false
        };

    /// <summary>Chroma texture units, excluding odd padding owned by the row stride.</summary>
    public static (int Width, int Height) ChromaSizeOf(VideoPixelFormat format, int width, int height) =>
        format switch
        {
            VideoPixelFormat.Yuy2 or VideoPixelFormat.Uyvy or VideoPixelFormat.Yvyu or VideoPixelFormat.V210 =>
                (width / 2, height),
            VideoPixelFormat.I420 => (width / 2, height / 2),
            VideoPixelFormat.Bgra => (width, height),
            VideoPixelFormat.Gray => (1, 1),
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not a raw camera layout.")
        };

    /// <summary>
    /// Normalises one validated CPU frame. The caller still owns synchronous
    /// upload, two-slot switching and the single-device thread.
    /// </summary>
    public unsafe bool Normalize(
        D3D11CompositorDevice device, nint data, int width, int height,
        int stride, VideoSurfaceDescriptor surface)
    {
        var d3dDevice = device.RawDevice;
        var context = device.Context;
        var shader = device.CameraPlaneNormalizeCS;
        var constants = device.CameraPlaneCB;
        // Missing device resources give false rather than an exception, while malformed frames
        // below throw instead.
        if (d3dDevice is null || context is null || shader is null || constants is null) return false;
        // (width | height) & 1 is nonzero when either side is odd, so 1919x1080 is rejected,
        // because chroma sizes halve by integer division. TryGetRequiredBytes checks the stride
        // and byte count for the layout before any pointer is read.
        if (!Supports(surface) || data == 0 || width <= 0 || height <= 0 ||
            ((width | height) & 1) != 0 ||
            !CpuVideoFrameLayout.TryGetRequiredBytes(width, height, stride, surface, out _))
        {
            throw new ArgumentException(
                $"Not a normalisable camera frame: {surface.PixelFormat} {width}x{height} stride {stride}.");
        }

        var format = surface.PixelFormat;
        // Allocates or reuses the raw upload planes and outputs. False means a texture or view
        // could not be created, and nothing usable remains.
        if (!EnsureTextures(d3dDevice, format, width, height, withUploadPlanes: true)) return false;

        var source = (byte*)data;
        uint rawKind;
        uint unitsX;
        uint unitsY;
        switch (format)
        {
            // Packed 4:2:2 rows hold one 4-byte macropixel per two pixels. A 1920-wide row
            // therefore copies 3840 bytes into a 960-texel BGRA upload texture, and the shader
            // runs one unit per macropixel.
            case VideoPixelFormat.Yuy2 or VideoPixelFormat.Uyvy or VideoPixelFormat.Yvyu:
                UploadPlane(context, _raw[0]!, source, stride, width * 2, height);
                rawKind = format switch
                {
                    VideoPixelFormat.Yuy2 => KindYuy2,
                    VideoPixelFormat.Uyvy => KindUyvy,
                    _ => KindYvyu
                };
                unitsX = (uint)(width / 2);
                unitsY = (uint)height;
                break;
            case VideoPixelFormat.I420:
                // I420 carries three planes. The U and V offsets and their shared stride come from
                // CpuVideoFrameLayout using the luma stride and height, and each chroma plane is
                // half size, e.g. 960x540 for 1920x1080.
                var chromaStride = CpuVideoFrameLayout.Yuv420PChromaStride(stride);
                UploadPlane(context, _raw[0]!, source, stride, width, height);
                UploadPlane(context, _raw[1]!, source + CpuVideoFrameLayout.Yuv420PUOffset(stride, height), chromaStride, width / 2, height / 2);
                UploadPlane(context, _raw[2]!, source + CpuVideoFrameLayout.Yuv420PVOffset(stride, height), chromaStride, width / 2, height / 2);
                rawKind = KindI420;
                unitsX = (uint)(width / 2);
                unitsY = (uint)(height / 2);
                break;
            case VideoPixelFormat.Bgra:
                UploadPlane(context, _raw[0]!, source, stride, width * 4, height);
                rawKind = KindBgra;
                unitsX = (uint)width;
                unitsY = (uint)height;
                break;
            // V210 packs six pixels into four 32-bit words, so units are groups of six rounded up:
            // 1920 gives 320 and 1924 gives 321.
            case VideoPixelFormat.V210:
                UploadPlane(context, _raw[0]!, source, stride, (int)V210Layout.MinimumRowBytes(width), height);
                rawKind = KindV210;
                unitsX = (uint)((width + 5) / 6);
                unitsY = (uint)height;
                break;
            default:
                // Only Gray reaches this branch, because Supports admits no format outside the
                // cases above. It uses one byte per pixel.
                UploadPlane(context, _raw[0]!, source, stride, width, height);
                rawKind = KindGray;
                unitsX = (uint)width;
                unitsY = (uint)height;
                break;
        }

        // Holds the device's immediate-context scope while the constant buffer is mapped and the
        // dispatch runs.
        using var scope = device.EnterImmediateContextScope();
        // WriteDiscard replaces the whole buffer, so the whole struct is written each frame, and
        // fields absent from the initializer are zero.
        var mapped = context.Map(constants, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        if (mapped.DataPointer == 0) return false;
        try
        {
            // StudioRgb is set only for BGRA in studio range. FullRange comes from the surface
            // colour range for every layout.
            Unsafe.Write(mapped.DataPointer.ToPointer(), new CameraPlaneConstants
            {
                RawKind = rawKind, UnitsX = unitsX, UnitsY = unitsY,
                StudioRgb = format == VideoPixelFormat.Bgra &&
                    surface.Color.Range == VideoColorRange.Studio ? 1u : 0u,
                PixelWidth = (uint)width,
                FullRange = surface.Color.Range == VideoColorRange.Full ? 1u : 0u
            });
        }
        finally { context.Unmap(constants, 0); }

        // V210 binds its raw plane as a word input, and every other layout binds it as a byte
        // input.
        Dispatch(context, shader, constants, _rawSrv[0]!, unitsX, unitsY, rawKind == KindV210);
        return true;
    }

    /// <summary>
    /// Normalises a GPU-resident RGB source, such as decoder texture slices or
    /// a virtual-camera sender, through the BGRA path.
    /// </summary>
    public unsafe bool NormalizeRgbTexture(
        D3D11CompositorDevice device, ID3D11ShaderResourceView source, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(source);
        var d3dDevice = device.RawDevice;
        var context = device.Context;
        var shader = device.CameraPlaneNormalizeCS;
        var constants = device.CameraPlaneCB;
        if (d3dDevice is null || context is null || shader is null || constants is null) return false;
        // Same even-size rule as Normalize. There is no byte layout to check because the source is
        // already on the GPU.
        if (width <= 0 || height <= 0 || ((width | height) & 1) != 0)
            throw new ArgumentException($"Not a normalisable camera texture: {width}x{height}.");
        // Uses BGRA output sizing without upload planes. Because _hasUploadPlanes is part of the
        // reuse key, alternating with CPU BGRA frames of the same size rebuilds the textures each
        // time.
        if (!EnsureTextures(d3dDevice, VideoPixelFormat.Bgra, width, height, withUploadPlanes: false))
            return false;

        using var _ = device.EnterImmediateContextScope();
        var mapped = context.Map(constants, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        if (mapped.DataPointer == 0) return false;
        try
        {
            // PixelWidth and FullRange stay zero on this path.
            Unsafe.Write(mapped.DataPointer.ToPointer(), new CameraPlaneConstants
            {
                RawKind = KindBgra, UnitsX = (uint)width, UnitsY = (uint)height,
                StudioRgb = 0
            });
        }
        finally { context.Unmap(constants, 0); }

        // The caller's view goes straight to slot 0. Slots 1 and 2 bind null because no upload
        // planes exist in this mode.
        Dispatch(context, shader, constants, source, (uint)width, (uint)height, false);
        return true;
    }

    /// <summary>Binds plane 0 either as a byte input or, for word-packed layouts, as a word input.</summary>
    private void Dispatch(
        ID3D11DeviceContext context, ID3D11ComputeShader shader,
        ID3D11Buffer constants, ID3D11ShaderResourceView plane0,
        uint unitsX, uint unitsY, bool words)
    {
        try
        {
            // Clears any predicate left on the context so that an earlier query cannot skip the
            // dispatch.
            context.SetPredication(null, false);
            context.CSSetShader(shader);
            context.CSSetConstantBuffer(0, constants);
            // Slots 0 and 3 are alternatives: exactly one receives plane0 and the other gets null,
            // chosen by words.
            context.CSSetShaderResource(0, words ? null : plane0);
            context.CSSetShaderResource(1, _rawSrv[1]);
            context.CSSetShaderResource(2, _rawSrv[2]);
            context.CSSetShaderResource(3, words ? plane0 : null);
            // Both outputs are written through their UAVs. The ! relies on EnsureTextures having
            // succeeded first.
            context.CSSetUnorderedAccessView(0, _yUav!);
            context.CSSetUnorderedAccessView(1, _uvUav!);
            // Ceiling division by 16 in each direction, so a partial tile still gets a group: 960
            // units give 60 groups and 970 give 61.
            context.Dispatch((unitsX + 15) / 16, (unitsY + 15) / 16, 1);
        }
        finally
        {
            // Unbinding in finally, even when a call above throws, leaves the outputs free for the
            // draw stage to bind as shader resources. Direct3D 11 does not keep one resource bound
            // for both reading and writing.
            context.CSSetUnorderedAccessView(0, null);
            context.CSSetUnorderedAccessView(1, null);
            context.CSSetShaderResource(0, null);
            context.CSSetShaderResource(1, null);
            context.CSSetShaderResource(2, null);
            context.CSSetShaderResource(3, null);
            context.CSSetConstantBuffer(0, null);
        }
    }

    private bool EnsureTextures(
        ID3D11Device device, VideoPixelFormat format, int width, int height, bool withUploadPlanes)
    {
        // Reuse happens only on an exact match of format, size and upload mode. Any difference
        // rebuilds everything.
        if (_y is not null && _format == format && _width == width && _height == height &&
            _hasUploadPlanes == withUploadPlanes)
        {
            return true;
        }
        // Everything is released before creation, so a rebuild never mixes textures from the
        // previous key with new ones.
        ReleaseTextures();

        // CreateUploadPlanes releases everything itself when it fails.
        if (withUploadPlanes && !CreateUploadPlanes(device, format, width, height)) return false;

        // Chroma size follows ChromaSizeOf: half width for 4:2:2 and V210, half in both directions
        // for I420, full size for BGRA, and a 1x1 placeholder for Gray.
        var (chromaWidth, chromaHeight) = ChromaSizeOf(format, width, height);
        // V210 gets 16-bit outputs (R16, R16G16) for its 10-bit samples. All other layouts use
        // 8-bit outputs.
        var v210 = format == VideoPixelFormat.V210;
        if (!CreateOutput(device, width, height,
                v210 ? Format.R16_UNorm : Format.R8_UNorm, out _y, out _ySrv, out _yUav) ||
            !CreateOutput(device, chromaWidth, chromaHeight,
                v210 ? Format.R16G16_UNorm : Format.R8G8_UNorm, out _uv, out _uvSrv, out _uvUav))
        {
            // CreateOutput may leave partly created objects in the fields, and this release
            // disposes them.
            ReleaseTextures();
            return false;
        }

        // The key is recorded only after every resource exists.
        _format = format;
        _width = width;
        _height = height;
        _hasUploadPlanes = withUploadPlanes;
        return true;
    }

    private bool CreateUploadPlanes(
        ID3D11Device device, VideoPixelFormat format, int width, int height)
    {
        switch (format)
        {
            case VideoPixelFormat.Yuy2 or VideoPixelFormat.Uyvy or VideoPixelFormat.Yvyu:
                // One BGRA texel per 4-byte macropixel, matching the width * 2 row bytes that
                // Normalize uploads.
                if (!CreateRaw(device, 0, width / 2, height, Format.B8G8R8A8_UNorm)) return false;
                break;
            case VideoPixelFormat.I420:
                if (!CreateRaw(device, 0, width, height, Format.R8_UNorm) ||
                    !CreateRaw(device, 1, width / 2, height / 2, Format.R8_UNorm) ||
                    !CreateRaw(device, 2, width / 2, height / 2, Format.R8_UNorm)) return false;
                break;
            case VideoPixelFormat.Bgra:
                if (!CreateRaw(device, 0, width, height, Format.B8G8R8A8_UNorm)) return false;
                break;
            case VideoPixelFormat.V210:
                // The upload width is the V210 row size in 32-bit words, which the shader reads as
                // R32_UInt.
                var words = (int)(V210Layout.MinimumRowBytes(width) / 4L);
                if (!CreateRaw(device, 0, words, height, Format.R32_UInt))
                    return false;
                break;
            default:
                if (!CreateRaw(device, 0, width, height, Format.R8_UNorm)) return false;
                break;
        }
        return true;
    }

    private bool CreateRaw(ID3D11Device device, int index, int width, int height, Format format)
    {
        // Dynamic usage with CPU write access lets UploadPlane map the texture each frame with
        // WriteDiscard.
        var texture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic, BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.Write
        });
        // Failure releases every texture, including planes created earlier in the same rebuild.
        if (texture is null) { ReleaseTextures(); return false; }
        var view = device.CreateShaderResourceView(texture);
        if (view is null) { texture.Dispose(); ReleaseTextures(); return false; }
        _raw[index] = texture;
        _rawSrv[index] = view;
        return true;
    }

    private static bool CreateOutput(
        ID3D11Device device, int width, int height, Format format,
        out ID3D11Texture2D? texture, out ID3D11ShaderResourceView? view,
        out ID3D11UnorderedAccessView? unordered)
    {
        // The out values are cleared first, so a failed texture creation leaves no stale views in
        // the caller's fields.
        view = null;
        unordered = null;
        // Default usage with SRV and UAV binding: the compute shader writes through the UAV, and
        // later stages read through the SRV.
        texture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess
        });
        if (texture is null) return false;
        view = device.CreateShaderResourceView(texture);
        unordered = device.CreateUnorderedAccessView(texture);
        // If either view is missing, the texture is still handed out so that the caller's
        // ReleaseTextures can dispose it.
        return view is not null && unordered is not null;
    }

    private static unsafe void UploadPlane(
        ID3D11DeviceContext context, ID3D11Texture2D texture,
        byte* source, int stride, int rowBytes, int rows)
    {
        // Only the visible bytes of each row are copied into the mapped row pitch.
        var mapped = context.Map(texture, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // The destination pitch must hold one visible row. A smaller pitch throws, and finally
            // still unmaps.
            if (mapped.DataPointer == 0 || mapped.RowPitch < rowBytes)
                throw new InvalidOperationException("The mapped camera plane cannot hold its visible row.");
            var destination = (byte*)mapped.DataPointer;
            // Fast path: when the source stride and mapped pitch both equal the visible row size,
            // the plane is one contiguous block, e.g. 3840 x 1080 bytes for a 1920-wide YUY2
            // frame.
            if (stride == rowBytes && mapped.RowPitch == rowBytes)
            {
                var rowCount = (long)rowBytes * rows;
                Buffer.MemoryCopy(source, destination, rowCount, rowCount);
                return;
            }
            // Otherwise rows are copied one at a time, skipping padding in both the source stride
            // and the destination pitch. Offsets use long so large planes do not overflow int.
            for (var row = 0; row < rows; row++)
            {
                Buffer.MemoryCopy(
                    source + (long)row * stride, destination + (long)row * mapped.RowPitch,
                    mapped.RowPitch, rowBytes);
            }
        }
        finally { context.Unmap(texture, 0); }
    }

    private void ReleaseTextures()
    {
        // Views are disposed before the textures they refer to.
        for (var index = 0; index < _raw.Length; index++)
        {
            _rawSrv[index]?.Dispose();
            _rawSrv[index] = null;
            _raw[index]?.Dispose();
            _raw[index] = null;
        }
        _uvUav?.Dispose();
        _uvUav = null;
        _uvSrv?.Dispose();
        _uvSrv = null;
        _uv?.Dispose();
        _uv = null;
        _yUav?.Dispose();
        _yUav = null;
        _ySrv?.Dispose();
        _ySrv = null;
        _y?.Dispose();
        _y = null;
        // Resetting the key while _y is null forces the next EnsureTextures to rebuild.
        _format = default;
        _width = 0;
        _height = 0;
        _hasUploadPlanes = false;
    }

    /// <summary>Releases every normalisation texture and view.</summary>
    public void Dispose() => ReleaseTextures();

    /// <summary>Must match <c>CameraPlaneNormalizeCS</c>.</summary>
    internal struct CameraPlaneConstants
    {
        public uint RawKind;
        public uint UnitsX;
        public uint UnitsY;
        public uint StudioRgb;
        /// <summary>
        /// PixelWidth is the frame width in pixels, separate from UnitsX, which counts shader work
        /// units.
        /// </summary>
        public uint PixelWidth;
        public uint FullRange;
        public uint Pad0;
        public uint Pad1;
    }
}
