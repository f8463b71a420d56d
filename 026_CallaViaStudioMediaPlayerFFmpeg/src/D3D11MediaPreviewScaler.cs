/*
 * Scales one slice of a decoder array texture to an NV12 frame with the D3D11 video processor and
 * copies its Y and UV planes into caller memory. EnsureConfigured builds a full resource set and
 * caches it, keyed by device pointer, texture pointer and the input and output sizes. The set
 * holds added device and texture references, video interfaces, one input view per slice, an output
 * texture and view, and a CPU-readable staging texture. TryScaleAndReadback then blits, copies to
 * staging, maps and copies rows. Any exception records its HRESULT and the step that threw,
 * releases everything and sets _unavailable. Nothing in the class clears that flag, so all later
 * calls return false.
 */
using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed class D3D11MediaPreviewScaler : IDisposable
{
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _deviceContext;
    private ID3D11VideoDevice? _videoDevice;
    private ID3D11VideoContext? _videoContext;
    private ID3D11Texture2D? _inputTexture;
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    private ID3D11VideoProcessorInputView[]? _inputViews;
    private ID3D11Texture2D? _outputTexture;
    private ID3D11VideoProcessorOutputView? _outputView;
    private ID3D11Texture2D? _stagingTexture;
    private IntPtr _devicePointer;
    private IntPtr _inputTexturePointer;
    private int _inputWidth;
    private int _inputHeight;
    private int _outputWidth;
    private int _outputHeight;
    /// <summary>
    /// Set only by caught exceptions and never reset. After one failure every call fails, even with
    /// new pointers or sizes.
    /// </summary>
    private bool _unavailable;
    private bool _disposed;
    /// <summary>
    /// Updated before each native step so the catch blocks can report which step threw.
    /// </summary>
    private D3D11MediaPreviewFailureStage _currentStage;
    /// <summary>
    /// A single-element stream array reused by every blit. DisposeResources clears its entry.
    /// </summary>
    private readonly VideoProcessorStream[] _streams = new VideoProcessorStream[1];

    internal D3D11MediaPreviewScaler()
    {
    }

    internal int LastFailureHResult { get; private set; }

    internal D3D11MediaPreviewFailureStage LastFailureStage { get; private set; }

    /// <summary>
    /// Both destination pitches must be at least outputWidth. The Y destination receives
    /// outputHeight rows and the UV destination outputHeight/2 rows, each outputWidth bytes. For
    /// example, for 640x360 that is 360 Y rows and 180 UV rows.
    /// </summary>
    internal unsafe bool TryScaleAndReadback(
        IntPtr devicePointer,
        IntPtr inputTexturePointer,
        int inputArraySlice,
        int inputWidth,
        int inputHeight,
        int outputWidth,
        int outputHeight,
        byte* destinationY,
        int destinationYRowPitch,
        byte* destinationUv,
        int destinationUvRowPitch)
    {
        // This guard returns false without changing LastFailure values unless EnsureConfigured
        // itself caught an exception. The unsigned comparison also rejects negative slices,
        // because -1 becomes 4294967295.
        if (_disposed
            || destinationY == null
            || destinationUv == null
            || destinationYRowPitch < outputWidth
            || destinationUvRowPitch < outputWidth
            || !EnsureConfigured(devicePointer, inputTexturePointer, inputWidth, inputHeight, outputWidth, outputHeight)
            || _inputViews == null
            || (uint)inputArraySlice >= (uint)_inputViews.Length)
        {
            return false;
        }

        try
        {
            // Stream 0 reads the input view of the requested slice, which was built for that slice
            // during configuration.
            _streams[0] = new VideoProcessorStream
            {
                Enable = true,
                InputSurface = _inputViews[inputArraySlice]
            };

            _currentStage = D3D11MediaPreviewFailureStage.VideoProcessorBlt;
            // Blits output frame 0 from one stream, using the rectangles set in EnsureConfigured.
            _videoContext!.VideoProcessorBlt(_processor!, _outputView!, 0, 1, _streams);
            _currentStage = D3D11MediaPreviewFailureStage.CopyResource;
            // The render-target output has default usage and cannot be mapped by the CPU, so it is
            // copied into the staging texture created with CPU read access.
            _deviceContext!.CopyResource(_stagingTexture!, _outputTexture!);
            _currentStage = D3D11MediaPreviewFailureStage.Map;
            MappedSubresource mapped = _deviceContext.Map(_stagingTexture!, 0, MapMode.Read);
            try
            {
                _currentStage = D3D11MediaPreviewFailureStage.CpuCopy;
                bool copied = CopyMappedNv12(
                    mapped,
                    outputWidth,
                    outputHeight,
                    destinationY,
                    destinationYRowPitch,
                    destinationUv,
                    destinationUvRowPitch);
                // A rejected copy is not an exception, so HRESULT 0 is recorded and the resources
                // stay configured for the next call.
                if (!copied)
                {
                    LastFailureHResult = 0;
                    LastFailureStage = D3D11MediaPreviewFailureStage.CpuCopy;
                }
                return copied;
            }
            finally
            {
                // Unmap runs in finally so the staging texture is never left mapped when the row
                // copy throws.
                _deviceContext.Unmap(_stagingTexture!, 0);
            }
        }
        catch (Exception ex)
        {
            // A failure here disables the scaler for good and drops the cached set, the same as a
            // configuration failure.
            LastFailureHResult = ex.HResult;
            LastFailureStage = _currentStage;
            _unavailable = true;
            DisposeResources();
            return false;
        }
    }

    /// <summary>
    /// Returns true at once when a cached processor matches all six inputs. Any difference discards
    /// the old set and builds a new one.
    /// </summary>
    private bool EnsureConfigured(
        IntPtr devicePointer,
        IntPtr inputTexturePointer,
        int inputWidth,
        int inputHeight,
        int outputWidth,
        int outputHeight)
    {
        // Null pointers or non-positive sizes return false without recording a failure or setting
        // _unavailable.
        if (_unavailable
            || devicePointer == IntPtr.Zero
            || inputTexturePointer == IntPtr.Zero
            || inputWidth <= 0
            || inputHeight <= 0
            || outputWidth <= 0
            || outputHeight <= 0)
        {
            return false;
        }

        if (_processor != null
            && _devicePointer == devicePointer
            && _inputTexturePointer == inputTexturePointer
            && _inputWidth == inputWidth
            && _inputHeight == inputHeight
            && _outputWidth == outputWidth
            && _outputHeight == outputHeight)
        {
            return true;
        }

        // The old set is released before building, so a failed rebuild leaves nothing half-cached.
        DisposeResources();
        try
        {
            _currentStage = D3D11MediaPreviewFailureStage.DeviceOwnership;
            // Adds a reference to the caller's device. The immediate context it exposes is used
            // for the blit setup, the copy and the map.
            _device = OwnDevice(devicePointer);
            _deviceContext = _device.ImmediateContext;
            _currentStage = D3D11MediaPreviewFailureStage.VideoInterfaces;
            _videoDevice = _device.QueryInterface<ID3D11VideoDevice>();
            _videoContext = _deviceContext.QueryInterface<ID3D11VideoContext>();
            _currentStage = D3D11MediaPreviewFailureStage.InputTexture;
            _inputTexture = OwnTexture2D(inputTexturePointer);
            Texture2DDescription decodedDescription = _inputTexture.Description;
            // The texture may be larger than the visible frame. For example, a 1920x1088 texture
            // holds a 1920x1080 frame. Only a smaller texture or zero slices are rejected, and
            // that throw is reported with stage InputTexture.
            if (decodedDescription.Width < inputWidth
                || decodedDescription.Height < inputHeight
                || decodedDescription.ArraySize <= 0)
            {
                throw new InvalidOperationException(
                    $"Decoded texture geometry {decodedDescription.Width}x{decodedDescription.Height}[{decodedDescription.ArraySize}] cannot contain visible frame {inputWidth}x{inputHeight}.");
            }

            // Both rates are 1/1 and the content is progressive, so the processor converts size
            // only.
            VideoProcessorContentDescription contentDescription = new()
            {
                InputFrameFormat = VideoFrameFormat.Progressive,
                InputFrameRate = new Rational(1, 1),
                InputWidth = (uint)inputWidth,
                InputHeight = (uint)inputHeight,
                OutputFrameRate = new Rational(1, 1),
                OutputWidth = (uint)outputWidth,
                OutputHeight = (uint)outputHeight,
                Usage = VideoUsage.OptimalSpeed
            };

            _currentStage = D3D11MediaPreviewFailureStage.Enumerator;
            _enumerator = _videoDevice.CreateVideoProcessorEnumerator(contentDescription);
            _currentStage = D3D11MediaPreviewFailureStage.Processor;
            _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);
            // The source rectangle crops to the visible input, and the destination and target
            // rectangles cover the whole output. For example, a 1920x1080 region is scaled to fill
            // 640x360.
            _videoContext.VideoProcessorSetStreamSourceRect(
                _processor,
                0,
                true,
                new RawRect(0, 0, inputWidth, inputHeight));
            _videoContext.VideoProcessorSetStreamDestRect(
                _processor,
                0,
                true,
                new RawRect(0, 0, outputWidth, outputHeight));
            _videoContext.VideoProcessorSetOutputTargetRect(
                _processor,
                true,
                new RawRect(0, 0, outputWidth, outputHeight));

            _currentStage = D3D11MediaPreviewFailureStage.InputViews;
            // Views are built for every slice up front, so any slice below ArraySize can be
            // blitted without reconfiguring.
            _inputViews = new ID3D11VideoProcessorInputView[decodedDescription.ArraySize];
            for (int inputSlice = 0; inputSlice < _inputViews.Length; inputSlice++)
            {
                VideoProcessorInputViewDescription inputViewDescription = new()
                {
                    FourCC = 0,
                    ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorInputView
                    {
                        MipSlice = 0,
                        ArraySlice = (uint)inputSlice
                    }
                };
                _inputViews[inputSlice] = _videoDevice.CreateVideoProcessorInputView(
                    _inputTexture,
                    _enumerator,
                    inputViewDescription);
            }

            _currentStage = D3D11MediaPreviewFailureStage.OutputTexture;
            // An NV12 render-target texture that the video processor writes into through
            // _outputView.
            _outputTexture = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)outputWidth,
                Height = (uint)outputHeight,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget
            });

            _currentStage = D3D11MediaPreviewFailureStage.OutputView;
            _outputView = _videoDevice.CreateVideoProcessorOutputView(
                _outputTexture,
                _enumerator,
                new VideoProcessorOutputViewDescription
                {
                    ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
                });

            _currentStage = D3D11MediaPreviewFailureStage.StagingTexture;
            // Same size and format as the output, with CPU read access, so CopyResource between
            // them matches.
            _stagingTexture = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)outputWidth,
                Height = (uint)outputHeight,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read
            });

            // The cache key is stored only after every step succeeds, so a partial build never
            // satisfies the fast path.
            _devicePointer = devicePointer;
            _inputTexturePointer = inputTexturePointer;
            _inputWidth = inputWidth;
            _inputHeight = inputHeight;
            _outputWidth = outputWidth;
            _outputHeight = outputHeight;
            _currentStage = D3D11MediaPreviewFailureStage.Unknown;
            return true;
        }
        catch (Exception ex)
        {
            LastFailureHResult = ex.HResult;
            LastFailureStage = _currentStage;
            _unavailable = true;
            DisposeResources();
            return false;
        }
    }

    /// <summary>
    /// Copies from a mapped NV12 staging texture. The Y plane is height rows at RowPitch, and the
    /// interleaved UV plane starts right after it with height/2 rows. For example, with width 640,
    /// height 360 and RowPitch 768, UV begins at byte 276480 and has 180 rows. An odd height such
    /// as 361 also copies 180 UV rows.
    /// </summary>
    private static unsafe bool CopyMappedNv12(
        MappedSubresource mapped,
        int width,
        int height,
        byte* destinationY,
        int destinationYRowPitch,
        byte* destinationUv,
        int destinationUvRowPitch)
    {
        // A null mapping or a pitch narrower than one row would overrun, so it returns false
        // instead.
        if (mapped.DataPointer == IntPtr.Zero || mapped.RowPitch < width)
        {
            return false;
        }

        var source = (byte*)mapped.DataPointer;
        for (int row = 0; row < height; row++)
        {
            // Each call copies width bytes per row. The destination pitch is passed as the size
            // limit, and the caller's guard keeps it at least width, so MemoryCopy does not throw.
            Buffer.MemoryCopy(
                source + row * (nint)mapped.RowPitch,
                destinationY + row * (nint)destinationYRowPitch,
                destinationYRowPitch,
                width);
        }

        byte* sourceUv = source + (nint)mapped.RowPitch * height;
        for (int row = 0; row < height / 2; row++)
        {
            Buffer.MemoryCopy(
                sourceUv + row * (nint)mapped.RowPitch,
                destinationUv + row * (nint)destinationUvRowPitch,
                destinationUvRowPitch,
                width);
        }

        return true;
    }

    /// <summary>
    /// Same ownership pattern as OwnTexture2D: an added reference that is released again if the
    /// wrapper constructor throws.
    /// </summary>
    private static ID3D11Device OwnDevice(IntPtr pointer)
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

    private static ID3D11Texture2D OwnTexture2D(IntPtr pointer)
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

    /// <summary>
    /// Releases views before the resources they were built on and the device last. It also zeroes
    /// the cache key so the next EnsureConfigured always rebuilds.
    /// </summary>
    private void DisposeResources()
    {
        if (_inputViews != null)
        {
            foreach (ID3D11VideoProcessorInputView inputView in _inputViews)
            {
                inputView?.Dispose();
            }
            _inputViews = null;
        }
        _stagingTexture?.Dispose();
        _stagingTexture = null;
        _outputView?.Dispose();
        _outputView = null;
        _outputTexture?.Dispose();
        _outputTexture = null;
        _processor?.Dispose();
        _processor = null;
        _enumerator?.Dispose();
        _enumerator = null;
        _inputTexture?.Dispose();
        _inputTexture = null;
        _videoContext?.Dispose();
        _videoContext = null;
        _videoDevice?.Dispose();
        _videoDevice = null;
        _deviceContext = null;
        _device?.Dispose();
        _device = null;
        _devicePointer = IntPtr.Zero;
        _inputTexturePointer = IntPtr.Zero;
        _inputWidth = 0;
        _inputHeight = 0;
        _outputWidth = 0;
        _outputHeight = 0;
        _streams[0] = default;
    }

    /// <summary>
    /// Repeat calls return at once. Once _disposed is set, TryScaleAndReadback returns false before
    /// touching any resource.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        DisposeResources();
    }
}
