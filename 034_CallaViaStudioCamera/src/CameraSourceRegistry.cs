/*
 * Keeps a process-wide, priority-sorted array of camera source factories, plus optional hooks for
 * a D3D11 frame reader and a device-availability check. Register builds a new array under a lock
 * and publishes it through a volatile field, so readers enumerate a snapshot without locking.
 * CreateSources first adjusts the preferred backend from the format, then orders the factories; a
 * factory that owns the device short-circuits all the others. It then tries each factory lazily,
 * rerunning the availability check before each attempt and skipping factories that throw or return
 * null.
 */
using System.Threading;
using global::FFmpeg.AutoGen;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;

namespace CallaVia.Studio.Camera;

/// <summary>相机源注册表与按优先序路由</summary>
public static class CameraSourceRegistry
{
	private static readonly Lock _registrationGate = new();
	/// <summary>
	/// Only Register writes this field, and it always replaces the whole array instead of mutating
	/// it, so an enumeration in progress never sees a change.
	/// </summary>
	private static volatile ICameraSourceFactory[] _factories = [];
	/// <summary>
	/// The last registration wins. While it is null, CreateD3D11FrameReader returns null.
	/// </summary>
	private static volatile Func<ICameraD3D11FrameReader?>? _d3d11FrameReaderFactory;

	public static void RegisterD3D11FrameReader(Func<ICameraD3D11FrameReader?> factory)
	{
		ArgumentNullException.ThrowIfNull(factory);
		_d3d11FrameReaderFactory = factory;
	}

	public static ICameraD3D11FrameReader? CreateD3D11FrameReader()
		=> _d3d11FrameReaderFactory?.Invoke();

	/// <summary>
	/// The last registration wins; with none, no device counts as taken.
	/// </summary>
	private static volatile Action<string?, string?>? _deviceAvailabilityCheck;

	public static void RegisterDeviceAvailabilityCheck(Action<string?, string?> check)
	{
		ArgumentNullException.ThrowIfNull(check);
		_deviceAvailabilityCheck = check;
	}

	/// <summary>注册原生相机源构建工厂（同类型幂等）</summary>
	public static void Register(ICameraSourceFactory factory)
	{
		ArgumentNullException.ThrowIfNull(factory);
		using (_registrationGate.EnterScope())
		{
			// Duplicates are judged by exact runtime type, so a second instance of an already
			// registered type is ignored even if its priority differs.
			var current = _factories;
			foreach (var existing in current)
				if (existing.GetType() == factory.GetType())
					return;

			var next = new ICameraSourceFactory[current.Length + 1];
			Array.Copy(current, next, current.Length);
			next[next.Length - 1] = factory;
			// OrderByDescending is stable, so equal priorities keep registration order. For
			// example, with A=10 and B=5 registered, adding C=10 yields A, C, B.
			_factories = next.OrderByDescending(f => f.Priority).ToArray();
		}
	}

	/// <summary>所有已注册源能力并集（UI 依据此裁剪可用控件）</summary>
	public static CameraCaptureSettings SupportedSettingsOfAnyBackend
	{
		get
		{
			// This baseline is reported even when no factory is registered; each registered
			// factory only adds flags to it.
			var settings = CameraCaptureSettings.FrameRate |
				CameraCaptureSettings.Rotation |
				CameraCaptureSettings.Focus |
				CameraCaptureSettings.Exposure |
				CameraCaptureSettings.MirrorMode;
			foreach (var factory in _factories)
				settings |= factory.SupportedSettings;
			return settings;
		}
	}

	/// <summary>指定设备是否被原生专有后端接管（观察者应退避）</summary>
	public static bool IsExclusiveDevice(Device device)
	{
		ArgumentNullException.ThrowIfNull(device);
		return OwnerOf(device, _factories) is not null;
	}

	/// <summary>单源构建（按优先序取首个可用者）</summary>
	public static INativeCameraSource? CreateSource(
		Device device,
		Format format,
		CameraCaptureBackend preferred = CameraCaptureBackend.Auto)
	{
		// Because CreateSources yields lazily, FirstOrDefault stops after the first success, and
		// later factories are never built.
		return CreateSources(device, format, preferred).FirstOrDefault();
	}

	/// <summary>按优先序逐源构建，依次产出构建成功的源</summary>
	/// <param name="excluded">排除的后端 — 运行期热插拔复用：排除已失败的当前源，仅选新源</param>
	public static IEnumerable<INativeCameraSource> CreateSources(
		Device device,
		Format format,
		CameraCaptureBackend preferred = CameraCaptureBackend.Auto,
		IReadOnlyCollection<CameraCaptureBackend>? excluded = null)
	{
		return CreateSources(_factories, device, format, preferred, excluded);
	}

	internal static IEnumerable<INativeCameraSource> CreateSources(
		ICameraSourceFactory[] registered,
		Device device,
		Format format,
		CameraCaptureBackend preferred,
		IReadOnlyCollection<CameraCaptureBackend>? excluded = null)
	{
		// 格式自报原生后端能力时优先选用该后端
		preferred = PreferenceFor(format, preferred);
		// The order is computed once, before any factory is tried.
		var factories = Order(registered, device, preferred, excluded);
		foreach (var factory in factories)
		{
			// 每次 TryCreate 前复检设备是否已被占用
			ThrowIfDeviceUnavailable(device.Path, device.Name);

			INativeCameraSource? source = null;
			try
			{
				source = factory.TryCreate(device, format);
			}
			catch (Exception ex)
			{
				// A throwing factory is only logged, and the loop continues with the next
				// candidate.
				System.Diagnostics.Trace.TraceWarning($"[CameraSourceRegistry] {factory.GetType().Name} failed: {ex.Message}");
			}
			if (source is not null)
				yield return source;
		}
	}

	/// <summary>原生后端独占前哨：设备被占用即抛</summary>
	internal static void ThrowIfDeviceUnavailable(string? devicePath, string? deviceName)
	{
		_deviceAvailabilityCheck?.Invoke(devicePath, deviceName);
	}

	/// <summary>格式自报原生后端 → 优先该后端</summary>
	private static CameraCaptureBackend PreferenceFor(Format? format, CameraCaptureBackend preferred)
	{
		// For example, NativeBackends equal to MediaFoundation alone always returns
		// MediaFoundation. If it includes MediaFoundation among other flags and preferred is Auto,
		// an NV12 format also returns MediaFoundation, while an unlisted pixel format keeps Auto.
		if (format is null || format.NativeBackends.HasFlag(CameraNativeBackends.MediaFoundation) is false)
			return preferred;

		if (format.NativeBackends == CameraNativeBackends.MediaFoundation)
			return CameraCaptureBackend.MediaFoundation;

		if (preferred != CameraCaptureBackend.Auto)
			return preferred;

		if (format.PixelFormat is AVPixelFormat.AV_PIX_FMT_YUV420P or AVPixelFormat.AV_PIX_FMT_YUYV422 or
		    AVPixelFormat.AV_PIX_FMT_RGB24 or AVPixelFormat.AV_PIX_FMT_UYVY422 or
		    AVPixelFormat.AV_PIX_FMT_NV12 or AVPixelFormat.AV_PIX_FMT_BGRA)
			return CameraCaptureBackend.MediaFoundation;

		return preferred;
	}

	/// <summary>测试可见的排序核心：占有者短路，其余将首选后端前置并保持原有顺序</summary>
	internal static ICameraSourceFactory[] Order(
		ICameraSourceFactory[] factories,
		Device device,
		CameraCaptureBackend preferred,
		IReadOnlyCollection<CameraCaptureBackend>? excluded = null)
	{
		var ownerFactory = OwnerOf(device, factories);
		if (ownerFactory is not null)
			return excluded?.Contains(ownerFactory.Backend) == true
				? []
				: [ownerFactory];

		// 排除集仅用于选中下一候选（热插拔复用），占有者短路已发生后才过滤
		var candidates = excluded is { Count: > 0 }
			? factories.Where(f => !excluded.Contains(f.Backend)).ToArray()
			: factories;

		if (preferred == CameraCaptureBackend.Auto)
			return candidates;

		var results = new List<ICameraSourceFactory>();
		// Two filtered passes keep the priority order within each group. For example,
		// [A(MediaFoundation), B(DeckLink), C(MediaFoundation)] with DeckLink preferred becomes
		// [B, A, C].
		results.AddRange(candidates.Where(f => f.Backend == preferred));
		results.AddRange(candidates.Where(f => f.Backend != preferred));
		return results.ToArray();
	}

	/// <summary>哪个工厂声明拥有该设备</summary>
	private static ICameraSourceFactory? OwnerOf(Device device, ICameraSourceFactory[] factories)
	{
		// The first owning factory in priority order wins.
		foreach (var factory in factories)
			if (factory.OwnsDevice(device))
				return factory;
		return null;
	}
}
