/*
 * Runs board touch input through a separate broker process for one device, read over a private
 * named pipe, and raises contacts on the Avalonia UI thread. SetRouting, RetryRouting and the
 * calibration hold decide which device should be routed, StartLocked launches the broker, and
 * StopLocked tears down the session. A background reader parses fixed 32-byte messages and posts
 * every result to the dispatcher, where PublishMessage, MarkReady and CompleteGeneration act on
 * it. All mutable state is guarded by _lifecycleLock, and a generation counter lets UI callbacks
 * from an earlier session recognise that they are stale and do nothing.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Diagnostics;
using Point = Avalonia.Point;

namespace CallaVia.Studio.Services.Input;

internal sealed class WindowsTouchBrokerClient : IDisposable
{
    private readonly Lock _lifecycleLock = new();
    /// <summary>
    /// Cancelled only by Dispose; every session token is linked to it, so disposal also ends any
    /// running reader.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly AppSettings _settings;
    /// <summary>
    /// Called while _lifecycleLock is held; the default StartLocked launches the real process.
    /// </summary>
    private readonly Action<string> _startBroker;
    private const uint ProtocolMagic = 0x54424C56;
    private const byte ProtocolVersion = 1;
    /// <summary>
    /// Works out to 4 + 4 + 4 + 8 + 8 + 4 = 32 bytes: magic, version, kind, flags and one byte
    /// ParseMessage does not read, pointer id, X, Y, timestamp, error code.
    /// </summary>
    private const int MessageSize = sizeof(uint) + sizeof(byte) * 4 + sizeof(uint) + sizeof(int) * 2 + sizeof(ulong) + sizeof(uint);
    /// <summary>
    /// When set in a message's flags, X and Y are scaled to 0..HidNormalizedMax over the
    /// calibration display instead of being screen pixels.
    /// </summary>
    internal const byte HidNormalizedFlag = 1 << 2;
    internal const int HidNormalizedMax = 1 << 20;

    private Process? _process;
    private NamedPipeServerStream? _pipe;
    private Task _readerTask = Task.CompletedTask;
    private string? _activeDeviceId;
    /// <summary>
    /// Bumped on every start and every stop; readers capture the value at start, so posted
    /// callbacks compare it and ignore sessions that have since ended.
    /// </summary>
    private int _generation;
    private bool _ready;
    private bool _disposed;
    /// <summary>
    /// The device the caller asked for; null while routing is disabled. It wins over the
    /// calibration hold when both are set.
    /// </summary>
    private string? _requestedDeviceId;
    private Rectangle? _hidSurface;
    private string? _calibrationHoldDeviceId;
    private CancellationTokenSource? _sessionLifetime;
    /// <summary>
    /// A device that faulted; SetRouting will not restart it, and only TryStartLocked (through a
    /// retry or another device) clears it.
    /// </summary>
    private string? _failedDeviceId;
    private TouchBrokerStatus _status = new(TouchBrokerState.Stopped);

    public WindowsTouchBrokerClient(AppSettings settings, Action<string>? startBroker = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _startBroker = startBroker ?? StartLocked;
    }

    public event EventHandler<TouchBrokerContactEventArgs>? ContactReceived;
    public event EventHandler? RoutingStopped;
    internal event EventHandler? StatusChanged;
    /// <summary>
    /// Status and IsActive take the lock so that values written by dispatcher callbacks and the
    /// caller's thread are read consistently.
    /// </summary>
    internal TouchBrokerStatus Status { get { using (_lifecycleLock.EnterScope()) return _status; } }
    internal bool IsActive { get { using (_lifecycleLock.EnterScope()) return _ready && _process is { HasExited: false }; } }

    public void SetRouting(bool enabled, string? deviceId)
    {
        if (!OperatingSystem.IsWindows()) return;
        var normalized = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();
        var notifyStop = false;
        using (_lifecycleLock.EnterScope())
        {
            if (_disposed) return;
            _requestedDeviceId = enabled ? normalized : null;
            // Disabling does not stop routing while a calibration hold is active; the held device
            // is kept running instead.
            if (!enabled && _calibrationHoldDeviceId != null)
            {
                enabled = true;
                normalized = _calibrationHoldDeviceId;
            }
            // A device that already faulted is not retried automatically, which avoids relaunching
            // a failing broker on every call.
            if (enabled && normalized != null && string.Equals(_failedDeviceId, normalized, StringComparison.OrdinalIgnoreCase)) return;
            // Same running device and still enabled: only the calibration surface is refreshed,
            // since display settings may have changed.
            if (_process is { HasExited: false } &&
                string.Equals(_activeDeviceId, normalized, StringComparison.OrdinalIgnoreCase) &&
                enabled)
            {
                _hidSurface = ResolveHidSurface();
                return;
            }
            if (enabled && normalized != null)
            {
                notifyStop = StopLocked();
                TryStartLocked(normalized);
            }
            else
            {
                notifyStop = StopLocked();
                // Disabling the failed device keeps its Faulted status visible; anything else
                // clears the fault and reports Stopped.
                if (normalized == null || !string.Equals(_failedDeviceId, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    _failedDeviceId = null;
                    SetStatusLocked(new TouchBrokerStatus(TouchBrokerState.Stopped));
                }
            }
        }
        // Raised after leaving the lock so handlers never run while _lifecycleLock is held.
        if (notifyStop) NotifyRoutingStopped();
    }

    internal void RetryRouting()
    {
        using (_lifecycleLock.EnterScope())
        {
            // Falls back through requested, held and failed devices and finally the saved board
            // device, so a retry works even after a fault cleared the request.
            var deviceId = _requestedDeviceId ?? _calibrationHoldDeviceId ?? _failedDeviceId ?? _settings.BoardInputDeviceId;
            // A start already in progress is not interrupted.
            if (_disposed || _status.State == TouchBrokerState.Starting || string.IsNullOrWhiteSpace(deviceId)) return;
            StopLocked();
            TryStartLocked(deviceId.Trim());
        }
        NotifyRoutingStopped();
    }

    private void TryStartLocked(string deviceId)
    {
        _failedDeviceId = null;
        SetStatusLocked(new TouchBrokerStatus(TouchBrokerState.Starting));
        try { _startBroker(deviceId); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or Win32Exception)
        {
            // StopLocked drops anything the failed start left behind before the fault is recorded.
            StopLocked();
            FailLocked(deviceId, ex.ToString());
        }
    }

    internal bool HoldRoutingForCalibration(string deviceId)
    {
        // Returns false, holding nothing, when the device id is blank or
        // SystemTouchGate.IsDisabled() reports false.
        if (string.IsNullOrWhiteSpace(deviceId) || !SystemTouchGate.IsDisabled()) return false;
        string? desired;
        using (_lifecycleLock.EnterScope())
        {
            if (_disposed) return false;
            _calibrationHoldDeviceId = deviceId.Trim();
            desired = _requestedDeviceId;
        }
        // Re-applies the current request; when nothing is requested, SetRouting falls back to the
        // held device, so routing starts or continues for it.
        SetRouting(desired is not null, desired);
        return true;
    }

    internal void ReleaseCalibrationRouting()
    {
        string? desired;
        using (_lifecycleLock.EnterScope())
        {
            if (_calibrationHoldDeviceId == null) return;
            _calibrationHoldDeviceId = null;
            desired = _requestedDeviceId;
        }
        // With the hold cleared, an empty request now stops routing entirely.
        SetRouting(desired is not null, desired);
    }

    public void Dispose()
    {
        bool notifyStop;
        using (_lifecycleLock.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            // Cancelled before StopLocked so the reader sees cancellation rather than reporting a
            // transport failure.
            _lifetime.Cancel();
            notifyStop = StopLocked();
            SetStatusLocked(new TouchBrokerStatus(TouchBrokerState.Stopped));
        }
        if (notifyStop) NotifyRoutingStopped();
        // Disposed only after StopLocked has waited for the reader, so no linked token still
        // depends on it.
        _lifetime.Dispose();
    }

    private void StartLocked(string deviceId)
    {
        var executablePath = ResolveExecutablePath();
        _hidSurface = ResolveHidSurface();
        // Process id plus a fresh GUID makes the pipe name unique per session; CurrentUserOnly and
        // a single instance limit who can connect.
        var pipeName = $"CallaVia.Studio.TouchBroker.{Environment.ProcessId}.{Guid.NewGuid():N}";
        // Created before the process starts so the broker can connect to it immediately; disposed
        // again if the launch throws.
        var pipe = new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            UseShellExecute = true,
            Verb = "open",
        };
        startInfo.ArgumentList.Add("--parent-pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--device-id");
        startInfo.ArgumentList.Add(deviceId);
        startInfo.ArgumentList.Add("--pipe");
        startInfo.ArgumentList.Add(pipeName);
        var cursorProbeMode = DevelopmentEnvironment.GetVariable("CALLAVIA_TOUCH_CURSOR_PROBE");
        // Only these two probe values are forwarded to the broker; any other value is ignored.
        if (cursorProbeMode is "observe" or "consume-boundaries")
        {
            startInfo.ArgumentList.Add("--cursor-probe");
            startInfo.ArgumentList.Add(cursorProbeMode);
        }
        Process process;
        try { process = Process.Start(startInfo) ?? throw new InvalidOperationException("Touch broker process did not start."); }
        catch { pipe.Dispose(); throw; }

        _process = process;
        _pipe = pipe;
        _activeDeviceId = deviceId;
        _ready = false;
        _sessionLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var sessionToken = _sessionLifetime.Token;
        // The reader gets this session's generation and token, so its later callbacks can be
        // matched against _generation.
        var generation = ++_generation;
        _readerTask = Task.Run(() => ReadBrokerAsync(pipe, generation, sessionToken), sessionToken);
    }

    private static string ResolveExecutablePath()
    {
        var localPath = Path.Combine(AppContext.BaseDirectory, "CallaVia.Studio.TouchBroker.exe");
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var installedPath = Path.Combine(programFiles, "CallaVia", "Studio", "CallaVia.Studio.TouchBroker.exe");
        return ValidateExecutablePath(localPath, installedPath, programFiles);
    }

    internal static string ValidateExecutablePath(string localPath, string installedPath, string programFiles)
    {
        if (!File.Exists(localPath)) throw new FileNotFoundException("Touch broker payload is missing. Reinstall CallaVia Studio.", localPath);
        if (IsPathUnderDirectory(localPath, programFiles)) return localPath;
        if (!IsPathUnderDirectory(installedPath, programFiles) || !File.Exists(installedPath))
            throw new InvalidOperationException("Touch broker must be deployed to Program Files with a trusted signature. Install this CallaVia build.");
        using var localStream = File.OpenRead(localPath);
        using var installedStream = File.OpenRead(installedPath);
        // Compares SHA-256 digests of both files; any content difference rejects the installed
        // copy.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(localStream), SHA256.HashData(installedStream)))
            throw new InvalidOperationException("Installed touch broker differs from this CallaVia build. Deploy the matching signed broker.");
        return installedPath;
    }

    private static bool IsPathUnderDirectory(string path, string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return false;
        var fullPath = Path.GetFullPath(path);
        var fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        return fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private bool StopLocked()
    {
        if (_sessionLifetime is not null) { _sessionLifetime.Cancel(); _sessionLifetime.Dispose(); _sessionLifetime = null; }
        var process = Interlocked.Exchange(ref _process, null);
        var pipe = Interlocked.Exchange(ref _pipe, null);
        var reader = _readerTask;
        _readerTask = Task.CompletedTask;
        var notifyStop = process is not null || pipe is not null || _ready || _activeDeviceId is not null;
        _activeDeviceId = null;
        _ready = false;
        // Bumping the generation here makes callbacks already queued by the old reader, including
        // its final CompleteGeneration, do nothing.
        _generation++;
        if (process is null) { pipe?.Dispose(); WaitForReader(reader); return notifyStop; }
        try
        {
            if (!process.HasExited)
            {
                try
                {
                    // A single byte 1 on the pipe asks the broker to exit on its own before the
                    // timeouts below.
                    if (pipe?.IsConnected == true) { pipe.WriteByte(1); pipe.Flush(); }
                }
                catch (IOException)
                {
                    // Process exit races with the optimistic shutdown signal.
                }
                // Waits 800 ms for a clean exit, then kills the whole process tree and allows
                // another second.
                if (!process.WaitForExit(800)) { process.Kill(entireProcessTree: true); process.WaitForExit(1000); }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            DiagnosticsLogger.Warn("TouchBroker", "Touch broker stop failed: " + ex.Message);
        }
        finally { pipe?.Dispose(); WaitForReader(reader); process.Dispose(); }
        return notifyStop;
    }

    private static void WaitForReader(Task reader)
    {
        try { reader.GetAwaiter().GetResult(); }
        catch (Exception ex) { DiagnosticsLogger.Warn("TouchBroker", "Touch broker reader cleanup failed: " + ex.Message); }
    }

    private async Task ReadBrokerAsync(NamedPipeServerStream pipe, int generation, CancellationToken cancellationToken)
    {
        var buffer = new byte[MessageSize];
        var failure = "Touch broker connection closed.";
        var receivedReady = false;
        try
        {
            // One five-second budget, started before connecting, covers both the connection and
            // every read until Ready arrives.
            using var connectionTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            connectionTimeout.CancelAfter(TimeSpan.FromSeconds(5));
            await pipe.WaitForConnectionAsync(connectionTimeout.Token).ConfigureAwait(false);
            while (!cancellationToken.IsCancellationRequested)
            {
                // After Ready, reads only end through session cancellation, so pauses between
                // contacts never time out.
                var readLifetime = receivedReady ? cancellationToken : connectionTimeout.Token;
                await pipe.ReadExactlyAsync(buffer, readLifetime).ConfigureAwait(false);
                // The message is parsed into a value before the next read reuses the buffer, so
                // the posted lambda does not see overwritten bytes.
                var message = ParseMessage(buffer);
                if (message.Kind == BrokerMessageKind.Ready)
                {
                    receivedReady = true;
                    Dispatcher.UIThread.Post(() => MarkReady(generation), DispatcherPriority.Input);
                    DiagnosticsLogger.Log("TouchBroker", "Exclusive IR board input routing is active.");
                    continue;
                }
                if (message.Kind == BrokerMessageKind.Error)
                {
                    failure = $"Touch broker failed: native error {message.ErrorCode}.";
                    DiagnosticsLogger.Warn("TouchBroker", $"Touch broker failed: native error {message.ErrorCode}.");
                    return;
                }
                Dispatcher.UIThread.Post(() => PublishMessage(generation, message), DispatcherPriority.Input);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
        catch (OperationCanceledException) { failure = "Touch broker did not become ready within 5 seconds."; DiagnosticsLogger.Warn("TouchBroker", "Touch broker did not connect to the control pipe in time."); return; }
        catch (EndOfStreamException) { return; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException)
        { failure = ex.Message; DiagnosticsLogger.Warn("TouchBroker", "Touch broker transport failed: " + ex.Message); return; }
        finally
        {
            // Every exit path ends here, so for a current session any end of reading, including an
            // Error message, faults the routing.
            Dispatcher.UIThread.Post(() => CompleteGeneration(generation, failure), DispatcherPriority.Input);
        }
    }

    private void PublishMessage(int generation, BrokerMessage message)
    {
        Rectangle? hidSurface;
        using (_lifecycleLock.EnterScope())
        {
            if (_disposed || generation != _generation) return;
            hidSurface = _hidSurface;
        }
        var contact = message.ToContact();
        if ((message.Flags & HidNormalizedFlag) != 0)
        {
            // The calibration surface is looked up lazily on a Down contact and stored only if the
            // session is still current.
            if (hidSurface is null && contact.Phase == PhysicalPointerContactPhase.Down)
            {
                hidSurface = ResolveHidSurface();
                using (_lifecycleLock.EnterScope()) { if (generation == _generation) _hidSurface = hidSurface; }
            }
            if (hidSurface is not { } monitor)
            {
                // Without a calibration display the contact is dropped; only Down is logged, so
                // Move contacts do not flood the log.
                if (contact.Phase == PhysicalPointerContactPhase.Down)
                    DiagnosticsLogger.Warn("TouchBroker", "Board contact from raw HID input dropped: Calibration display is unavailable.");
                return;
            }
            // Normalized coordinates are mapped onto the calibration monitor; contacts without the
            // flag pass through as screen positions.
            contact = new TouchBrokerContactEventArgs(contact.PointerId, contact.Phase, MapHidToScreen(monitor, contact.ScreenPosition), contact.Timestamp, contact.IsPrimary);
        }
        ContactReceived?.Invoke(this, contact);
    }

    /// <summary>
    /// Example: monitor X 1920, width 1920, normalized X 524288 (half of 1 &lt;&lt; 20) gives 1920
    /// + 524288 * 1920 / 1048576 = 2880.
    /// </summary>
    internal static Point MapHidToScreen(Rectangle monitor, Point normalized)
        => new(monitor.X + normalized.X * monitor.Width / HidNormalizedMax, monitor.Y + normalized.Y * monitor.Height / HidNormalizedMax);

    private Rectangle? ResolveHidSurface()
        => ResolveHidSurface(_settings, CallaVia.Studio.Camera.FFmpegMonitorManager.GetMonitorDevices() ?? []);

    internal static Rectangle? ResolveHidSurface(AppSettings settings, IReadOnlyList<CallaVia.Studio.Camera.Monitor> monitors)
    {
        var resolution = StudioDisplayResolver.ResolveCalibration(settings.CalibrationDisplayId, monitors);
        return resolution.IsAvailable ? resolution.Monitor.Rect : null;
    }

    private void MarkReady(int generation)
    {
        using (_lifecycleLock.EnterScope())
        {
            if (_disposed || generation != _generation) return;
            _ready = true;
            SetStatusLocked(new TouchBrokerStatus(TouchBrokerState.Ready));
        }
    }

    private void CompleteGeneration(int generation, string failure)
    {
        using (_lifecycleLock.EnterScope())
        {
            if (_disposed || generation != _generation) return;
            // The device is captured before StopLocked clears _activeDeviceId, so the fault names
            // the device that was running.
            var device = _activeDeviceId ?? _requestedDeviceId ?? _calibrationHoldDeviceId;
            StopLocked();
            FailLocked(device, failure);
        }
        NotifyRoutingStopped();
    }

    private void FailLocked(string? deviceId, string failure)
    {
        DiagnosticsLogger.Warn(nameof(WindowsTouchBrokerClient), "Board input stopped: device=" + deviceId + ", failure=" + failure);
        // Recording the device makes SetRouting refuse to restart it until a retry or a different
        // device.
        _failedDeviceId = deviceId;
        SetStatusLocked(new TouchBrokerStatus(TouchBrokerState.Faulted, failure));
    }

    private void SetStatusLocked(TouchBrokerStatus status)
    {
        // Unchanged status raises no event; equality is whatever == on TouchBrokerStatus reports.
        if (_status == status) return;
        _status = status;
        Dispatcher.UIThread.Post(() =>
        {
            // A post whose status has already been replaced drops itself, so in a burst only the
            // post matching the current status raises StatusChanged.
            using (_lifecycleLock.EnterScope()) if (_status != status) return;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }, DispatcherPriority.Input);
    }

    private void NotifyRoutingStopped() => RoutingStopped?.Invoke(this, EventArgs.Empty);

    private static BrokerMessage ParseMessage(ReadOnlySpan<byte> bytes)
    {
        // Rejects any buffer whose length, little-endian magic, version or kind (outside
        // Ready..Cancel) does not match, as InvalidDataException, which the reader turns into a
        // failure.
        if (bytes.Length != MessageSize || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != ProtocolMagic ||
            bytes[4] != ProtocolVersion || bytes[5] is < (byte)BrokerMessageKind.Ready or > (byte)BrokerMessageKind.Cancel)
            throw new InvalidDataException("Touch broker protocol header is invalid.");
        return new BrokerMessage(
            (BrokerMessageKind)bytes[5], bytes[6],
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[8..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[12..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[16..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[20..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[28..]));
    }

    private readonly record struct BrokerMessage(BrokerMessageKind Kind, byte Flags, uint PointerId, int X, int Y, ulong Timestamp, int ErrorCode)
    {
        internal TouchBrokerContactEventArgs ToContact()
            => new(PointerId, Kind switch
            {
                BrokerMessageKind.Down => PhysicalPointerContactPhase.Down,
                BrokerMessageKind.Move => PhysicalPointerContactPhase.Move,
                BrokerMessageKind.Up => PhysicalPointerContactPhase.Up,
                BrokerMessageKind.Cancel => PhysicalPointerContactPhase.Cancel,
                _ => throw new InvalidDataException($"Unexpected touch broker message kind {Kind}."),
            }, new Point(X, Y), Timestamp, (Flags & 1) != 0);
    }

    private enum BrokerMessageKind : byte
    {
        Ready = 1,
        Error = 2,
        Down = 3,
        Move = 4,
        Up = 5,
        Cancel = 6,
    }
}
