/*
 * Wraps one Media Foundation source reader's asynchronous callbacks behind an admission gate and
 * runs that reader's teardown, while a static table of device reservations refuses a second
 * reservation for a device already held. A session attaches itself to its reservation on
 * construction; OpenAdmission lets OnReadSample forward samples to the onSample delegate, and
 * Retire closes admission and hands teardown to a background worker. That worker waits for
 * in-flight callbacks to drain, optionally requests a flush and waits for OnFlush, calls the
 * release delegate, then disposes the reservation so the device becomes free. All session state is
 * guarded by _gate, which is also the monitor for every wait and pulse.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Camera.Windows.MediaFoundation;

[SupportedOSPlatform("windows")]
internal sealed class MfCaptureSession : IMfSourceReaderSink
{
    /// <summary>
    /// Keeps this session's device entries in the shared table until CompleteRetirement disposes
    /// it, and carries the diagnostics registration used for stages, timeouts and quarantine.
    /// </summary>
    private readonly MfSessionDeviceReservation _reservation;
    /// <summary>
    /// Receives each admitted callback's status, stream flags, timestamp and raw sample pointer; it
    /// runs on the reader's callback thread while the callback is counted in _callbacks.
    /// </summary>
    private readonly Action<MfCaptureSession, int, int, long, nint> _onSample;
    /// <summary>
    /// Invoked once by the retirement worker, only when Retire asked for a flush; completion is
    /// signalled separately through OnFlush.
    /// </summary>
    private readonly Action<MfCaptureSession> _requestFlush;
    /// <summary>
    /// Called by the retirement worker after callbacks have drained and any flush has completed; it
    /// runs before the reservation is disposed.
    /// </summary>
    private readonly Action<MfCaptureSession> _release;
    private readonly object _gate = new();
    /// <summary>
    /// 1 while samples may be forwarded, 0 otherwise; written only under _gate but read with
    /// Volatile so AdmissionOpen works without the lock.
    /// </summary>
    private int _admission;
    /// <summary>
    /// Number of admitted callbacks still inside _onSample; RunRetirement waits until it reaches
    /// zero.
    /// </summary>
    private int _callbacks;
    /// <summary>
    /// _retired makes Retire start the worker only once and stops OpenAdmission afterwards;
    /// _flushCompleted is the condition RunRetirement waits on after requesting a flush.
    /// </summary>
    private bool _retired, _flushCompleted;
    private Task? _retirementWorker;
    private bool _cleanupCompleted;
    private bool _cleanupFailed;
    internal int ReadFailureReported;
    internal int CheckedNext;

    internal MfCaptureSession(MfSessionDeviceReservation reservation, Action<MfCaptureSession, int, int, long, nint> onSample,
        Action<MfCaptureSession> requestFlush, Action<MfCaptureSession> release)
    {
        _reservation = reservation; _onSample = onSample;
        _requestFlush = requestFlush; _release = release;
        reservation.Attach(this);
    }

    internal Vortice.MediaFoundation.IMFSourceReader? Reader { get; set; }
    internal Vortice.MediaFoundation.IMFMediaSource? Source { get; set; }
    internal Vortice.MediaFoundation.IMFDXGIDeviceManager? Manager { get; set; }
    internal D3D11DecodedFrameLeaseSource? GpuFrames { get; set; }
    internal CameraD3D11DeviceBinding Binding { get; set; }
    internal GpuDeviceLease? DeviceLifetime { get; set; }
    internal CameraFrameTimeline Timeline { get; } = new();
    internal bool OutputRgb { get; set; }
    internal bool FullRange { get; set; }
    internal bool Bt709 { get; set; }
    internal string NativeSubtype { get; set; } = "";
    internal CameraGpuPathTelemetry? Telemetry { get; init; }
    internal int Width { get; set; }
    internal int Height { get; set; }
    internal nint[] CheckedTextures { get; } = new nint[16];
    internal bool[] CheckedValid { get; } = new bool[16];
    internal bool AdmissionOpen => Volatile.Read(ref _admission) != 0;
    internal bool CleanupCompleted { get { lock (_gate) return _cleanupCompleted; } }
    internal Task? RetirementWorker { get { lock (_gate) return _retirementWorker; } }
    internal long DiagnosticsId => _reservation.Diagnostics.Id;

    internal void OpenAdmission()
    {
        lock (_gate)
        {
            // Retirement is one-way: once Retire has run, admission can never reopen.
            if (_retired) throw new InvalidOperationException("A retired source reader cannot reopen callback admission.");
            Volatile.Write(ref _admission, 1);
        }
    }

    /// <summary>
    /// On success the caller holds _gate until the returned scope is disposed, so CloseAdmission,
    /// Retire and callback admission all block while a publication is in progress; on failure the
    /// lock is already released and the default scope's Dispose does nothing.
    /// </summary>
    internal bool TryEnterPublication(out PublicationScope scope)
    {
        System.Threading.Monitor.Enter(_gate);
        if (!AdmissionOpen) { System.Threading.Monitor.Exit(_gate); scope = default; return false; }
        scope = new(_gate); return true;
    }

    internal void CloseAdmission()
    {
        // Taking _gate means this returns only after any publication holding the lock has
        // finished.
        lock (_gate) Volatile.Write(ref _admission, 0);
    }

    /// <summary>
    /// Returns true once cleanup has completed, false on timeout or when the worker failed or could
    /// not start. Repeat calls do not restart retirement; they only wait again on the same worker
    /// with their own timeout.
    /// </summary>
    internal bool Retire(int timeoutMs, bool requestFlush = true)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(timeoutMs);
        // TickCount64 is monotonic, so the deadline is unaffected by clock changes; for example
        // timeoutMs 0 sets the deadline to now, and unless cleanup has already finished the loop
        // below records a timeout and returns false at once.
        var deadline = Environment.TickCount64 + timeoutMs;
        lock (_gate)
        {
            // Closed unconditionally so a repeat call still stops admission even if OpenAdmission
            // somehow ran in between.
            Volatile.Write(ref _admission, 0);
            if (!_retired)
            {
                _retired = true;
                // Without a flush request there is no OnFlush to wait for, so the flag starts true
                // and RunRetirement's flush wait passes immediately.
                _flushCompleted = !requestFlush;
                _reservation.MarkRetired();
                try
                {
                    // The worker runs RunRetirement, then CompleteRetirement on success or
                    // MarkFailed on an exception; the worker's lock on _gate can only proceed once
                    // this thread releases it inside Monitor.Wait below.
                    _retirementWorker = NativeCaptureRetirementWorker.Start(() => RunRetirement(requestFlush),
                        CompleteRetirement, MarkFailed, () =>
                            _reservation.Diagnostics.SetStage(CameraNativeRetirementStage.CleanupCompleted));
                }
                catch (Exception ex)
                {
                    // A worker that never started can never set _cleanupCompleted, so the failure
                    // flag ends the wait loop and Retire returns false.
                    _cleanupFailed = true;
                    _reservation.Diagnostics.Quarantine(ex);
                    Trace.TraceError($"[MfCaptureSession] Retirement executor could not start: {ex}");
                }
            }
            while (!_cleanupCompleted && !_cleanupFailed)
            {
                var remaining = deadline - Environment.TickCount64;
                if (remaining <= 0) { _reservation.Diagnostics.RecordTimeout(); return false; }
                // Wait releases _gate, letting callbacks, OnFlush and the worker progress;
                // CompleteRetirement and MarkFailed pulse to wake this loop, and a spurious wake
                // simply recomputes the remaining time.
                System.Threading.Monitor.Wait(_gate, (int)Math.Min(remaining, int.MaxValue));
            }
            // False here means cleanup failed, not timed out.
            return _cleanupCompleted;
        }
    }

    /// <summary>
    /// Runs on a Media Foundation worker thread for each completed ReadSample request.
    /// </summary>
    void IMfSourceReaderSink.OnReadSample(int status, int streamFlags, long timestamp, nint sample)
    {
        var arrived = Stopwatch.GetTimestamp();
        var callback = MediaFoundationVideoSource.ReaderCallbackOf(status, streamFlags, timestamp,
            arrived, sample != nint.Zero);
        var telemetry = Telemetry;
        var callbackId = telemetry?.ObserveMfReaderCallbackEntry(DiagnosticsId, ref callback) ?? 0;
        // Only callback ids 1 and 2 get admission and completion telemetry; every other id,
        // including 0 when telemetry is absent, skips those extra timestamps.
        var sampled = callbackId is > 0 and <= 2;
        var counted = false;
        try
        {
            var admitted = false;
            long admission = 0;
            // Admission is checked and the in-flight count raised in the same locked step, so once
            // Retire has closed admission no new callback can be counted after RunRetirement has
            // seen zero.
            lock (_gate)
            {
                admitted = AdmissionOpen;
                if (sampled) admission = Stopwatch.GetTimestamp();
                if (admitted) { _callbacks++; counted = true; }
            }
            if (sampled) telemetry!.ObserveMfReaderCallbackAdmission(DiagnosticsId, callbackId, admission, admitted);
            if (!admitted) return;
            // Invoked outside _gate so a slow consumer does not block admission checks, Retire or
            // OnFlush.
            _onSample(this, status, streamFlags, timestamp, sample);
        }
        finally
        {
            // Decremented in finally so an exception from _onSample cannot leave RunRetirement
            // waiting forever; PulseAll wakes that wait.
            if (counted)
                lock (_gate) { _callbacks--; System.Threading.Monitor.PulseAll(_gate); }
            if (sampled)
                telemetry!.CompleteMfReaderCallback(DiagnosticsId, callbackId,
                    Stopwatch.GetTimestamp());
        }
    }

    /// <summary>
    /// Media Foundation calls this when a flush requested through _requestFlush completes.
    /// </summary>
    void IMfSourceReaderSink.OnFlush()
    {
        var arrived = Stopwatch.GetTimestamp();
        lock (_gate)
        {
            Telemetry?.ObserveMfReaderMilestone(DiagnosticsId,
                CameraMfReaderMilestone.FlushReceived, arrived);
            // Unblocks the flush wait in RunRetirement; the flag is set even when no flush was
            // requested.
            _flushCompleted = true;
            System.Threading.Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Runs on the retirement worker; the order matters because flushing or releasing the reader
    /// while a sample callback is still inside _onSample could let that callback touch released
    /// resources.
    /// </summary>
    private void RunRetirement(bool requestFlush)
    {
        // Admission is already closed, so this count can only fall; each decrement in OnReadSample
        // pulses.
        lock (_gate) while (_callbacks != 0) System.Threading.Monitor.Wait(_gate);
        if (requestFlush)
        {
            _reservation.Diagnostics.SetStage(CameraNativeRetirementStage.FlushRequested);
            Telemetry?.ObserveMfReaderMilestone(DiagnosticsId,
                CameraMfReaderMilestone.FlushSubmitStarted,
                Stopwatch.GetTimestamp());
            _requestFlush(this);
            Telemetry?.ObserveMfReaderMilestone(DiagnosticsId,
                CameraMfReaderMilestone.FlushSubmitCompleted,
                Stopwatch.GetTimestamp());
        }
        // Waits for OnFlush, or passes immediately when no flush was requested.
        lock (_gate)
        {
            _reservation.Diagnostics.SetStage(CameraNativeRetirementStage.FlushCompleted);
            while (!_flushCompleted) System.Threading.Monitor.Wait(_gate);
        }
        _reservation.Diagnostics.SetStage(CameraNativeRetirementStage.CleanupStarted);
        // Only after this returns does CompleteRetirement free the device reservation.
        _release(this);
    }

    private void CompleteRetirement()
    {
        // The reservation is disposed in finally so a failing telemetry call cannot keep the
        // device reserved.
        try
        {
            Telemetry?.ObserveMfReaderMilestone(DiagnosticsId,
                CameraMfReaderMilestone.ReaderReleaseStarted,
                Stopwatch.GetTimestamp());
        }
        finally { _reservation.Dispose(); }
        Telemetry?.ObserveMfReaderMilestone(DiagnosticsId,
            CameraMfReaderMilestone.ReaderReleaseCompleted,
            Stopwatch.GetTimestamp());
        // Wakes any Retire call waiting on the deadline loop.
        lock (_gate) { _cleanupCompleted = true; System.Threading.Monitor.PulseAll(_gate); }
    }

    /// <summary>
    /// A failed retirement leaves the reservation undisposed, so the device stays reserved, and
    /// Retire callers return false.
    /// </summary>
    private void MarkFailed(Exception error)
    {
        lock (_gate)
        {
            _cleanupFailed = true;
            _reservation.Diagnostics.Quarantine(error);
            System.Threading.Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Disposing releases the monitor taken by TryEnterPublication; a default instance carries a
    /// null gate and releases nothing. As a ref struct it cannot leave the stack, which keeps the
    /// exit on the thread that entered.
    /// </summary>
    internal readonly ref struct PublicationScope(object gate)
    {
        public void Dispose() { if (gate is not null) System.Threading.Monitor.Exit(gate); }
    }
}

/// <summary>
/// Entries in the static table block other reservations for the same device until Dispose removes
/// them; each reservation owns its own diagnostics registration.
/// </summary>
internal sealed class MfSessionDeviceReservation : IDisposable
{
    /// <summary>
    /// Guards the table and every reservation's _nativeOwner and _retired fields.
    /// </summary>
    private static readonly Lock Gate = new();
    /// <summary>
    /// Case-insensitive, and a reservation may be stored under both its symbolic link and its
    /// device path.
    /// </summary>
    private static readonly Dictionary<string, MfSessionDeviceReservation> Devices = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _symbolicLink, _devicePath, _deviceName;
    private object? _nativeOwner;
    private bool _retired;
    internal CameraNativeRetirementRegistration Diagnostics { get; }

    private MfSessionDeviceReservation(string symbolicLink, string devicePath, string deviceName)
    {
        _symbolicLink = symbolicLink; _devicePath = devicePath; _deviceName = deviceName;
        Diagnostics = CameraNativeRetirementDiagnostics.Register(CameraNativeBackend.Windows);
    }

    internal static bool TryReserve(string symbolicLink, string devicePath, string deviceName,
        out MfSessionDeviceReservation? reservation, out bool retired)
        => TryReserve(symbolicLink, devicePath, deviceName, out reservation, out retired, out _);

    /// <summary>
    /// Returns false with the current owner's retired state and diagnostics id when either key is
    /// already held; on success existingOwnerId is 0.
    /// </summary>
    internal static bool TryReserve(string symbolicLink, string devicePath, string deviceName,
        out MfSessionDeviceReservation? reservation, out bool retired, out long existingOwnerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(symbolicLink);
        lock (Gate)
        {
            // Quick check so an already-held device needs no diagnostics registration.
            if (FindOwnerUnderLock(symbolicLink, devicePath) is { } owner)
            {
                retired = owner._retired; existingOwnerId = owner.Diagnostics.Id;
                reservation = null; return false;
            }
        }

        // Created outside the lock, so another thread may reserve the same device meanwhile; the
        // second check below catches that.
        var created = new MfSessionDeviceReservation(symbolicLink, devicePath, deviceName);
        var committed = false;
        try
        {
            lock (Gate)
            {
                // Repeats the lookup after construction; the losing reservation is disposed in
                // finally.
                if (FindOwnerUnderLock(symbolicLink, devicePath) is { } owner)
                {
                    retired = owner._retired; existingOwnerId = owner.Diagnostics.Id;
                    reservation = null; return false;
                }
                Devices.Add(symbolicLink, created);
                // The path becomes a second key only when it is non-blank and differs from the
                // link; for example a path equal to the link apart from letter case is not added
                // twice.
                if (!string.IsNullOrWhiteSpace(devicePath) &&
                    !StringComparer.OrdinalIgnoreCase.Equals(symbolicLink, devicePath))
                    Devices.Add(devicePath, created);
                reservation = created; retired = false; existingOwnerId = 0;
                committed = true;
                return true;
            }
        }
        finally
        {
            // Completes the diagnostics registration of a reservation that never entered the
            // table.
            if (!committed) created.Dispose();
        }
    }

    /// <summary>
    /// Looks up the link first and falls back to the device path, skipping a blank path.
    /// </summary>
    private static MfSessionDeviceReservation? FindOwnerUnderLock(string symbolicLink, string devicePath)
        => Devices.TryGetValue(symbolicLink, out var owner)
            ? owner
            : string.IsNullOrWhiteSpace(devicePath)
                ? null
                : Devices.GetValueOrDefault(devicePath);

    /// <summary>
    /// Throws CameraDeviceAdmissionException when a reservation may cover the device. A blank path
    /// or one starting with "video=" cannot be matched against the table, so any reservation at all
    /// counts as an owner; otherwise the path is looked up, and the device name is compared as a
    /// last resort.
    /// </summary>
    internal static void ThrowIfUnavailable(string devicePath, string deviceName)
    {
        lock (Gate)
        {
            var owner = string.IsNullOrWhiteSpace(devicePath) ||
                        devicePath.StartsWith("video=", StringComparison.OrdinalIgnoreCase)
                ? Devices.Values.FirstOrDefault()
                : Devices.GetValueOrDefault(devicePath);
            owner ??= string.IsNullOrEmpty(deviceName) ? null :
                Devices.Values.FirstOrDefault(current => string.Equals(
                    current._deviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            if (owner is not null)
                throw new CameraDeviceAdmissionException(owner.Diagnostics.Id, owner._retired);
        }
    }
    /// <summary>
    /// Records the single object whose native resources this reservation protects; a second Attach
    /// throws.
    /// </summary>
    internal void Attach(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        lock (Gate)
        {
            if (_nativeOwner is not null)
                throw new InvalidOperationException("The camera reservation already has an exact native owner.");
            _nativeOwner = owner;
        }
    }
    /// <summary>
    /// Sets the retired flag that TryReserve and ThrowIfUnavailable report to later callers, then
    /// moves diagnostics to the Retired stage.
    /// </summary>
    internal void MarkRetired()
    {
        lock (Gate)
            _retired = true;
        try { }
        finally { Diagnostics.SetStage(CameraNativeRetirementStage.Retired); }
    }

    /// <summary>
    /// Frees the device for new reservations and completes the diagnostics registration.
    /// </summary>
    public void Dispose()
    {
        object? owner;
        lock (Gate)
        {
            // Removes only keys that still map to this instance, so a reservation that never
            // entered the table leaves others' entries intact.
            if (Devices.TryGetValue(_symbolicLink, out var current) && ReferenceEquals(current, this))
                Devices.Remove(_symbolicLink);
            if (!string.IsNullOrWhiteSpace(_devicePath) && Devices.TryGetValue(_devicePath, out current) &&
                ReferenceEquals(current, this))
                Devices.Remove(_devicePath);
            // Detached under the lock, then kept reachable until diagnostics completion below has
            // run.
            owner = _nativeOwner;
            _nativeOwner = null;
        }
        try
        {
        }
        finally
        {
            try { Diagnostics.Complete(); }
            finally { GC.KeepAlive(owner); }
        }
    }
}
