/*
 * Wraps a Media Foundation video source and a DeckLink video source behind the camera
 * abstractions. Properties and most calls go straight to the wrapped source, and the source's
 * events are re-raised through private relay handlers. The constructor subscribes those handlers,
 * and Dispose detaches them before disposing the source, so each adapter owns its source. CPU
 * frame reads use a lease: a TryEnter call on the source returns a pinned native access,
 * CameraFrameLeaseMapping turns it into a CameraFrameReadAccess that names the adapter as owner,
 * and ExitFrameRead maps the identity back and hands it to the source. D3D11 reads on the Media
 * Foundation adapter pass through without mapping.
 */
using System.Runtime.Versioning;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Windows.MediaFoundation;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera;

/// <summary>原生相机源 MediaFoundationCap</summary>
[SupportedOSPlatform("windows")]
internal sealed class MediaFoundationCameraAdapter
	: ICameraFrameOwnerLeaseSource, INativeCameraSource, ICameraRecoveryDispatcherConfigurable,
	  ICameraRecoveryOutcomeSource, ICameraD3D11FramePublisher, ICameraD3D11FrameLeaseSource, ICameraPathTelemetrySource,
	  ICameraD3D11DeviceConfigurable, ICameraRotationSource
{
	/// <summary>
	/// Every property, setting and call of this adapter delegates to this source.
	/// </summary>
	private readonly MediaFoundationVideoSource _source;

	/// <summary>
	/// Re-raised with the source's arguments unchanged: pixel pointer, width, height, full-range
	/// flag, BT.709 flag and presentation timestamp in nanoseconds.
	/// </summary>
	public event Action<nint, int, int, bool, bool, long>? FrameCaptured;
	public event Action<long>? D3D11FrameCaptured;
	public event Action<string>? DeviceLost;
	public event Action? DeviceRestored;
	public event Action<string>? RecoveryExhausted;

	public int Width => _source.Width;
	public int Height => _source.Height;
	public bool IsCapturing => _source.IsRunning;
	public long FrameCount => _source.FrameCount;
	public long FrameVersion => _source.FrameVersion;
	public long D3D11FrameVersion => _source.D3D11FrameVersion;
	public CameraGpuRouteSnapshot GpuRoute => _source.GpuRoute;
	public CameraGpuPathTelemetry GpuTelemetry => _source.GpuTelemetry;

	public CameraCaptureBackend Backend => CameraCaptureBackend.MediaFoundation;
	public CameraCaptureSettings SupportedSettings =>
		CameraCaptureSettings.Resolution |
		CameraCaptureSettings.FrameRate |
		CameraCaptureSettings.Rotation |
		CameraCaptureSettings.Focus |
		CameraCaptureSettings.Exposure;

	/// <summary>
	/// The adapter keeps no copy of the options, so a read always reflects the source's current
	/// value.
	/// </summary>
	public CameraCaptureOptions Options
	{
		get => _source.Options;
		set => _source.Options = value;
	}

	public VideoRotation CurrentRotation => _source.CurrentRotation;

	/// <summary>
	/// Private relay methods are subscribed rather than the callers' delegates, so Dispose can
	/// detach exactly this set from the source.
	/// </summary>
	internal MediaFoundationCameraAdapter(MediaFoundationVideoSource source)
	{
		_source = source;
		_source.FrameCaptured += OnFrame;
		_source.D3D11FrameCaptured += OnD3D11Frame;
		_source.DeviceLost += OnDeviceLost;
		_source.DeviceRestored += OnDeviceRestored;
		_source.RecoveryExhausted += OnRecoveryExhausted;
	}

	public void Start() => _source.Start();

	/// <summary>
	/// With no subscriber the null-conditional invoke drops the notification.
	/// </summary>
	private void OnRecoveryExhausted(string message) => RecoveryExhausted?.Invoke(message);

	public void Stop() => _source.Stop();

	public void SetRecoveryDispatcher(Func<Action, bool>? dispatcher)
		=> _source.SetRecoveryDispatcher(dispatcher);

	public void SetD3D11DeviceBinding(in CameraD3D11DeviceBinding binding)
		=> _source.SetD3D11DeviceBinding(in binding);

	private void OnFrame(nint data, int w, int h, bool isFullRange, bool isBt709, long ptsNs)
		=> FrameCaptured?.Invoke(data, w, h, isFullRange, isBt709, ptsNs);

	private void OnD3D11Frame(long frameVersion) => D3D11FrameCaptured?.Invoke(frameVersion);

	private void OnDeviceLost(string message) => DeviceLost?.Invoke(message);

	private void OnDeviceRestored() => DeviceRestored?.Invoke();

	/// <summary>
	/// When the source declines the lease for expectedFrameVersion, the method returns false with a
	/// default access. On success the access names this adapter as lease owner, so the consumer's
	/// later exit routes back through ExitFrameRead to the same source.
	/// </summary>
	public bool TryEnterFrameRead(long expectedFrameVersion, out CameraFrameReadAccess access)
	{
		if (!_source.TryEnterFrame(expectedFrameVersion, out var nativeAccess))
		{
			access = default;
			return false;
		}
		access = CameraFrameLeaseMapping.CreateAccess(nativeAccess, this);
		return true;
	}

	/// <summary>
	/// Same mapping as TryEnterFrameRead, but entered through the source's owner-frame path.
	/// </summary>
	public bool TryEnterOwnerFrameRead(long expectedFrameVersion, out CameraFrameReadAccess access)
	{
		if (!_source.TryEnterOwnerFrame(expectedFrameVersion, out var nativeAccess))
		{
			access = default;
			return false;
		}
		access = CameraFrameLeaseMapping.CreateAccess(nativeAccess, this);
		return true;
	}

	public void ExitFrameRead(in CameraFrameLeaseIdentity identity)
	{
		// The identity is rebuilt field for field into the native form, so the source receives the
		// same token, generations and slot it issued.
		var nativeIdentity = CameraFrameLeaseMapping.CreateIdentity(identity);
		_source.ExitFrame(nativeIdentity);
	}

	/// <summary>
	/// No mapping is needed here, because the source already returns the abstraction's D3D11 access
	/// type.
	/// </summary>
	public bool TryEnterD3D11FrameRead(
		long expectedFrameVersion,
		in CameraD3D11DeviceBinding consumerBinding,
		out CameraD3D11FrameReadAccess access)
		=> _source.TryEnterD3D11FrameRead(expectedFrameVersion, in consumerBinding, out access);

	public CameraGpuPathSnapshot GetGpuPathSnapshot() => _source.GetGpuPathSnapshot();

	/// <summary>
	/// Handlers are detached before the source is disposed, so no relay can fire into this adapter
	/// during or after the source's teardown.
	/// </summary>
	public void Dispose()
	{
		_source.FrameCaptured -= OnFrame;
		_source.D3D11FrameCaptured -= OnD3D11Frame;
		_source.DeviceLost -= OnDeviceLost;
		_source.DeviceRestored -= OnDeviceRestored;
		_source.RecoveryExhausted -= OnRecoveryExhausted;
		_source.Dispose();
	}

	/// <summary>
	/// Explicit interface members forward to the public methods, so interface and direct callers
	/// share one code path.
	/// </summary>
	void ICameraFrameLeaseOwner.ExitFrameRead(in CameraFrameLeaseIdentity identity)
		=> ExitFrameRead(in identity);

	bool ICameraD3D11FrameLeaseSource.TryEnterD3D11FrameRead(
		long expectedFrameVersion,
		in CameraD3D11DeviceBinding consumerBinding,
		out CameraD3D11FrameReadAccess access)
		=> TryEnterD3D11FrameRead(expectedFrameVersion, in consumerBinding, out access);

	void ICameraD3D11DeviceConfigurable.SetD3D11DeviceBinding(in CameraD3D11DeviceBinding binding)
		=> SetD3D11DeviceBinding(in binding);
}

/// <summary>原生相机源 DeckLinkCap</summary>
[SupportedOSPlatform("windows")]
internal sealed class DeckLinkCameraAdapter
	: ICameraFrameOwnerLeaseSource, INativeCameraSource, ICameraRecoveryDispatcherConfigurable,
	  ICameraRecoveryOutcomeSource, ICameraPathTelemetrySource, ICameraAudioSource,
	  ICameraAudioPairConfigurable
{
	private readonly CallaVia.Studio.Camera.Windows.DeckLink.DeckLinkVideoSource _source;

	public event Action<nint, int, int, bool, bool, long>? FrameCaptured;
	public event Action<string>? DeviceLost;
	public event Action? DeviceRestored;
	public event Action<string>? RecoveryExhausted;

	public int Width => _source.Width;
	public int Height => _source.Height;
	public bool IsCapturing => _source.IsRunning;
	public long FrameCount => _source.FrameCount;
	public long FrameVersion => _source.FrameVersion;
	public CameraGpuPathTelemetry GpuTelemetry => _source.GpuTelemetry;

	public CameraCaptureBackend Backend => CameraCaptureBackend.DeckLink;
	public CameraCaptureSettings SupportedSettings =>
		CameraCaptureSettings.FrameRate |
		CameraCaptureSettings.VideoInput |
		CameraCaptureSettings.VideoSignal |
		CameraCaptureSettings.AudioInput |
		CameraCaptureSettings.AudioChannels;

	public CameraCaptureOptions Options
	{
		get => _source.Options;
		set => _source.Options = value;
	}

	/// <summary>
	/// Unlike the video events, audio subscribers are attached directly to the source, with no
	/// relay in this adapter.
	/// </summary>
	public event CameraAudioPacketHandler? AudioPacketCaptured
	{
		add => _source.AudioPacketCaptured += value;
		remove => _source.AudioPacketCaptured -= value;
	}

	public bool HasEmbeddedAudio => _source.HasEmbeddedAudio;

	public int SampleRate => _source.SampleRate;

	public int Channels => _source.Channels;

	public void SetSelectedAudioPair(int selectedPair) => _source.SetSelectedAudioPair(selectedPair);

	/// <summary>
	/// Only the four video and recovery events are relayed. This source has no D3D11 event.
	/// </summary>
	internal DeckLinkCameraAdapter(CallaVia.Studio.Camera.Windows.DeckLink.DeckLinkVideoSource source)
	{
		_source = source;
		_source.FrameCaptured += OnFrame;
		_source.DeviceLost += OnDeviceLost;
		_source.DeviceRestored += OnDeviceRestored;
		_source.RecoveryExhausted += OnRecoveryExhausted;
	}

	public void Start() => _source.Start();

	private void OnRecoveryExhausted(string message) => RecoveryExhausted?.Invoke(message);

	public void Stop() => _source.Stop();

	public void SetRecoveryDispatcher(Func<Action, bool>? dispatcher)
		=> _source.SetRecoveryDispatcher(dispatcher);

	private void OnFrame(nint data, int w, int h, bool isFullRange, bool isBt709, long ptsNs)
		=> FrameCaptured?.Invoke(data, w, h, isFullRange, isBt709, ptsNs);

	private void OnDeviceLost(string message) => DeviceLost?.Invoke(message);

	private void OnDeviceRestored() => DeviceRestored?.Invoke();

	public bool TryEnterFrameRead(long expectedFrameVersion, out CameraFrameReadAccess access)
	{
		if (!_source.TryEnterFrame(expectedFrameVersion, out var nativeAccess))
		{
			access = default;
			return false;
		}
		access = CameraFrameLeaseMapping.CreateAccess(nativeAccess, this);
		return true;
	}

	public bool TryEnterOwnerFrameRead(long expectedFrameVersion, out CameraFrameReadAccess access)
	{
		if (!_source.TryEnterOwnerFrame(expectedFrameVersion, out var nativeAccess))
		{
			access = default;
			return false;
		}
		access = CameraFrameLeaseMapping.CreateAccess(nativeAccess, this);
		return true;
	}

	public void ExitFrameRead(in CameraFrameLeaseIdentity identity)
	{
		var nativeIdentity = CameraFrameLeaseMapping.CreateIdentity(identity);
		_source.ExitFrame(nativeIdentity);
	}

	/// <summary>
	/// As with the Media Foundation adapter, relays are detached first and the source is disposed
	/// last.
	/// </summary>
	public void Dispose()
	{
		_source.FrameCaptured -= OnFrame;
		_source.DeviceLost -= OnDeviceLost;
		_source.DeviceRestored -= OnDeviceRestored;
		_source.RecoveryExhausted -= OnRecoveryExhausted;
		_source.Dispose();
	}

	void ICameraFrameLeaseOwner.ExitFrameRead(in CameraFrameLeaseIdentity identity)
		=> ExitFrameRead(in identity);
}

/// <summary>
/// Converts one-for-one between the source's pinned lease types and the abstraction's lease types.
/// Because CreateIdentity reverses the field copy in CreateAccess, a round trip keeps LeaseToken,
/// OwnerGeneration, ResourceSlot and ResourceGeneration intact.
/// </summary>
internal static class CameraFrameLeaseMapping
{
	internal static CameraFrameReadAccess CreateAccess(
		in PinnedCameraFrameReadAccess native,
		ICameraFrameLeaseOwner owner)
	{
		var identity = new CameraFrameLeaseIdentity(
			native.Identity.LeaseToken,
			native.Identity.OwnerGeneration,
			native.Identity.ResourceSlot,
			native.Identity.ResourceGeneration);
		// Timing is not a constructor argument, so it is copied through the object initializer.
		return new CameraFrameReadAccess(
			native.Data,
			native.Width,
			native.Height,
			native.Stride,
			native.PresentationTimestampNs,
			native.FrameVersion,
			native.SurfaceDescriptor,
			owner,
			identity)
		{
			Timing = native.Timing
		};
	}

	internal static PinnedCameraFrameLeaseIdentity CreateIdentity(in CameraFrameLeaseIdentity identity)
		=> new(identity.LeaseToken, identity.OwnerGeneration, identity.ResourceSlot, identity.ResourceGeneration);
}
