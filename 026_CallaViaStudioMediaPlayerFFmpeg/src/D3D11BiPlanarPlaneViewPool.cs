/*
 * Checks that a native D3D11 device and decoder array texture can be sampled as NV12 or P010
 * planes, and if so wraps both in a pool with one empty luma slot and one empty chroma view slot
 * per array slice. TryCreate runs the checks in a fixed order. Each rejection records one fallback
 * in telemetry and returns an unavailable descriptor naming the reason. A pool takes added COM
 * references to the device and texture and hands its DisposeNative method to a lifetime object.
 * Frame acquire, frame release and owner retirement all go through that lifetime object, and the
 * native references are released at most once.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed partial class D3D11BiPlanarPlaneViewPool
{
    /// <summary>
    /// IUnknown's IID. Querying it gives the object's canonical identity pointer, so two interface
    /// pointers on the same COM object compare equal.
    /// </summary>
    private static readonly Guid IUnknownInterfaceId = new("00000000-0000-0000-C000-000000000046");

    private readonly ID3D11Device _device;
    private readonly ID3D11Texture2D _texture;
    /// <summary>
    /// Indexed by array slice and null until a view is stored. DisposeNative releases any slot that
    /// is filled.
    /// </summary>
    private readonly ID3D11ShaderResourceView?[] _yViews;
    private readonly ID3D11ShaderResourceView?[] _uvViews;
    private readonly MediaArraySliceSrvTelemetry _telemetry;
    private readonly MediaArraySlicePoolLifetime _lifetime;
    private readonly int _textureWidth;
    private readonly int _textureHeight;
    private readonly VideoPixelFormat _pixelFormat;
    private readonly long _generation;
    private readonly long _deviceEpoch;
    private readonly Lock _viewCreationSync = new();
    private int _viewFailureReason;
    /// <summary>
    /// A 0/1 flag flipped atomically, so the native release body runs once even if it is called
    /// again or from two threads.
    /// </summary>
    private int _nativeDisposed;

    /// <summary>
    /// Takes over the references already added by TryCreate. The pool's dispose path is
    /// DisposeNative, reached through _lifetime.
    /// </summary>
    private D3D11BiPlanarPlaneViewPool(
        ID3D11Device device,
        ID3D11Texture2D texture,
        in Texture2DDescription description,
        long generation,
        long deviceEpoch,
        MediaArraySliceSrvTelemetry telemetry)
    {
        _device = device;
        _texture = texture;
        // One slot per slice. For example, an 8-slice decoder texture gets 8 Y slots and 8 UV
        // slots.
        _yViews = new ID3D11ShaderResourceView?[description.ArraySize];
        _uvViews = new ID3D11ShaderResourceView?[description.ArraySize];
        _textureWidth = (int)description.Width;
        _textureHeight = (int)description.Height;
        _pixelFormat = ToDomainPixelFormat(description.Format);
        _generation = generation;
        _deviceEpoch = deviceEpoch;
        _telemetry = telemetry;
        _lifetime = new MediaArraySlicePoolLifetime(
            telemetry,
            generation,
            deviceEpoch,
            DisposeNative);
    }

    internal nint TexturePointer => _texture.NativePointer;

    /// <summary>
    /// Rejections come in this order: null handles, device ownership mismatch, non-NV12/P010
    /// format, single-slice texture, mips or multisampling, missing decoder bind, missing
    /// shader-resource bind, then the device cannot shader-sample the format. Only on true does the
    /// pool own the two references.
    /// </summary>
    internal static bool TryCreate(
        nint devicePointer,
        nint texturePointer,
        long generation,
        long deviceEpoch,
        MediaArraySliceSrvTelemetry telemetry,
        out D3D11BiPlanarPlaneViewPool? pool,
        out D3D11BiPlanarPlaneViewDescriptor failure)
    {
        pool = null;
        failure = default;
        // Checked before any AddRef, so this path has nothing to release.
        if (devicePointer == 0 || texturePointer == 0)
        {
            failure = CreateFailure(
                generation,
                deviceEpoch,
                VideoPixelFormat.Unknown,
                D3D11BiPlanarPlaneViewFallbackReason.NullNativeHandle,
                telemetry);
            return false;
        }

        // These locals own the added references until the pool takes them. The finally block
        // releases whichever are still set.
        ID3D11Texture2D? addedTexture = null;
        ID3D11Device? addedDevice = null;
        try
        {
            // The texture reference is added first so its description can be read. Every later
            // false return releases it in finally.
            addedTexture = OwnTexture2D(texturePointer);
            if (!IsTextureOwnedByDevice(texturePointer, devicePointer))
            {
                failure = CreateFailure(
                    generation,
                    deviceEpoch,
                    VideoPixelFormat.Unknown,
                    D3D11BiPlanarPlaneViewFallbackReason.DeviceOwnershipMismatch,
                    telemetry);
                return false;
            }

            Texture2DDescription description = addedTexture.Description;
            VideoPixelFormat pixelFormat = ToDomainPixelFormat(description.Format);
            // Formats other than NV12 and P010 map to Unknown. Such textures are rejected, and the
            // descriptor carries that mapped format.
            if (pixelFormat is not VideoPixelFormat.Nv12 and not VideoPixelFormat.P010)
            {
                failure = CreateFailure(
                    generation,
                    deviceEpoch,
                    pixelFormat,
                    D3D11BiPlanarPlaneViewFallbackReason.UnsupportedPixelFormat,
                    telemetry);
                return false;
            }

            // ArraySize 1 or 0 is rejected, so every pool covers at least two slices.
            if (description.ArraySize <= 1)
            {
                failure = CreateFailure(
                    generation,
                    deviceEpoch,
                    pixelFormat,
                    D3D11BiPlanarPlaneViewFallbackReason.NotArrayTexture,
                    telemetry);
                return false;
            }

            if (description.MipLevels != 1 || description.SampleDescription.Count != 1)
            {
                failure = CreateFailure(
                    generation,
                    deviceEpoch,
                    pixelFormat,
                    D3D11BiPlanarPlaneViewFallbackReason.UnsupportedTextureShape,
                    telemetry);
                return false;
            }

            // The decoder bind and the shader-resource bind are tested separately so each missing
            // bind reports its own reason.
            if ((description.BindFlags & BindFlags.Decoder) == 0)
            {
                failure = CreateFailure(
                    generation,
                    deviceEpoch,
                    pixelFormat,
                    D3D11BiPlanarPlaneViewFallbackReason.MissingVideoDecoderBind,
                    telemetry);
                return false;
            }

            if ((description.BindFlags & BindFlags.ShaderResource) == 0)
            {
                failure = CreateFailure(
                    generation,
                    deviceEpoch,
                    pixelFormat,
                    D3D11BiPlanarPlaneViewFallbackReason.MissingShaderResourceBind,
                    telemetry);
                return false;
            }

            // The device reference is added only after every texture check passes, so earlier
            // failures release just the texture.
            addedDevice = OwnDevice(devicePointer);
            // The device is asked about the same format as the texture, and it must report
            // ShaderSample support for that format.
            Format luminanceFormat = pixelFormat == VideoPixelFormat.P010 ? Format.P010 : Format.NV12;
            if ((addedDevice.CheckFormatSupport(luminanceFormat) & FormatSupport.ShaderSample) == 0)
            {
                failure = CreateFailure(
                    generation,
                    deviceEpoch,
                    pixelFormat,
                    pixelFormat == VideoPixelFormat.P010
                        ? D3D11BiPlanarPlaneViewFallbackReason.P010ShaderSampleUnavailable
                        : D3D11BiPlanarPlaneViewFallbackReason.Nv12ShaderSampleUnavailable,
                    telemetry);
                return false;
            }

            // Nulling the locals after construction hands ownership to the pool, so the finally
            // block does not release them.
            pool = new D3D11BiPlanarPlaneViewPool(addedDevice, addedTexture, description, generation, deviceEpoch, telemetry);
            addedDevice = null;
            addedTexture = null;
            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"D3D11 bi-planar array-slice pool creation failed: {ex.Message}");
            // Any exception is reported as ViewCreationFailed with Unknown format, even if the
            // format was already read.
            failure = CreateFailure(
                generation,
                deviceEpoch,
                VideoPixelFormat.Unknown,
                D3D11BiPlanarPlaneViewFallbackReason.ViewCreationFailed,
                telemetry);
            return false;
        }
        finally
        {
            addedDevice?.Dispose();
            addedTexture?.Dispose();
        }
    }

    internal bool TryAcquireFrameReference() => _lifetime.TryAcquireFrameReference();

    internal void RecordDirectPublication()
    {
        _telemetry.RecordDirectPublication();
    }

    internal void ReleaseFrameReference()
    {
        _lifetime.ReleaseFrameReference();
    }

    internal void RetireOwner()
    {
        _lifetime.RetireOwner();
    }

    /// <summary>
    /// The exchange makes repeat calls return at once. Per slice, the UV view is released before
    /// the Y view, and the texture and device go last.
    /// </summary>
    private void DisposeNative()
    {
        if (Interlocked.Exchange(ref _nativeDisposed, 1) != 0)
        {
            return;
        }

        for (var index = 0; index < _yViews.Length; index++)
        {
            _uvViews[index]?.Dispose();
            _uvViews[index] = null;
            _yViews[index]?.Dispose();
            _yViews[index] = null;
        }
        _texture.Dispose();
        _device.Dispose();
    }

    /// <summary>
    /// Records the fallback before building the descriptor, so each false return in TryCreate logs
    /// exactly one fallback.
    /// </summary>
    private static D3D11BiPlanarPlaneViewDescriptor CreateFailure(
        long generation,
        long deviceEpoch,
        VideoPixelFormat pixelFormat,
        D3D11BiPlanarPlaneViewFallbackReason reason,
        MediaArraySliceSrvTelemetry telemetry)
    {
        telemetry.RecordFallback(generation, deviceEpoch, reason);
        return D3D11BiPlanarPlaneViewDescriptor.Unavailable(
            pixelFormat,
            generation,
            deviceEpoch,
            reason);
    }

    private static VideoPixelFormat ToDomainPixelFormat(Format format)
        => format switch
        {
            Format.NV12 => VideoPixelFormat.Nv12,
            Format.P010 => VideoPixelFormat.P010,
            _ => VideoPixelFormat.Unknown
        };

    /// <summary>
    /// Adds a reference so the wrapper's later Dispose balances only its own. If the wrapper
    /// constructor throws, the added reference is released and the exception rethrown.
    /// </summary>
    private static ID3D11Texture2D OwnTexture2D(nint pointer)
    {
        Marshal.AddRef(pointer);
        try
        {
            return new ID3D11Texture2D(pointer);
        }
        catch
        {
            Marshal.Release(pointer);
            throw;
        }
    }

    private static ID3D11Device OwnDevice(nint pointer)
    {
        Marshal.AddRef(pointer);
        try
        {
            return new ID3D11Device(pointer);
        }
        catch
        {
            Marshal.Release(pointer);
            throw;
        }
    }

    /// <summary>
    /// Returns false if either IUnknown query fails. The finally block releases every identity
    /// reference the queries added, including the left one when the right query fails.
    /// </summary>
    private static bool HaveSameComIdentity(nint left, nint right)
    {
        nint leftUnknown = nint.Zero;
        nint rightUnknown = nint.Zero;
        Guid iid = IUnknownInterfaceId;
        try
        {
            if (Marshal.QueryInterface(left, in iid, out leftUnknown) < 0
                || Marshal.QueryInterface(right, in iid, out rightUnknown) < 0)
            {
                return false;
            }

            return leftUnknown == rightUnknown;
        }
        finally
        {
            if (rightUnknown != nint.Zero)
            {
                Marshal.Release(rightUnknown);
            }
            if (leftUnknown != nint.Zero)
            {
                Marshal.Release(leftUnknown);
            }
        }
    }
}
