/*
 * Wraps one DeckLink input device as a camera source with video, embedded audio, telemetry and
 * automatic recovery. Start opens a capture session under the control lock: it claims the device,
 * picks a pixel format and display mode, opens the pinned frame ring, registers a callback sink
 * and enables video, audio and streams. SDK callback threads then enter OnFrameArrived and
 * OnFormatChanged, which act only while their session is still current: they copy frames into the
 * ring and raise FrameCaptured, or hand audio packets to the session's audio ingest. A one-second
 * watchdog checks session health and dispatches Reopen, which closes and reopens the session under
 * the same lock. Stop and Dispose close ring admission, stop the timer and retire the session.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Threading;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

[SupportedOSPlatform("windows")]
public sealed class DeckLinkVideoSource : ICameraPathTelemetrySource, ICameraAudioSource, ICameraAudioPairConfigurable, IDisposable
{
	/// <summary>
	/// The settings flags OpenSession applies to the device: the input connection and the number of
	/// captured audio channels.
	/// </summary>
	public const CameraCaptureSettings SupportedSettings =
	CameraCaptureSettings.InputConnection |
	CameraCaptureSettings.CapturedAudioChannels;
	/// <summary>
	/// One billion ticks per second, passed to every SDK time query so that stream, packet and
	/// hardware times come back in nanoseconds.
	/// </summary>
	private const long StreamTimeScale = 1_000_000_000;
	private const int WatchdogIntervalMs = 1000;
	private const string CapturedElsewhere = "уже захватывается: другим источником CallaVia (в том числе через «Blackmagic WDM Capture») или другим приложением.";
	/// <summary>
	/// How long CloseSession lets session.Retire wait for in-flight callbacks; if that runs out,
	/// the device stays reserved and every later open for this key is refused.
	/// </summary>
	private const int CallbackDrainTimeoutMs = 2000;

	/// <summary>
	/// Raised on the SDK callback thread after a frame is in the ring; the arguments are the ring
	/// pointer, width, height, BT.709 flag, full-range flag and stream time in nanoseconds.
	/// </summary>
	public event Action<nint, int, int, bool, bool, long>? FrameCaptured;
	public event CameraAudioPacketHandler? AudioPacketCaptured;

	public bool HasEmbeddedAudio => true;
	public int SampleRate => 48000;
	public int Channels => 2;

	/// <summary>Наблюдаемые счётчики аудио текущей либо последней сессии.</summary>
	internal (long Delivered, long Hardware, long Generations) AudioCounters
	{
		get
		{
			// Falls back to the last closed session so counters stay readable after Stop; returns
			// all zeros when no session has ever been created.
			DeckLinkCaptureSession? session = Volatile.Read(ref _session) ?? Volatile.Read(ref _lastSession);
			DeckLinkAudioIngest? audio = session?.Audio;
			return audio is null ? default
			: (audio.PacketsDelivered, audio.HardwareTimedPackets, audio.Generations);
		}
	}
	public event Action<string>? DeviceLost;
	public event Action? DeviceRestored;
	public event Action<string>? RecoveryExhausted;
	private readonly string _key;
	private readonly string _name;
	private readonly int _requestedWidth;
	private readonly int _requestedHeight;
	private readonly double _requestedFps;
	private readonly uint? _requestedModeId;
	private readonly uint? _requestedFieldDominance;
	private readonly long? _requestedRateNumerator;
	private readonly long? _requestedRateDenominator;
	private readonly bool _allowTenBit;
	/// <summary>
	/// Shared between the ingest, which writes frames, and readers using TryEnterFrame; it is
	/// opened with a frame size on each session start, and its admission is closed on stop or
	/// failed start.
	/// </summary>
	private readonly PinnedCameraFrameRing _ring;
	private readonly DeckLinkFrameIngest _ingest;
	private readonly CameraGpuPathTelemetry _telemetry = new(CameraCaptureBackend.DeckLink);
	/// <summary>
	/// Runs Reopen through the dispatcher set by SetRecoveryDispatcher; its pending state keeps the
	/// watchdog from queuing a second reopen.
	/// </summary>
	private readonly CameraRecoveryDispatchGate _recoveryDispatch = new();
	/// <summary>
	/// Serialises Options, SetSelectedAudioPair, Start, the session close in Stop, and Reopen, so
	/// that opening and closing a session never overlap.
	/// </summary>
	private readonly Lock _controlLock = new();
	private CameraCaptureOptions _options = CameraCaptureOptions.Default;
	private DeckLinkCaptureSession? _session;
	/// <summary>
	/// The session most recently detached by CloseSession; kept so pixel format, frame rate,
	/// counters and health stay readable, and so the watchdog can still judge health after a reopen
	/// failed.
	/// </summary>
	private DeckLinkCaptureSession? _lastSession;
	private Timer? _watchdog;
	/// <summary>
	/// A 0/1 flag claimed with CompareExchange so that timer ticks never overlap.
	/// </summary>
	private int _watchdogBusy;
	/// <summary>
	/// Kept apart from _options because the pair may change during capture; the Options getter
	/// merges it back in.
	/// </summary>
	private int _selectedAudioPair;
	private volatile bool _started;
	private volatile bool _disposed;
	/// <summary>
	/// Seeded from the requested format, or 1920×1080 when that format gives zero or less, then
	/// overwritten by each accepted frame.
	/// </summary>
	private int _width;
	private int _height;
	private long _frameCount;

	public DeckLinkVideoSource(FFmpeg.Device device, FFmpeg.Format format)
	{
		ArgumentNullException.ThrowIfNull(device);
		ArgumentNullException.ThrowIfNull(format);
		// The parsed key, not the display name, is what ownership and retirement checks use.
		if (!DeckLinkPath.TryParse(device.Path, out string key))
			throw new ArgumentException("Not a DeckLink device path: " + device.Path, nameof(device));

		_key = key;
		_name = device.Name;
		_requestedWidth = format.Width;
		_requestedHeight = format.Height;
		_requestedFps = format.MaxFPS;
		_requestedModeId = format.DeckLinkModeId;
		_requestedFieldDominance = format.DeckLinkFieldDominance;
		_requestedRateNumerator = format.FrameRateNumerator;
		_requestedRateDenominator = format.FrameRateDenominator;
		// Ten-bit capture is allowed only when the requested format is 10-bit planar 4:2:2; this
		// flag steers the start format, the mode choice and the handling of format changes.
		_allowTenBit = format.PixelFormat == global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUV422P10LE;
		_width = format.Width > 0 ? format.Width : 1920;
		_height = format.Height > 0 ? format.Height : 1080;
		_ring = new PinnedCameraFrameRing(4, 8, _telemetry);
		_ingest = new DeckLinkFrameIngest(_ring, _telemetry);
	}

	public CameraCaptureOptions Options
	{
		get
		{
			using Lock.Scope _ = _controlLock.EnterScope();
			// Returns a copy carrying the live audio pair, so a change made by
			// SetSelectedAudioPair during capture is visible here.
			return _options with { SelectedAudioPair = Volatile.Read(ref _selectedAudioPair) };
		}
		set
		{
			using Lock.Scope _ = _controlLock.EnterScope();
			ObjectDisposedException.ThrowIf(_disposed, this);
			// OpenSession reads the options on every open and reopen, so they are refused once
			// started.
			if (_started)
			{
				throw new InvalidOperationException("DeckLink capture options can only change before Start.");
			}
			// Validation runs before anything is stored, so an invalid value leaves both the
			// options and the pair unchanged.
			CameraAudioChannelSelection.Validate(value.CapturedAudioChannels, value.SelectedAudioPair);
			_options = value;
			Volatile.Write(ref _selectedAudioPair, value.SelectedAudioPair);
		}
	}

	/// <summary>
	/// Checks the pair against the running session's channel count, or the configured count when no
	/// session exists. It then pushes the pair into the live audio ingest and stores it for later
	/// opens.
	/// </summary>
	public void SetSelectedAudioPair(int selectedPair)
	{
		using Lock.Scope _ = _controlLock.EnterScope();
		ObjectDisposedException.ThrowIf(_disposed, this);
		DeckLinkCaptureSession? session = Volatile.Read(ref _session);
		CameraAudioChannelSelection.Validate(session?.CapturedAudioChannels
			?? _options.CapturedAudioChannels, selectedPair);
		if (session is not null) session.Audio.SelectedAudioPair = selectedPair;
		Volatile.Write(ref _selectedAudioPair, selectedPair);
	}

	public bool IsRunning => _started;
	public int Width => Volatile.Read(ref _width);
	public int Height => Volatile.Read(ref _height);
	public long FrameCount => Interlocked.Read(ref _frameCount);
	public CameraGpuPathTelemetry GpuTelemetry => _telemetry;

	internal BMDPixelFormat InputPixelFormat
	{
		get
		{
			DeckLinkCaptureSession? session = Volatile.Read(ref _session) ?? Volatile.Read(ref _lastSession);
			return session is null ? BMDPixelFormat.Unspecified : (BMDPixelFormat)Volatile.Read(ref session.PixelFormat);
		}
	}

	internal DeckLinkInputFrameRate? InputFrameRate
	{
		get
		{
			DeckLinkCaptureSession? session = Volatile.Read(ref _session) ?? Volatile.Read(ref _lastSession);
			return session is null ? null : Volatile.Read(ref session.InputFrameRate);
		}
	}

	/// <summary>
	/// Readers read FrameVersion and pass it to TryEnterFrame to lease a ring slot, then hand the
	/// lease identity back to ExitFrame; the owner variant uses the ring's producer-read path.
	/// </summary>
	internal long FrameVersion => _ring.FrameVersion;
	internal bool TryEnterFrame(long expectedFrameVersion, out PinnedCameraFrameReadAccess access) => _ring.TryEnterRead(expectedFrameVersion, out access);
	internal bool TryEnterOwnerFrame(long expectedFrameVersion, out PinnedCameraFrameReadAccess access) => _ring.TryEnterProducerRead(expectedFrameVersion, out access);
	internal void ExitFrame(in PinnedCameraFrameLeaseIdentity identity) => _ring.ExitRead(identity);

	public void SetRecoveryDispatcher(Func<Action, bool>? dispatcher) =>
		_recoveryDispatch.Configure(dispatcher);

	/// <summary>
	/// On success it sets the started flag and creates the watchdog, first firing after one second.
	/// On failure it closes ring admission and raises DeviceLost after leaving the lock; no
	/// watchdog exists in that case, so RecoveryExhausted is also raised when a past retirement is
	/// unresolved.
	/// </summary>
	public void Start()
	{
		string? failure;
		using (Lock.Scope _ = _controlLock.EnterScope())
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			if (_started)
				return;
			failure = OpenSession();
			if (failure is null)
			{
				_started = true;
				_watchdog = new Timer(WatchdogTick, null, WatchdogIntervalMs, WatchdogIntervalMs);
			}
			else
			{
				_ring.CloseAdmission();
			}
		}
		if (failure is not null)
		{
			DeviceLost?.Invoke(failure);
			if (DeckLinkCaptureSession.HasUnresolvedRetirement(_key))
				RecoveryExhausted?.Invoke(failure);
		}
	}

	/// <summary>
	/// Clears the started flag first so that watchdog ticks and Reopen return early, and closes
	/// ring admission so no more frames are written. It then disposes the timer and closes the
	/// session under the lock; with no session, CloseSession just returns.
	/// </summary>
	public void Stop()
	{
		_started = false;
		_ring.CloseAdmission();
		_watchdog?.Dispose();
		_watchdog = null;
		using Lock.Scope _ = _controlLock.EnterScope();
		CloseSession();
	}

	/// <summary>
	/// A second call returns at once; the ring is disposed only after Stop has retired the session.
	/// </summary>
	public void Dispose()
	{
		if (_disposed)
			return;
		Stop();
		_disposed = true;
		_ring.Dispose();
	}

	/// <summary>Захватывает устройство, включает вход и стартует поток; null при успехе либо причина отказа.</summary>
	private string? OpenSession(int reconnectAttempt = 0)
	{
		// Refuses while an earlier session for the same key has not finished retiring, and then
		// while another owner holds the key.
		if (DeckLinkCaptureSession.HasUnresolvedRetirement(_key))
			return RetirementFailure;
		if (DeckLinkCaptureSession.HasOwner(_key))
			return $"DeckLink «{_name}» {CapturedElsewhere}";
		DeckLinkRuntimeStatus runtime = DeckLinkRuntimeGate.Status;
		if (!runtime.IsAvailable)
			return runtime.Detail;
		// The device reference is released here because the finally block below does not cover
		// this path.
		ComRef<IDeckLink>? device = DeckLinkDeviceCatalog.Open(_key, out DeckLinkDeviceDescriptor? descriptor);
		if (device is null || descriptor is null)
		{
			device?.Dispose();
			return $"DeckLink «{_name}» не найден: проверьте подключение платы и профиль в Blackmagic Desktop Video Setup.";
		}
		// Marks full success. Otherwise the finally block undoes partial work: with no session
		// yet, only the device is disposed; else CloseSession retires the session, whose release
		// delegate disables the input and disposes the device.
		bool started = false;
		DeckLinkCaptureSession? session = null;
		try
		{
			if (DeckLinkDeviceCatalog.IsCaptureBusy(device))
				return $"DeckLink «{_name}» {CapturedElsewhere}";
			IDeckLinkInput? input = device.As<IDeckLinkInput>();
			if (input is null)
				return $"DeckLink «{_name}» не поддерживает захват.";
			// Applies the configured connection and returns the one actually in use; its name is
			// used in every message below.
			CameraVideoConnection connection = DeckLinkInputConnection.Apply(device, _options.InputConnection, _name);
			string connectionName = DeckLinkInputConnection.Name(connection);
			int capturedAudioChannels = _options.CapturedAudioChannels;
			int selectedAudioPair = Volatile.Read(ref _selectedAudioPair);
			CameraAudioChannelSelection.Validate(capturedAudioChannels, selectedAudioPair);
			// The configured channel count must be one of the counts allowed for this connection,
			// given the descriptor's maximum.
			if (!CameraAudioChannelSelection.AvailableCounts(
					descriptor.MaximumAudioChannels, connection).Contains(capturedAudioChannels))
			{
				return $"DeckLink «{_name}»: для активного входа {connectionName} не заявлен захват "
					+ $"{capturedAudioChannels} аудиоканалов.";
			}
			// Обратный вызов потока привязан к сессии, а не к текущему _session: иначе кадр из уже закрытой сессии,
			// обработавшийся после Stop/переоткрытия, транслировался бы как кадр новой сессии.
			session = new DeckLinkCaptureSession(_key, input, () => ReleaseSession(device, input, session!.AudioEnabled),
				capturedAudioChannels, selectedAudioPair);
			// Published before the mode checks, so every early return below goes through
			// CloseSession in the finally block and retires this session.
			Volatile.Write(ref _session, session);
			BMDPixelFormat format = DeckLinkFormatPolicy.StartPixelFormat(_allowTenBit);
			// Matches the descriptor's modes against the requested size, rate, mode id, field
			// dominance, exact rate, bit depth and connection; null means no mode fits, and the 8-
			// or 10-bit depth is reported.
			DeckLinkInputMode? mode = DeckLinkFormatPolicy.StartMode(
				descriptor.Modes, descriptor.SupportsFormatDetection, _requestedWidth, _requestedHeight, _requestedFps,
				_allowTenBit, connection, _requestedModeId,
				_requestedFieldDominance, _requestedRateNumerator, _requestedRateDenominator);
			if (mode is not DeckLinkInputMode selected)
			{
				string enabled = _allowTenBit ? "10" : "8";
				string connectionText = connectionName.Length > 0 ? $" на входе {connectionName}" : "";
				return $"DeckLink «{_name}»: нет режима {enabled}-bit YCbCr {_requestedWidth}×{_requestedHeight}{connectionText}.";
			}
			// Health starts from the current tick and this open's reconnect attempt number.
			session.Health.Reset(Environment.TickCount64, reconnectAttempt);
			session.ActiveConnection = (int)connection;
			session.PixelFormat = (int)format;
			session.ModeFlags = (int)selected.Flags;
			session.InputFrameRate = new DeckLinkInputFrameRate(selected.FrameDuration, selected.TimeScale);
			// The ring is sized for the start format at the current width and height, before the
			// callback is set, so the first frame already has space.
			_ring.Open(DeckLinkFrameIngest.FrameBytes(format, _width, _height));
			int status = input.SetCallback(new DeckLinkInputCallbackSink(this, session));
			if (status != DeckLinkResult.Ok)
				return Failure("SetCallback", status);
			// Format detection is requested only when the device supports it; OnFormatChanged is
			// only driven when it is on.
			BMDVideoInputFlags flags = descriptor.SupportsFormatDetection
				? BMDVideoInputFlags.EnableFormatDetection
				: BMDVideoInputFlags.Default;
			status = input.EnableVideoInput((BMDDisplayMode)selected.Mode, format, flags);
			if (status != DeckLinkResult.Ok)
				return DeckLinkFormatPolicy.EnableFailure(
					_name, status, selected.Name, DeckLinkFrameIngest.InputFormatName(format), connectionName, CapturedElsewhere);
			// Аудио управляется независимо от формата видео: даже при отказе здесь видео в настроенном
			// формате работает, а переключатель «Аудио» отключает только голос.
			status = input.EnableAudioInput(
				BMDAudioSampleRate.Rate48kHz, BMDAudioSampleType.Integer32, (uint)session.CapturedAudioChannels);
			// Decides later whether audio packets are processed and whether DisableAudioInput runs
			// on release.
			session.AudioEnabled = status == DeckLinkResult.Ok;
			if (status != DeckLinkResult.Ok)
			{
				// Audio failure is tolerated only for the default two channels, which leaves a
				// video-only capture; any other configured count fails the open.
				if (session.CapturedAudioChannels != 2)
					return Failure("EnableAudioInput", status);
				Trace.TraceWarning($"[DeckLinkVideoSource] {_name}: EnableAudioInput failed (0x{status:X8}); video only.");
			}
			// The audio ingest is reset before StartStreams, so it is ready before the first
			// callback arrives.
			session.Audio.Restart();
			status = input.StartStreams();
			if (status != DeckLinkResult.Ok)
				return Failure("StartStreams", status);
			started = true;
			Trace.TraceInformation(
				$"[DeckLinkVideoSource] {_name}: capture started in {selected.Name} {selected.Width}x{selected.Height}" +
				$"@{selected.FramesPerSecond} {DeckLinkFrameIngest.InputFormatName(format)}, " +
				$"format detection={descriptor.SupportsFormatDetection}");
			return null;
		}
		finally
		{
			if (!started)
			{
				if (session is null)
					device.Dispose();
				else
					CloseSession();
			}
		}
	}

	/// <summary>
	/// Exchange detaches the session atomically, so it is closed only once. It is saved as the last
	/// session, and both session and ring admission are closed so callbacks stop accepting. Retire
	/// then waits up to the drain timeout; if it does not finish, HasUnresolvedRetirement keeps
	/// blocking reopens.
	/// </summary>
	private void CloseSession()
	{
		if (Interlocked.Exchange(ref _session, null) is not DeckLinkCaptureSession session)
			return;
		Volatile.Write(ref _lastSession, session);
		session.CloseAdmission();
		_ring.CloseAdmission();
		if (!session.Retire(CallbackDrainTimeoutMs))
		{
			Trace.TraceWarning($"[DeckLinkVideoSource] {_name}: session retirement unresolved; COM owners and physical-device reservation retained.");
		}
	}

	/// <summary>
	/// Runs as the session's release delegate: it disables video, disables audio only if it was
	/// enabled, then disposes the device reference.
	/// </summary>
	private static void ReleaseSession(ComRef<IDeckLink> device, IDeckLinkInput input, bool audioEnabled)
	{
		DisableInput(input, audioEnabled);
		device.Dispose();
	}

	/// <summary>
	/// Stops the streams and then clears the callback; either step throws on a failing HRESULT.
	/// </summary>
	internal static void StopInput(IDeckLinkInput input)
	{
		RequireRetirementSuccess(input.StopStreams(), nameof(input.StopStreams));
		RequireRetirementSuccess(input.SetCallback(null), nameof(input.SetCallback) + "(null)");
	}

	internal static void DisableInput(IDeckLinkInput input, bool audioEnabled)
	{
		RequireRetirementSuccess(input.DisableVideoInput(), nameof(input.DisableVideoInput));
		if (audioEnabled)
			RequireRetirementSuccess(input.DisableAudioInput(), nameof(input.DisableAudioInput));
	}

	/// <summary>
	/// Only negative HRESULTs count as failures, so positive success codes pass.
	/// </summary>
	private static void RequireRetirementSuccess(int status, string operation)
	{
		if (status < 0)
			throw new COMException(
				$"DeckLink {operation} failed during native retirement (0x{status:X8}).", status);
	}

	private string RetirementFailure => $"DeckLink «{_name}»: предыдущая сессия не завершила освобождение входа; повторное открытие остановлено для сохранения его ресурсов.";
	/// <summary>
	/// Checked again and again inside callbacks because Stop or Reopen can replace the session
	/// while a callback is running.
	/// </summary>
	private bool IsCurrent(DeckLinkCaptureSession session) => session.IsAccepting && Volatile.Read(ref _session) == session;

	/// <summary>
	/// Uses the current session's health, or the last session's; returns None with attempt 0 when
	/// neither exists.
	/// </summary>
	internal static CaptureWatchdogAction EvaluateRecoveryHealth(
		DeckLinkCaptureSession? current, DeckLinkCaptureSession? last, long nowTicks, out int attempt)
	{
		CaptureHealth? health = (current ?? last)?.Health;
		attempt = 0;
		return health?.OnWatchdogTick(nowTicks, out attempt) ?? CaptureWatchdogAction.None;
	}

	private string Failure(string call, int hr) =>
		$"DeckLink «{_name}»: {call} не выполнен (0x{hr:X8}).";

	/// <summary>
	/// Disposes the watchdog so no further reopen is scheduled, then raises DeviceLost and
	/// RecoveryExhausted with the same message; the started flag stays set.
	/// </summary>
	internal void GiveUpRecovery(string message)
	{
		_watchdog?.Dispose();
		_watchdog = null;
		Trace.TraceWarning("[DeckLinkVideoSource] " + message);
		DeviceLost?.Invoke(message);
		RecoveryExhausted?.Invoke(message);
	}

	private void WatchdogTick(object? state)
	{
		if (_disposed || !_started)
			return;
		// Тик в ThreadPool: если предыдущая попытка переоткрытия ещё тянется — пропускаем.
		if (Interlocked.CompareExchange(ref _watchdogBusy, 1, 0) != 0)
			return;
		try
		{
			// Skips this tick while an earlier dispatched reopen has not yet run.
			if (_recoveryDispatch.IsPending)
				return;
			if (DeckLinkCaptureSession.HasUnresolvedRetirement(_key))
			{
				GiveUpRecovery(RetirementFailure);
				return;
			}
			DeckLinkCaptureSession? session = Volatile.Read(ref _session) ?? Volatile.Read(ref _lastSession);
			if (session is null)
				return;
			// Reads both fields again, so the current session is judged whenever one exists.
			CaptureWatchdogAction action = EvaluateRecoveryHealth(
				Volatile.Read(ref _session), Volatile.Read(ref _lastSession), Environment.TickCount64, out int attempt);
			if (action == CaptureWatchdogAction.None)
				return;
			if (action == CaptureWatchdogAction.GiveUp)
			{
				GiveUpRecovery($"DeckLink «{_name}» не отвечает. Проверьте плату и Blackmagic Desktop Video и перезапустите источник.");
				return;
			}
			// A restart failure recorded by RestartInDetectedFormat replaces the generic message
			// that no frames are arriving.
			string reason = Volatile.Read(ref session.FormatFailure) ?? $"DeckLink «{_name}» не отдаёт кадры.";
			DeviceLost?.Invoke($"{reason} Переподключение ({attempt})…");
			CameraRecoveryDispatchResult result = _recoveryDispatch.TryDispatch(() => Reopen(attempt), null);
			// Pending or Closed means the dispatcher did not accept the reopen; it is only
			// reported, and a later tick can try again.
			if (result is CameraRecoveryDispatchResult.Pending or CameraRecoveryDispatchResult.Closed)
			{
				string failure = $"DeckLink «{_name}»: переподключение не принято потоком устройства ({result}), попытка {attempt}.";
				Trace.TraceWarning("[DeckLinkVideoSource] " + failure);
				DeviceLost?.Invoke(failure);
			}
		}
		finally
		{
			// Cleared in finally, so a throwing event handler cannot block every later tick.
			Volatile.Write(ref _watchdogBusy, 0);
		}
	}

	/// <summary>
	/// Runs on the recovery dispatcher. Under the lock it returns if stopped or disposed; otherwise
	/// it closes the current session and opens a new one with this attempt number, telling health
	/// about the reopen on success. On failure it gives up when retirement is unresolved, or else
	/// reports and leaves a retry to the watchdog.
	/// </summary>
	private void Reopen(int attempt)
	{
		string? failure;
		using (Lock.Scope _ = _controlLock.EnterScope())
		{
			if (_disposed || !_started)
				return;
			CloseSession();
			failure = OpenSession(attempt);
			if (failure is null && Volatile.Read(ref _session) is DeckLinkCaptureSession restarted)
				restarted.Health.OnReopened(Environment.TickCount64);
		}
		if (failure is not null)
		{
			Trace.TraceWarning($"[DeckLinkVideoSource] reopen {attempt} failed: {failure}");
			if (DeckLinkCaptureSession.HasUnresolvedRetirement(_key))
			{
				GiveUpRecovery(failure);
				return;
			}
			DeviceLost?.Invoke(failure);
		}
	}

	/// <summary>Совпадает сигнатурой с делегатом SDK: <c>HRESULT Class::Method(IDeckLinkVideoInputFrame*, IDeckLinkAudioInputPacket*)</c>.</summary>
	internal int OnFrameArrived(DeckLinkCaptureSession session, nint videoFrame, nint audioPacket)
	{
		// Returns Ok without work when both pointers are null or the session refuses entry; each
		// entry is paired with ExitCallback, which lets Retire wait for in-flight callbacks.
		if ((videoFrame == 0 && audioPacket == 0) || !session.TryEnterCallback())
			return DeckLinkResult.Ok;
		long captureStart = Stopwatch.GetTimestamp();
		try
		{
			// Аудиопакет той же дельты: видео и звук платы доставляются одним обратным вызовом с
			// общим временем, поэтому они остаются согласованными на любой задержке и FPS.
			if (IsCurrent(session))
			{
				if (videoFrame != 0)
				{
					_telemetry.RecordFrameReceived();
					ProcessFrame(session, new RawVideoInputFrame(videoFrame), captureStart);
				}
				// IsCurrent is checked again because the session may be replaced while the frame
				// is being processed.
				if (audioPacket != 0 && session.AudioEnabled && IsCurrent(session))
					ProcessAudio(session, videoFrame, audioPacket);
			}
		}
		catch (Exception error)
		{
			// Исключение из обратного вызова нельзя пробрасывать в нативный вызывающий код.
			_telemetry.RecordCallbackFailure(error);
		}
		finally
		{
			// Callback duration is recorded on every path, failures included.
			_telemetry.RecordCallbackDuration(Stopwatch.GetTimestamp() - captureStart);
			session.ExitCallback();
		}
		return DeckLinkResult.Ok;
	}

	private void ProcessFrame(DeckLinkCaptureSession session, RawVideoInputFrame frame, long arrival)
	{
		// Frames with no input source count as invalid for health and are tallied as no-signal;
		// DeviceLost fires only when health returns a NoSignal notice, not on every such frame.
		bool valid = (frame.Flags & BMDFrameFlags.HasNoInputSource) == BMDFrameFlags.None;
		CaptureHealthNotice notice = session.Health.OnCallback(valid, Environment.TickCount64);
		if (!valid)
		{
			_ingest.RecordNoSignal();
			if (notice == CaptureHealthNotice.NoSignal && IsCurrent(session))
				DeviceLost?.Invoke(NoSignalMessage(_name, (CameraVideoConnection)session.ActiveConnection));
			return;
		}
		if (notice == CaptureHealthNotice.Restored && IsCurrent(session))
			DeviceRestored?.Invoke();
		int width = frame.Width;
		int height = frame.Height;
		int rowBytes = frame.RowBytes;
		BMDPixelFormat pixelFormat = frame.PixelFormat;
		// Stream time in nanoseconds, or 0 when the query fails or returns a negative value.
		long videoStreamNs = frame.GetStreamTime(StreamTimeScale, out long streamTime, out _) == DeckLinkResult.Ok && streamTime >= 0
			? streamTime : 0;
		(bool bt709, bool fullRange) = DeckLinkColour.Resolve(_options,
			(BMDDisplayModeFlags)Volatile.Read(ref session.ModeFlags), height, pixelFormat);
		DeckLinkClockRead clock = ReadDeviceClock(session);
		// When both the device clock and the frame's hardware timestamp are available, timing maps
		// hardware time using the stopwatch readings taken around the clock read; otherwise it is
		// based on arrival time only.
		CameraFrameTiming timing = clock.IsValid &&
			frame.GetHardwareReferenceTimestamp(StreamTimeScale,
				out long hardwareTicks, out _) == DeckLinkResult.Ok
			? session.Timeline.ObserveHardware(videoStreamNs, hardwareTicks, clock.HardwareNowNs,
				clock.StopwatchBefore, clock.StopwatchAfter, arrival)
			: session.Timeline.ObserveArrival(videoStreamNs, arrival);
		// A failed buffer query throws; OnFrameArrived catches it and records a callback failure.
		Marshal.ThrowExceptionForHR(frame.QueryVideoBuffer(out RawVideoBuffer buffer));
		if (buffer.IsNull)
			throw new InvalidOperationException("DeckLink frame returned no IDeckLinkVideoBuffer.");
		// Set by Ingest to the ring location of the new frame, which FrameCaptured receives.
		nint latest = 0;
		try
		{
			Marshal.ThrowExceptionForHR(buffer.StartAccess(BMDBufferAccessFlags.Read));
			try
			{
				Marshal.ThrowExceptionForHR(buffer.GetBytes(out nint pointer));
				// Checked before copying; returning here still runs EndAccess and Release in the
				// finally blocks.
				if (!IsCurrent(session))
					return;
				DeckLinkIngestResult result = _ingest.Ingest(
					pointer, rowBytes, width, height, pixelFormat, bt709, fullRange,
					videoStreamNs, arrival, out latest, timing);
				if (result != DeckLinkIngestResult.Success)
					return;
			}
			finally
			{
				buffer.EndAccess(BMDBufferAccessFlags.Read);
			}
		}
		finally
		{
			buffer.Release();
		}
		// Повторная проверка: производитель мог закрыть допуск во время Ingest, и кадр выкидывают.
		if (!IsCurrent(session))
			return;
		// Size and frame count change only for frames that were ingested and still belong to the
		// current session.
		Volatile.Write(ref _width, width);
		Volatile.Write(ref _height, height);
		Interlocked.Increment(ref _frameCount);
		if (IsCurrent(session) && FrameCaptured is { } frameCaptured)
		{
			long callbackStart = Stopwatch.GetTimestamp();
			frameCaptured(latest, width, height, bt709, fullRange, videoStreamNs);
			_telemetry.RecordCallbackSubscribers(Stopwatch.GetTimestamp() - callbackStart);
		}
	}

	/// <summary>
	/// Names the connection when it has a name, otherwise gives the generic no-signal text.
	/// </summary>
	internal static string NoSignalMessage(string name, CameraVideoConnection connection)
	{
		string connectionName = DeckLinkInputConnection.Name(connection);
		return !string.IsNullOrEmpty(connectionName)
			? $"DeckLink «{name}»: нет сигнала на входе {connectionName}."
			: $"DeckLink «{name}»: нет сигнала на входе.";
	}

	/// <summary>
	/// Packet time is in nanoseconds, or null. When the same callback carried a video frame, that
	/// frame's no-signal flag, stream time and hardware timestamp (only with a non-negative
	/// duration) go along with the audio; otherwise the frame times are empty.
	/// </summary>
	private void ProcessAudio(DeckLinkCaptureSession session, nint videoFrame, nint audioPacket)
	{
		var packet = new RawAudioInputPacket(audioPacket);
		int frameCount = packet.SampleFrameCount;
		long? streamNs = packet.GetPacketTime(StreamTimeScale, out long value) == DeckLinkResult.Ok && value >= 0
			? value : null;
		DeckLinkFrameTimes frameTimes = new DeckLinkFrameTimes(null, null, 0);
		bool noSignal = false;
		if (videoFrame != 0)
		{
			var frame = new RawVideoInputFrame(videoFrame);
			noSignal = (frame.Flags & BMDFrameFlags.HasNoInputSource) != BMDFrameFlags.None;
			long? videoNs = frame.GetStreamTime(StreamTimeScale, out long videoValue, out _) == DeckLinkResult.Ok
				&& videoValue >= 0 ? videoValue : null;
			bool hasHardware = frame.GetHardwareReferenceTimestamp(
				StreamTimeScale, out long hardwareTicks, out long hardwareDuration) == DeckLinkResult.Ok
				&& hardwareDuration >= 0;
			frameTimes = new DeckLinkFrameTimes(videoNs,
				hasHardware ? hardwareTicks : null, hasHardware ? hardwareDuration : 0);
		}
		DeckLinkClockRead deviceClock = ReadDeviceClock(session);
		// The pointer is set to zero when GetBytes fails, and it is still passed on with the
		// packet's frame count.
		if (packet.GetBytes(out nint bytes) != DeckLinkResult.Ok)
			bytes = 0;
		if (IsCurrent(session))
			session.Audio.TryIngest(bytes, frameCount, streamNs, in frameTimes, in deviceClock, noSignal,
				AudioPacketCaptured);
	}

	/// <summary>
	/// Takes stopwatch readings just before and after the hardware clock read, so timing knows how
	/// long the read took; returns Invalid when there is no input or the read fails.
	/// </summary>
	private static DeckLinkClockRead ReadDeviceClock(DeckLinkCaptureSession session)
	{
		IDeckLinkInput? input = session.Input;
		if (input is null)
			return DeckLinkClockRead.Invalid;
		long before = Stopwatch.GetTimestamp();
		int status = input.GetHardwareReferenceClock(
			StreamTimeScale, out long hardwareNs, out _, out _);
		long after = Stopwatch.GetTimestamp();
		return status == DeckLinkResult.Ok
			? new DeckLinkClockRead(true, hardwareNs, before, after)
			: DeckLinkClockRead.Invalid;
	}

	/// <summary>Совпадает сигнатурой с делегатом SDK; смена формата входа вызывается callback-потоком платы.</summary>
	internal int OnFormatChanged(
		DeckLinkCaptureSession session,
		BMDVideoInputFormatChangedEvents events,
		nint newDisplayMode,
		BMDDetectedVideoInputFormatFlags detected)
	{
		// A null display mode is ignored. The entry guard is the same as for frames, and
		// exceptions are logged and swallowed so they never reach native code.
		if (newDisplayMode == 0 || !session.TryEnterCallback())
			return DeckLinkResult.Ok;
		try
		{
			if (IsCurrent(session) && session.Input is not null)
				RestartInDetectedFormat(session, events, newDisplayMode, detected);
		}
		catch (Exception error)
		{
			_telemetry.RecordCallbackFailure(error);
			Trace.TraceWarning($"[DeckLinkVideoSource] {_name}: format change failed: {error.Message}");
		}
		finally
		{
			session.ExitCallback();
		}
		return DeckLinkResult.Ok;
	}

	/// <summary>
	/// Disposes the borrowed display mode when the method ends. The detected frame rate must be
	/// read without error and both parts must be positive, or the method throws.
	/// </summary>
	private void RestartInDetectedFormat(
		DeckLinkCaptureSession session,
		BMDVideoInputFormatChangedEvents events,
		nint newDisplayMode,
		BMDDetectedVideoInputFormatFlags detected)
	{
		using ComRef<IDeckLinkDisplayMode> displayMode = DeckLinkRuntime.Borrow<IDeckLinkDisplayMode>(newDisplayMode);
		IDeckLinkDisplayMode mode = displayMode.Value;
		mode.GetName(out string name);
		BMDDisplayMode displayModeName = mode.GetDisplayMode();
		BMDDisplayModeFlags flags = mode.GetFlags();
		int rateResult = mode.GetFrameRate(out long rateNumerator, out long rateDenominator);
		if (rateResult != DeckLinkResult.Ok)
			throw new COMException("DeckLink GetFrameRate failed.", rateResult);
		if (rateNumerator <= 0 || rateDenominator <= 0)
			throw new InvalidOperationException("DeckLink reported an invalid detected frame rate.");
		BMDPixelFormat previous = (BMDPixelFormat)Volatile.Read(ref session.PixelFormat);
		// The next pixel format comes from the change events, the detected flags, the previous
		// format and whether 10-bit is allowed.
		BMDPixelFormat next = DeckLinkFormatPolicy.NextPixelFormat(events, detected, previous, _allowTenBit);
		string description = $"{name ?? "?"} {mode.GetWidth()}x{mode.GetHeight()} {DeckLinkFrameIngest.InputFormatName(next)}";
		// When no restart is needed, only the mode flags are updated, which changes how colour is
		// resolved for the frames that follow.
		if (!DeckLinkFormatPolicy.RequiresRestart(events, previous, next))
		{
			// Тот же формат, что запущен, перезапуск не нужен.
			Volatile.Write(ref session.ModeFlags, (int)flags);
			Trace.TraceInformation(
				$"[DeckLinkVideoSource] {_name}: signal {description} ({events}, {detected}), no restart");
			return;
		}
		if (!IsCurrent(session))
			return;
		try
		{
			// The IsCurrent predicate lets the restart stop early if the session is replaced; a
			// false result also skips clearing the recorded failure.
			if (!DeckLinkFormatRestart.Restart(session, displayModeName, next, flags,
				    new DeckLinkInputFrameRate(rateNumerator, rateDenominator),
				    () => IsCurrent(session)))
			{
				return;
			}
		}
		catch (Exception error)
		{
			// The failure is stored on the session so the watchdog's next reconnect message
			// carries it, and it is rethrown so OnFormatChanged records it in telemetry.
			string failure = $"DeckLink «{_name}»: сигнал {description} не удалось перезапустить: {error.Message}";
			Volatile.Write(ref session.FormatFailure, failure);
			Trace.TraceWarning("[DeckLinkVideoSource] " + failure);
			if (IsCurrent(session))
				DeviceLost?.Invoke(failure);
			throw;
		}
		// A successful restart clears any earlier format failure.
		Volatile.Write(ref session.FormatFailure, null);
		Trace.TraceInformation($"[DeckLinkVideoSource] {_name}: input restarted in {description} ({events}, {detected})");
	}
}
