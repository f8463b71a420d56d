/*
 * Runs Stream Deck access in a child process (this executable, or this assembly under the dotnet
 * host, started with --streamdeck-broker) and talks to it over redirected stdin and stdout, one
 * JSON object per line. Send gives each request a new id, writes it under a lock and blocks until
 * the reader thread completes the matching TaskCompletionSource or the timeout passes; a timeout,
 * a write failure or an unsuccessful response breaks the connection and kills the child. Key and
 * connection messages are queued and handed to the single attached device in arrival order.
 * Children whose exit could not be confirmed are kept for retry, and no new broker starts while
 * any remain. Disposing an opened device sends close and then terminates its broker.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Runs the StreamDeckSharp library in a helper process, so that a blocking driver call
/// cannot affect the main app.
/// </summary>
public sealed class StreamDeckSharpDeviceProvider : IStreamDeckDeviceProvider, IStreamDeckDeviceProviderAbort {
	/// <summary>
	/// Exceeding either timeout inside Send breaks the whole connection, not just the call.
	/// </summary>
	private static readonly TimeSpan EnumerateTimeout = TimeSpan.FromSeconds(4);
	private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(8);
	/// <summary>
	/// Guards only the _connection field; terminating a broker happens outside it, so a slow Kill
	/// and wait does not block other callers.
	/// </summary>
	private readonly Lock _connectionLock = new();
	private StreamDeckBrokerConnection? _connection;
	/// <summary>
	/// Set to 1 by Dispose or Abort and never reset, so GetConnection refuses all later calls.
	/// </summary>
	private int _disposed;

	public IReadOnlyList<StreamDeckDeviceInfo> Enumerate() {
		var response = GetConnection().Send(new StreamDeckBrokerRequest { Operation = "enumerate" },
			EnumerateTimeout);
		// A null device makes any failure here a plain IOException.
		EnsureSuccessful(response, null);
		return response.Devices ?? [];
	}

	public IStreamDeckDevice Open(StreamDeckDeviceInfo device) {
		ArgumentNullException.ThrowIfNull(device);
		var connection = GetConnection();
		var response = connection.Send(new StreamDeckBrokerRequest {
			Operation = "open",
			Device = device
		}, OpenTimeout);
		EnsureSuccessful(response, device);
		// Falls back to the requested info when the broker's reply carries no device.
		var result = new StreamDeckBrokerDevice(connection, response.Device ?? device,
			response.SerialNumber, response.FirmwareVersion);
		// Throws if this connection already owns a device; events the broker sent before this
		// point are delivered now, on this thread.
		connection.AttachDevice(result);
		return result;
	}

	public void Dispose() {
		Interlocked.Exchange(ref _disposed, 1);
		TerminateConnection();
	}

	bool IStreamDeckDeviceProviderAbort.Abort() {
		Interlocked.Exchange(ref _disposed, 1);
		return TerminateConnection();
	}

	private bool TerminateConnection() {
		StreamDeckBrokerConnection? connection;
		using (_connectionLock.EnterScope())
			connection = _connection;
		// With no connection there is nothing to stop, so that counts as terminated.
		bool terminated = connection?.Terminate() ?? true;
		bool cleanupComplete = StreamDeckBrokerConnection.RetryStartupCleanupProcesses();
		// The field is cleared only after a confirmed exit and only if it still holds the same
		// object, so a broker that would not die stays referenced and GetConnection will not start
		// a second one beside it.
		if (terminated) {
			using (_connectionLock.EnterScope())
				if (ReferenceEquals(_connection, connection))
					_connection = null;
		}
		return terminated && cleanupComplete;
	}

	private StreamDeckBrokerConnection GetConnection() {
		ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
		using (_connectionLock.EnterScope()) {
			// Checked again under the lock because Dispose may have run between the first check
			// and acquiring the lock.
			ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
			if (_connection is null || !_connection.IsUsable) {
				// A failed broker may remain alive. It must not be replaced, otherwise
				// one driver defect can create an unlimited number of HID-owning child processes.
				if (_connection?.Terminate() == false) {
					throw new IOException("Предыдущий Stream Deck broker не завершился; новый процесс не будет запущен, чтобы не размножать владельцев HID.");
				}
				_connection = StreamDeckBrokerConnection.Start();
			}
			return _connection;
		}
	}

	/// <summary>
	/// Maps a failed reply: with a device, error code "device.busy" gives a busy exception and any
	/// other code an open exception; without a device, an IOException. Send has already broken the
	/// connection for any unsuccessful reply, so the broker is gone by the time this throws.
	/// </summary>
	private static void EnsureSuccessful(StreamDeckBrokerMessage response,
			StreamDeckDeviceInfo? device) {
		if (response.Success)
			return;
		string message = response.ErrorMessage ?? "Stream Deck broker вернул ошибку без описания.";
		if (device is not null && response.ErrorCode == "device.busy")
			throw new StreamDeckDeviceBusyException(device, new IOException(message));
		if (device is not null)
			throw new StreamDeckDeviceOpenException(device, message, null);
		throw new IOException(message);
	}

	private sealed class StreamDeckBrokerDevice : IStreamDeckDevice {
		private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(8);
		private readonly StreamDeckBrokerConnection _connection;
		private readonly StreamDeckDeviceEventBuffer _events;
		private int _disposed;
		/// <summary>
		/// Starts at 1 because the device object is only built after a successful open;
		/// OnConnectionStateChanged flips it.
		/// </summary>
		private int _connected = 1;

		internal StreamDeckBrokerDevice(StreamDeckBrokerConnection connection,
				StreamDeckDeviceInfo info, string serialNumber, string firmwareVersion) {
			_connection = connection ?? throw new ArgumentNullException(nameof(connection));
			_events = new StreamDeckDeviceEventBuffer(this);
			Info = info ?? throw new ArgumentNullException(nameof(info));
			SerialNumber = serialNumber;
			FirmwareVersion = firmwareVersion;
		}

		public StreamDeckDeviceInfo Info { get; }

		public bool IsConnected =>
			Volatile.Read(ref _disposed) == 0 &&
			Volatile.Read(ref _connected) != 0 &&
			_connection.IsUsable;

		public string SerialNumber { get; }

		public string FirmwareVersion { get; }

		public event EventHandler<StreamDeckKeyStateChangedEventArgs>? KeyStateChanged {
			add => _events.AddKeyHandler(value);
			remove => _events.RemoveKeyHandler(value);
		}

		public event EventHandler<bool>? ConnectionStateChanged {
			add => _events.AddConnectionHandler(value);
			remove => _events.RemoveConnectionHandler(value);
		}

		public void SetBrightness(byte percent) => SendDeviceCommand(new StreamDeckBrokerRequest {
			Operation = "set-brightness",
			Value = percent
		});

		public void SetKeyBitmap(int keyIndex, ReadOnlySpan<byte> bgr24) {
			// For a KeySize of 72 the buffer must be 72 * 72 * 3 = 15552 bytes; it travels as
			// base64 so it fits on one JSON line.
			if (bgr24.Length != Info.KeySize * Info.KeySize * 3)
				throw new ArgumentException("Размер BGR24-буфера не совпадает с размером клавиши.", nameof(bgr24));
			SendDeviceCommand(new StreamDeckBrokerRequest {
				Operation = "set-key-bitmap",
				KeyIndex = keyIndex,
				Payload = Convert.ToBase64String(bgr24)
			});
		}

		public void ClearKeys() => SendDeviceCommand(new StreamDeckBrokerRequest {
			Operation = "clear-keys"
		});

		public void Dispose() {
			// The exchange makes the body run once even if Dispose is called from several threads.
			if (Interlocked.Exchange(ref _disposed, 1) != 0)
				return;
			// Cleared before the broker is terminated, so the disconnect that BreakConnection
			// reports finds no state change and publishes nothing.
			Interlocked.Exchange(ref _connected, 0);
			_events.Dispose();
			try {
				// Close is attempted only on a live broker, and its failure is logged instead of
				// thrown, so the finally block always runs.
				if (_connection.IsUsable) {
					var response = _connection.Send(new StreamDeckBrokerRequest { Operation = "close" },
						CommandTimeout);
					if (!response.Success) {
						Trace.TraceError("Stream Deck broker close failed: " + response.ErrorCode +
							": " + response.ErrorMessage);
					}
				}
			} catch (Exception e) {
				Trace.TraceError($"Stream Deck broker close failed: {e}");
			} finally {
				_connection.DetachDevice(this);
				// Each device owns its broker: after this the connection is unusable and the
				// provider's next GetConnection starts a fresh one.
				if (!_connection.Terminate())
					Trace.TraceError("Stream Deck broker remained alive after device close.");
			}
		}

		internal void OnKeyStateChanged(int keyIndex, bool isPressed) {
			if (Volatile.Read(ref _disposed) == 0)
				_events.PublishKey(keyIndex, isPressed);
		}

		internal void OnConnectionStateChanged(bool connected) {
			int state = connected ? 1 : 0;
			// Exchange returns the previous state; when it equals the new one nothing is
			// published, so a repeated false (from a broker message and from BreakConnection)
			// raises one event.
			if (Interlocked.Exchange(ref _connected, state) == state ||
					Volatile.Read(ref _disposed) != 0)
				return;
			_events.PublishConnection(connected);
		}

		private void SendDeviceCommand(StreamDeckBrokerRequest request) {
			ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
			// An unsuccessful reply has already broken the connection inside Send, so after any
			// failed command IsConnected turns false.
			var response = _connection.Send(request, CommandTimeout);
			if (!response.Success) {
				throw new IOException(response.ErrorMessage ?? "Stream Deck broker command '" +
					request.Operation + "' failed.");
			}
		}
	}

	private sealed class StreamDeckBrokerConnection {
		/// <summary>
		/// Shared by all connections: children from failed startups whose exit could not be
		/// confirmed, kept so Start and TerminateConnection can retry killing them.
		/// </summary>
		private static readonly ConcurrentQueue<Process> StartupCleanupProcesses = new();

		private readonly Process _process;
		private readonly StreamWriter _input;
		private readonly StreamReader _output;
		private readonly StreamReader _errors;
		private readonly Lock _writeLock = new();
		/// <summary>
		/// Pending requests keyed by id; an entry leaves when the reader delivers its reply, when
		/// Send gives up on it, or when FaultPendingRequests fails it.
		/// </summary>
		private readonly ConcurrentDictionary<int, TaskCompletionSource<StreamDeckBrokerMessage>> _responses = new();
		private readonly Lock _deviceEventLock = new();
		private readonly Lock _processLock = new();
		private readonly Queue<StreamDeckBrokerMessage> _deviceEvents = new();
		private StreamDeckBrokerDevice? _activeDevice;
		/// <summary>
		/// True while one thread is draining the queue, so no second thread drains at the same time
		/// and events reach the device in arrival order.
		/// </summary>
		private bool _drainingDeviceEvents;
		private bool _processDisposed;
		private int _nextRequestId;
		/// <summary>
		/// Set by any failure, while _disposed is set only by Terminate; IsUsable requires both to
		/// be zero.
		/// </summary>
		private int _broken;
		private int _disposed;

		private StreamDeckBrokerConnection(Process process) {
			_process = process ?? throw new ArgumentNullException(nameof(process));
			_input = process.StandardInput;
			_output = process.StandardOutput;
			_errors = process.StandardError;
			// Both reader threads start here; if this constructor throws, Start kills the child.
			StartReader();
			StartErrorReader();
		}

		internal bool IsUsable => Volatile.Read(ref _disposed) == 0 && Volatile.Read(ref _broken) == 0;

		internal static StreamDeckBrokerConnection Start() {
			// Never launch a duplicate HID owner until every prior cleanup process is gone.
			if (!RetryStartupCleanupProcesses())
				throw new IOException("Предыдущий Stream Deck broker не подтвердил завершение; новый процесс не будет запущен.");
			var startInfo = CreateStartInfo();
			var process = Process.Start(startInfo) ?? throw new InvalidOperationException(
				"Не удалось запустить Stream Deck broker.");
			try {
				return new StreamDeckBrokerConnection(process);
			} catch (Exception startupFailure) {
				// The child must not remain a second HID owner.
				if (!TryTerminateProcess(process, out var terminationFailure)) {
					StartupCleanupProcesses.Enqueue(process);
					throw new AggregateException("Stream Deck broker не удалось инициализировать; его аварийное завершение не подтверждено.",
						startupFailure, terminationFailure ?? new TimeoutException(
							"Stream Deck broker не завершился после Kill."));
				}
				// Reached only after the child was confirmed dead, so the original startup failure
				// is rethrown unchanged.
				throw;
			}
		}

		internal StreamDeckBrokerMessage Send(StreamDeckBrokerRequest request, TimeSpan timeout) {
			ArgumentNullException.ThrowIfNull(request);
			ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
			if (!IsUsable)
				throw new IOException("Stream Deck broker недоступен.");
			// Interlocked.Increment gives unique ids starting at 1 across concurrent callers.
			int id = Interlocked.Increment(ref _nextRequestId);
			request.Id = id;
			var response = new TaskCompletionSource<StreamDeckBrokerMessage>(
				TaskCreationOptions.RunContinuationsAsynchronously);
			// Registered before writing so a reply that arrives quickly always finds its entry.
			if (!_responses.TryAdd(id, response))
				throw new InvalidOperationException("Дублирующийся broker request ID.");
			try {
				string json = JsonSerializer.Serialize(request, StreamDeckBrokerJson.Options);
				using (_writeLock.EnterScope()) {
					// Rechecked under the write lock because the reader may have broken the
					// connection since the first check.
					if (!IsUsable)
						throw new IOException("Stream Deck broker завершился до отправки команды.");
					_input.WriteLine(json);
					_input.Flush();
				}
			} catch (Exception e) {
				_responses.TryRemove(id, out _);
				BreakConnection(e);
				throw;
			}
			// WaitAny returns -1 on timeout; the broker is then killed, and if its reply arrives
			// later the reader finds no entry and drops it.
			if (Task.WaitAny([response.Task], timeout) < 0) {
				var timeoutException = new TimeoutException($"Stream Deck broker не ответил на '{request.Operation}' за {timeout.TotalSeconds:0.#} с.");
				_responses.TryRemove(id, out _);
				BreakConnection(timeoutException);
				throw timeoutException;
			}
			// If the connection broke while waiting, the task holds the breaking exception and
			// GetResult rethrows it here.
			var result = response.Task.GetAwaiter().GetResult();
			if (!result.Success) {
				// Any unsuccessful reply is treated as fatal to this broker, yet the message is
				// still returned so the caller can map its error code.
				BreakConnection(new IOException(result.ErrorCode + ": " + result.ErrorMessage));
			}
			return result;
		}

		internal void AttachDevice(StreamDeckBrokerDevice device) {
			ArgumentNullException.ThrowIfNull(device);
			bool drain;
			using (_deviceEventLock.EnterScope()) {
				if (_activeDevice is not null)
					throw new InvalidOperationException("Broker connection уже владеет устройством.");
				_activeDevice = device;
				// Events queued while no device was attached are delivered now unless another
				// thread is already draining.
				drain = _deviceEvents.Count != 0 && !_drainingDeviceEvents;
				if (drain)
					_drainingDeviceEvents = true;
			}
			if (drain)
				DrainDeviceEvents();
		}

		internal void DetachDevice(StreamDeckBrokerDevice device) {
			ArgumentNullException.ThrowIfNull(device);
			using (_deviceEventLock.EnterScope()) {
				if (ReferenceEquals(_activeDevice, device)) {
					_activeDevice = null;
					// Events still queued for a departing device are discarded rather than handed
					// to the next one.
					_deviceEvents.Clear();
				}
			}
		}

		/// <summary>
		/// Marks the connection disposed and returns whether the process is confirmed exited; on
		/// false the handle is kept so a later call can try again.
		/// </summary>
		internal bool Terminate() {
			Interlocked.Exchange(ref _disposed, 1);
			return BreakConnection(new ObjectDisposedException(nameof(StreamDeckBrokerConnection)));
		}

		private static ProcessStartInfo CreateStartInfo() => StreamDeckBrokerProcessLaunch.CreateStartInfo(
			Environment.ProcessPath,
			ReferenceEquals(Assembly.GetEntryAssembly(), typeof(StreamDeckBrokerConnection).Assembly),
			AppContext.BaseDirectory,
			Environment.GetEnvironmentVariable("DOTNET_HOST_PATH"),
			Environment.ProcessId);

		private void StartReader() {
				new Thread(ReadMessages) {
					IsBackground = true,
					Name = "StreamDeck Broker Reader"
				}.Start();
		}

		private void StartErrorReader() {
			new Thread(ReadErrors) {
				IsBackground = true,
				Name = "StreamDeck Broker Error Reader"
			}.Start();
		}

		private void ReadMessages() {
			try {
				while (true) {
					// ReadLine returns null when the child closes stdout; that ends the loop
					// through the catch and breaks the connection.
					string? json = _output.ReadLine();
					if (json is null)
						throw new EndOfStreamException("Stream Deck broker закрыл stdout.");
					var message = JsonSerializer.Deserialize<StreamDeckBrokerMessage>(json, StreamDeckBrokerJson.Options)
					              ?? throw new InvalidDataException("Stream Deck broker вернул пустое сообщение.");
					DispatchMessage(message);
				}
			} catch (Exception e) {
				// Logged only when the break was not requested through Terminate.
				if (Volatile.Read(ref _disposed) == 0)
					Trace.TraceError($"Stream Deck broker reader failed: {e}");
				BreakConnection(e);
			}
		}

		private void ReadErrors() {
			try {
				while (true) {
					// Lines from stderr are only logged; reading them keeps the redirected pipe
					// from filling up.
					string? line = _errors.ReadLine();
					if (line is null)
						return;
					Trace.TraceError("Stream Deck broker: " + line);
				}
			} catch (Exception) {}
		}

		private void DispatchMessage(StreamDeckBrokerMessage message) {
			switch (message.Kind) {
			case "response":
				// Replies whose id is no longer pending, such as after a timeout, are ignored.
				if (_responses.TryRemove(message.Id, out var response)) {
					response.TrySetResult(message);
				}
				break;
			case "key":
				EnqueueDeviceEvent(message);
				break;
			case "connection":
				EnqueueDeviceEvent(message);
				break;
			default:
				// An unknown kind ends the reader loop and so breaks the connection.
				throw new InvalidDataException("Неизвестный broker message kind '" + message.Kind + "'.");
			}
		}

		private void EnqueueDeviceEvent(StreamDeckBrokerMessage message) {
			bool drain;
			using (_deviceEventLock.EnterScope()) {
				_deviceEvents.Enqueue(message);
				// Usually runs on the reader thread, which then delivers the event to the device's
				// handlers itself.
				drain = _activeDevice is not null && !_drainingDeviceEvents;
				if (drain)
					_drainingDeviceEvents = true;
			}
			if (drain)
				DrainDeviceEvents();
		}

		private void DrainDeviceEvents() {
			while (true) {
				StreamDeckBrokerDevice? device;
				StreamDeckBrokerMessage message;
				using (_deviceEventLock.EnterScope()) {
					device = _activeDevice;
					// The flag is cleared under the same lock that Enqueue checks, so an event
					// added just after the queue empties is drained by its own enqueuer.
					if (device is null || !_deviceEvents.TryDequeue(out var dequeued)) {
						_drainingDeviceEvents = false;
						break;
					}
					message = dequeued;
				}
				// Handlers run outside the lock, so a handler that attaches or detaches a device
				// cannot deadlock here.
				if (message.Kind == "key")
					device.OnKeyStateChanged(message.KeyIndex, message.State);
				else
					device.OnConnectionStateChanged(message.State);
			}
		}

		private bool BreakConnection(Exception failure) {
			bool terminated = false;
			try {
				// Only the first failure notifies the device and fails pending requests; every
				// call still tries to kill the process.
				if (Interlocked.Exchange(ref _broken, 1) == 0) {
					StreamDeckBrokerDevice? device;
					using (_deviceEventLock.EnterScope()) {
						device = _activeDevice;
						_deviceEvents.Clear();
					}
					try {
						device?.OnConnectionStateChanged(false);
					} catch (Exception e) {
						DiagnosticsLogger.Error("StreamDeck", e);
					}
					FaultPendingRequests(failure);
				}
			} catch (Exception e) {
				DiagnosticsLogger.Error("StreamDeck", e);
			} finally {
				terminated = KillProcess();
			}
			return terminated;
		}

		private void FaultPendingRequests(Exception failure) {
			// Enumerating a ConcurrentDictionary while removing from it is allowed, and TryRemove
			// stops a reply racing in from completing the same entry twice.
			foreach (var pending in _responses) {
				if (_responses.TryRemove(pending.Key, out var response))
					response.TrySetException(failure);
			}
		}

		private bool KillProcess() {
			using (_processLock.EnterScope()) {
				if (_processDisposed)
					return true;
				if (TryTerminateProcess(_process, out var failure)) {
					_processDisposed = true;
					return true;
				}
				Trace.TraceError($"Stream Deck broker termination failed; process handle is retained for retry: {failure}");
				return false;
			}
		}

		internal static bool RetryStartupCleanupProcesses() {
			// The count snapshot keeps re-queued processes from being retried again in the same
			// pass; true means the queue ended empty.
			int count = StartupCleanupProcesses.Count;
			bool allTerminated = true;
			for (int i = 0; i < count; i++) {
				if (!StartupCleanupProcesses.TryDequeue(out var process))
					continue;
				if (!TryTerminateProcess(process, out var failure)) {
					allTerminated = false;
					StartupCleanupProcesses.Enqueue(process);
					Trace.TraceError($"Stream Deck startup broker cleanup retry failed: {failure}");
				}
			}
			return allTerminated && StartupCleanupProcesses.IsEmpty;
		}

		private static bool TryTerminateProcess(Process process, out Exception? failure) {
			ArgumentNullException.ThrowIfNull(process);
			failure = null;
			try {
				bool exited = process.HasExited;
				if (!exited) {
					// Kills the child and its descendants, then waits up to 2000 ms; the handle is
					// disposed only after a confirmed exit.
					process.Kill(entireProcessTree: true);
					exited = process.WaitForExit(2000);
				}
				if (!exited) {
					failure = new TimeoutException("Stream Deck broker did not exit after Kill.");
					return false;
				}
				process.Dispose();
				return true;
			} catch (Exception e) {
				failure = e;
				return false;
			}
		}
	}
}

/// <summary>
/// Reruns the current executable when this assembly is the entry point and the process is not the
/// dotnet host; otherwise runs this assembly's dll beside the app through a host. The broker always
/// gets the broker flag and this process's id.
/// </summary>
internal static class StreamDeckBrokerProcessLaunch {
	internal static ProcessStartInfo CreateStartInfo(string? processPath,
			bool currentProcessIsCallaVia, string baseDirectory, string? dotnetHostPath,
			int parentProcessId) {
		bool processIsHost = string.Equals(Path.GetFileNameWithoutExtension(processPath),
			"dotnet", StringComparison.OrdinalIgnoreCase);
		var psi = new ProcessStartInfo {
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};
		if (currentProcessIsCallaVia && !processIsHost) {
			if (string.IsNullOrWhiteSpace(processPath)) {
				throw new InvalidOperationException(
					"Cannot launch Stream Deck broker: Environment.ProcessPath is unavailable.");
			}
			psi.FileName = processPath;
		} else {
			string brokerAssemblyName = typeof(StreamDeckBrokerProcessLaunch).Assembly.GetName().Name
				?? throw new InvalidOperationException("The CallaVia assembly name is unavailable.");
			string brokerAssemblyPath = Path.Combine(baseDirectory, brokerAssemblyName + ".dll");
			if (!File.Exists(brokerAssemblyPath)) {
				throw new FileNotFoundException(
					"Cannot launch Stream Deck broker: the CallaVia assembly is missing from the application directory.",
					brokerAssemblyPath);
			}
			// Host order: the current process when it is dotnet itself, else DOTNET_HOST_PATH when
			// set, else "dotnet" resolved from the path.
			psi.FileName = processIsHost && processPath is not null ? processPath : string.IsNullOrWhiteSpace(dotnetHostPath)
				? "dotnet"
				: dotnetHostPath;
			psi.ArgumentList.Add(brokerAssemblyPath);
		}
		psi.ArgumentList.Add("--streamdeck-broker");
		psi.ArgumentList.Add("--streamdeck-parent-pid");
		psi.ArgumentList.Add(parentProcessId.ToString(CultureInfo.InvariantCulture));
		return psi;
	}
}

internal sealed class StreamDeckBrokerRequest {
	public int Id { get; set; }
	public string Operation { get; set; } = string.Empty;
	public StreamDeckDeviceInfo? Device { get; set; }
	/// <summary>
	/// -1 marks requests that do not target a key.
	/// </summary>
	public int KeyIndex { get; set; } = -1;
	public int Value { get; set; }
	public string? Payload { get; set; }
}

internal sealed class StreamDeckBrokerMessage {
	/// <summary>
	/// A message that omits its kind is treated as a reply.
	/// </summary>
	public string Kind { get; set; } = "response";
	public int Id { get; set; }
	public bool Success { get; set; }
	public string? ErrorCode { get; set; }
	public string? ErrorMessage { get; set; }
	public List<StreamDeckDeviceInfo>? Devices { get; set; }
	public StreamDeckDeviceInfo? Device { get; set; }
	public string? SerialNumber { get; set; }
	public string? FirmwareVersion { get; set; }
	public int KeyIndex { get; set; } = -1;
	public bool State { get; set; }
}

internal static class StreamDeckBrokerJson {
	internal static JsonSerializerOptions Options { get; } = CreateOptions();

	/// <summary>
	/// Names are camelCase and case-sensitive, and any property these classes do not declare makes
	/// Deserialize throw, which in ReadMessages breaks the connection.
	/// </summary>
	private static JsonSerializerOptions CreateOptions() => new() {
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = false,
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
	};
}
