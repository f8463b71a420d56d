/*
 * Creates DirectShow capture sources on Windows for every device whose path is not a DeckLink
 * path. The source is wrapped in DirectShowCameraAdapter, which forwards properties, control calls
 * and events to the source. It records the color range and matrix of the last delivered frame and
 * maps the source's pinned frame leases to and from the backend-neutral lease types. Dispose
 * unhooks the adapter's frame and recovery handlers before disposing the source.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Windows;
using CallaVia.Studio.Camera.Windows.DeckLink;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera;

public sealed class DirectShowCameraFactory : ICameraSourceFactory
{
    /// <summary>
    /// 100 sits between the DeckLink (110) and Media Foundation (90) priorities.
    /// </summary>
    public int Priority => 100;

    public CameraCaptureBackend Backend => CameraCaptureBackend.DirectShow;

    // DirectShow renegotiates the full listed matrix natively.
    public CameraCaptureSettings SupportedSettings => CameraCaptureSettings.All;

    public INativeCameraSource? TryCreate(Device device, Format? format)
    {
        // DeckLink paths are refused here so that only DeckLinkCameraFactory builds sources for
        // them.
        if (!System.OperatingSystem.IsWindows() || DeckLinkPath.IsDeckLink(device.Path))
        {
            return null;
        }

        try
        {
            // A null format becomes a Format whose PixelFormat is AV_PIX_FMT_NONE, not a plain
            // default Format as in the other two factories.
            var source = new DirectShowVideoSource(device, format ?? new Format { PixelFormat = AVPixelFormat.AV_PIX_FMT_NONE });
            return new DirectShowCameraAdapter(source);
        }
        catch (Exception)
        {
            // Any exception from building the source or adapter is swallowed, so the caller gets
            // null, the same result as for a refused device.
            return null;
        }
    }
}

// Adapts the DirectShow source to the backend-neutral native surface
// without changing its callback timing or method names.
internal sealed class DirectShowCameraAdapter : ICameraFrameOwnerLeaseSource, INativeCameraSource, ICameraRecoveryDispatcherConfigurable, ICameraRecoveryOutcomeSource, ICameraD3D11FramePublisher, ICameraPathTelemetrySource, ICameraD3D11DeviceConfigurable, ICameraRotationSource
{
    /// <summary>
    /// Owned by the adapter: Dispose disposes it.
    /// </summary>
    private readonly DirectShowVideoSource _source;

    /// <summary>
    /// Arguments in order: frame data pointer, width, height, full-range flag, BT.709 flag and
    /// presentation time in nanoseconds, passed through unchanged from the source.
    /// </summary>
    public event Action<nint, int, int, bool, bool, long>? FrameCaptured;
    public event Action<long>? D3D11FrameCaptured;
    public event Action<string>? DeviceLost;
    public event Action? DeviceRestored;
    public event Action<string>? RecoveryExhausted;

    internal DirectShowCameraAdapter(DirectShowVideoSource source)
    {
        _source = source;
        _source.FrameCaptured += OnFrame;
        _source.D3D11FrameCaptured += OnD3D11Frame;
        _source.DeviceLost += msg => DeviceLost?.Invoke(msg);
        _source.DeviceRestored += () => DeviceRestored?.Invoke();
        _source.RecoveryExhausted += OnRecoveryExhausted;
    }

    public int Width => _source.Width;

    public int Height => _source.Height;

    public bool IsCapturing => _source.IsRunning;

    public long FrameCount => _source.FrameCount;

    public long FrameVersion => _source.FrameVersion;

    public long D3D11FrameVersion => _source.D3D11FrameVersion;

    public CameraGpuRouteSnapshot GpuRoute => _source.GpuRoute;

    public CameraGpuPathTelemetry GpuTelemetry => _source.GpuTelemetry;

    public CameraCaptureBackend Backend => CameraCaptureBackend.DirectShow;
    public CameraCaptureSettings SupportedSettings => CameraCaptureSettings.All;

    public VideoRotation CurrentRotation => _source.CurrentRotation;

    public CameraCaptureOptions Options
    {
        get => _source.Options;
        set => _source.Options = value;
    }

    /// <summary>
    /// Both flags stay false until the first CPU frame arrives, and OnFrame sets them before
    /// raising FrameCaptured.
    /// </summary>
    public bool LastIsFullRange { get; private set; }
    public bool LastIsBt709 { get; private set; }

    public void Start() => _source.Start();

    private void OnRecoveryExhausted(string message) => RecoveryExhausted?.Invoke(message);

    public void Stop() => _source.Stop();

    public void SetRecoveryDispatcher(Func<Action, bool>? dispatcher) => _source.SetRecoveryDispatcher(dispatcher);

    private void OnFrame(nint data, int w, int h, bool isFullRange, bool isBt709, long ptsNs)
    {
        // Stored before the event is invoked, so a FrameCaptured handler that reads
        // LastIsFullRange or LastIsBt709 sees this frame's values.
        LastIsFullRange = isFullRange;
        LastIsBt709 = isBt709;
        FrameCaptured?.Invoke(data, w, h, isFullRange, isBt709, ptsNs);
    }

    private void OnD3D11Frame(long frameVersion) => D3D11FrameCaptured?.Invoke(frameVersion);

    /// <summary>Pinned read access: the pool buffer stays alive for the whole read.</summary>
    public bool TryEnterFrameRead(long expectedFrameVersion, out CameraFrameReadAccess access)
    {
        // When the source will not pin a frame for expectedFrameVersion, the caller gets default
        // access and false.
        if (!_source.TryEnterFrame(expectedFrameVersion, out PinnedCameraFrameReadAccess pinned))
        {
            access = default;
            return false;
        }
        // Passes this adapter into the mapping, so the release of the lease can be routed back
        // through this adapter's ExitFrameRead.
        access = CameraFrameLeaseMapping.CreateAccess(in pinned, this);
        return true;
    }

    public bool TryEnterOwnerFrameRead(long expectedFrameVersion, out CameraFrameReadAccess access)
    {
        // Same mapping as TryEnterFrameRead, but the pin comes from the source's owner-frame path.
        if (!_source.TryEnterOwnerFrame(expectedFrameVersion, out PinnedCameraFrameReadAccess pinned))
        {
            access = default;
            return false;
        }
        access = CameraFrameLeaseMapping.CreateAccess(in pinned, this);
        return true;
    }

    public void ExitFrameRead(in CameraFrameLeaseIdentity identity)
    {
        // Converts the neutral identity back into the source's pinned identity, which ExitFrame
        // takes by ref.
        PinnedCameraFrameLeaseIdentity pinnedIdentity = CameraFrameLeaseMapping.CreateIdentity(in identity);
        _source.ExitFrame(ref pinnedIdentity);
    }

    public bool TryEnterD3D11FrameRead(
        long expectedFrameVersion, in CameraD3D11DeviceBinding consumerBinding,
        out CameraD3D11FrameReadAccess access)
        => _source.TryEnterD3D11FrameRead(expectedFrameVersion, in consumerBinding, out access);

    public CameraGpuPathSnapshot GetGpuPathSnapshot() => _source.GetGpuPathSnapshot();

    public void SetD3D11DeviceBinding(in CameraD3D11DeviceBinding binding)
        => _source.SetD3D11DeviceBinding(in binding);

    public void Dispose()
    {
        // Detach the delivery callbacks from this adapter before disposing the source.
        _source.FrameCaptured -= OnFrame;
        _source.D3D11FrameCaptured -= OnD3D11Frame;
        _source.RecoveryExhausted -= OnRecoveryExhausted;
        // The source is disposed only after the adapter's frame and recovery handlers have been
        // detached.
        _source.Dispose();
    }

    /// <summary>
    /// The explicit interface members forward to the public methods, so callers through either path
    /// reach the same code.
    /// </summary>
    void ICameraFrameLeaseOwner.ExitFrameRead(in CameraFrameLeaseIdentity identity) => ExitFrameRead(in identity);

    bool ICameraD3D11FrameLeaseSource.TryEnterD3D11FrameRead(
        long expectedFrameVersion, in CameraD3D11DeviceBinding consumerBinding,
        out CameraD3D11FrameReadAccess access)
        => TryEnterD3D11FrameRead(expectedFrameVersion, in consumerBinding, out access);

    void ICameraD3D11DeviceConfigurable.SetD3D11DeviceBinding(in CameraD3D11DeviceBinding binding)
        => SetD3D11DeviceBinding(in binding);
}
