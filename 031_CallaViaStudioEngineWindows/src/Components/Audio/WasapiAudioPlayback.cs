/*
 * Plays interleaved float samples through a shared-mode WASAPI render endpoint. Writers put
 * samples into a MonitoringAudioBuffer, and WasapiOut reads them back through a
 * MonitoringWaveProvider. The endpoint can be the default console render device, a device the
 * caller passes in, or an exact endpoint id; the player records whether it owns the device and
 * must dispose it. Start and Stop switch the output and an _active flag, and WriteSamples accepts
 * data only while the player is active and not disposed. Disposal moves through active,
 * in-progress, completed and failed states: it stops the output, disposes it, then disposes any
 * owned device, and can be retried after a failed attempt.
 */
using System.Runtime.ExceptionServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>
/// WASAPI 音频播放（Windows 平台特定实现）
/// </summary>
public sealed class WasapiAudioPlayback : IAudioPlaybackDevice, IMonitoringPlaybackDiagnostics
{
    /// <summary>
    /// Ring capacity in frames; at the default 48000 Hz, 19200 frames is 400 ms. The buffer is
    /// built with these constants whatever sampleRate is passed.
    /// </summary>
    private const int QueueCapacityFrames = 19200;
    /// <summary>
    /// Passed to the buffer as its maximum latency; 4800 frames is 100 ms at 48 kHz.
    /// </summary>
    private const int QueueMaxLatencyFrames = 4800;
    private readonly MonitoringAudioBuffer _buffer;
    private readonly WasapiOut _wasapiOut;
    /// <summary>
    /// Serializes WriteSamples callers so only one thread writes into _buffer at a time.
    /// </summary>
    private readonly System.Threading.Lock _producer = new();
    /// <summary>
    /// Set only when this instance owns the device; Dispose passes its Dispose to teardown, and
    /// OutputDeviceName reads its FriendlyName.
    /// </summary>
    private MMDevice? _ownedDevice;
    private volatile bool _active;
    /// <summary>
    /// Holds one of the DisposeState constants and changes only inside DisposeRetryableCore,
    /// through volatile reads and writes and CompareExchange.
    /// </summary>
    private int _disposeState;
    private const int DisposeStateActive = 0;
    private const int DisposeStateInProgress = 1;
    private const int DisposeStateCompleted = 2;
    private const int DisposeStateFailed = 3;
    /// <summary>
    /// Counts exceptions caught in WriteSamples so that warnings can be throttled.
    /// </summary>
    private long _writeFailureCount;

    /// <summary>
    /// Requires both the started flag and the active dispose state, so the player reports inactive
    /// as soon as teardown begins.
    /// </summary>
    public bool IsActive => _active && Volatile.Read(ref _disposeState) == DisposeStateActive;

    public MonitoringPlaybackStats MonitoringStatistics => _buffer.Statistics;

    /// <summary>
    /// Uses the system default render endpoint for the Console role and takes ownership of it, so
    /// it is disposed with the player.
    /// </summary>
    public WasapiAudioPlayback(
        int sampleRate = 48000,
        int channels = 2,
        int latencyMs = 50)
        : this(GetDefaultOutputDevice(), sampleRate, channels, latencyMs, ownsDevice: true)
    {
    }

    /// <summary>
    /// The caller keeps ownership of device: Dispose leaves it open, and OutputDeviceName reports
    /// the placeholder name.
    /// </summary>
    public WasapiAudioPlayback(
        MMDevice device,
        int sampleRate = 48000,
        int channels = 2,
        int latencyMs = 50)
        : this(device, sampleRate, channels, latencyMs, ownsDevice: false)
    {
    }

    private WasapiAudioPlayback(
        MMDevice device,
        int sampleRate,
        int channels,
        int latencyMs,
        bool ownsDevice)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Only stereo is accepted; beyond this check, channels is not used.
        ArgumentOutOfRangeException.ThrowIfNotEqual(channels, 2);
        // The resume margin of 960 frames is 20 ms at 48 kHz.
        var buffer = new MonitoringAudioBuffer(
            QueueCapacityFrames,
            QueueMaxLatencyFrames,
            resumeMarginFrames: 960);
        // Supplied so that a failure during creation or Init still releases a device this instance
        // would have owned.
        Action? ownedDeviceCleanup = ownsDevice ? device.Dispose : null;
        // If construction or Init throws, the helper disposes whatever was created and rethrows,
        // so no field is assigned and no usable instance escapes.
        _wasapiOut = CreateAndInitializeOutputCore(
            () => new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: false, latency: latencyMs),
            output => output.Init(new MonitoringWaveProvider(buffer, sampleRate)),
            disposeOutput: static output => output.Dispose(),
            disposeOwnedDevice: ownedDeviceCleanup);
        _buffer = buffer;
        _ownedDevice = ownsDevice ? device : null;
    }

    public string OutputDeviceName => _ownedDevice?.FriendlyName ?? "<externally-owned endpoint>";

    public static WasapiAudioPlayback CreateForOutputDevice(
        string? audioDevicePath,
        int sampleRate = 48000,
        int channels = 2,
        int latencyMs = 50)
    {
        if (string.IsNullOrEmpty(audioDevicePath))
        {
            return new WasapiAudioPlayback(sampleRate, channels, latencyMs);
        }

        // ResolveOutputDevice returns null only for a null or empty path, which was already
        // handled above; otherwise it returns an active render device or throws.
        var device = ResolveOutputDevice(audioDevicePath)
            ?? throw new InvalidOperationException(
                "An explicit WASAPI endpoint unexpectedly resolved to the system default.");
        // The player owns the resolved device.
        return new WasapiAudioPlayback(device, sampleRate, channels, latencyMs, ownsDevice: true);
    }

    public void Start()
    {
        // Ignored once disposal has begun or while already playing. _active is set only after Play
        // returns, so a Play that throws leaves the player inactive.
        if (Volatile.Read(ref _disposeState) != DisposeStateActive || _active)
        {
            return;
        }

        _wasapiOut.Play();
        _active = true;
    }

    public void Stop()
    {
        if (!_active)
        {
            return;
        }

        // Cleared before stopping so that concurrent WriteSamples calls start dropping samples at
        // once; the flag stays false even if Stop throws.
        _active = false;
        try
        {
            _wasapiOut.Stop();
        }
        catch (Exception)
        {
            // Playback is already marked inactive; stop failures are ignored.
        }
    }

    public void WriteSamples(ReadOnlySpan<float> samples)
    {
        // Samples are dropped without error when the player is inactive, disposing, or given an
        // empty span.
        if (!_active || Volatile.Read(ref _disposeState) != DisposeStateActive || samples.Length == 0)
        {
            return;
        }

        try
        {
            using var _ = _producer.EnterScope();
            _buffer.Write(samples);
        }
        catch (Exception ex)
        {
            var failures = Interlocked.Increment(ref _writeFailureCount);
            // Logs the first three failures and then every hundredth; for example, failures 4 to
            // 99 are silent and failure 100 is logged.
            if (failures <= 3 || failures % 100 == 0)
            {
                Engine.Diagnostics.DiagnosticsLogger.Warn(
                    nameof(WasapiAudioPlayback),
                    $"WriteSamples failed #{failures}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        _active = false;
        // A null snapshot means the device is externally owned, so device disposal is skipped.
        var ownedDevice = _ownedDevice;
        DisposeRetryableCore(
            ref _disposeState,
            _wasapiOut.Stop,
            _wasapiOut.Dispose,
            ownedDevice is null ? null : ownedDevice.Dispose);
    }

    /// <summary>
    /// Claims teardown with a CompareExchange loop from either the Active or the Failed state. It
    /// returns at once if teardown already completed, and throws if another call is still tearing
    /// down.
    /// </summary>
    internal static void DisposeRetryableCore(
        ref int disposeState,
        Action stopOutput,
        Action disposeOutput,
        Action? disposeOwnedDevice)
    {
        ArgumentNullException.ThrowIfNull(stopOutput);
        ArgumentNullException.ThrowIfNull(disposeOutput);
        while (true)
        {
            var observed = Volatile.Read(ref disposeState);
            if (observed == DisposeStateCompleted)
            {
                return;
            }

            if (observed == DisposeStateInProgress)
            {
                throw new InvalidOperationException(
                    "Monitoring playback teardown is already in progress.");
            }

            // Only one caller can win the exchange. A losing caller rereads the state, which will
            // then be in-progress or completed.
            if (Interlocked.CompareExchange(
                    ref disposeState,
                    DisposeStateInProgress,
                    observed) == observed)
            {
                break;
            }
        }

        // A failed Stop does not skip native disposal; both steps always run.
        Exception? failure = null;
        try
        {
            stopOutput();
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        try
        {
            DisposeOutputCore(disposeOutput, disposeOwnedDevice);
        }
        catch (Exception ex)
        {
            // When both steps fail, the Stop failure comes first inside the AggregateException.
            failure = failure is null
                ? ex
                : new AggregateException(
                    "Monitoring playback Stop and native teardown both failed.",
                    failure,
                    ex);
        }

        if (failure is null)
        {
            Volatile.Write(ref disposeState, DisposeStateCompleted);
            return;
        }

        // The failed state lets a later Dispose call run the whole sequence again, including Stop.
        Volatile.Write(ref disposeState, DisposeStateFailed);
        // Rethrows the exception while keeping its original stack trace.
        ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Creates the output, then initializes it. If either step throws, it cleans up what exists and
    /// rethrows the original exception.
    /// </summary>
    internal static TOutput CreateAndInitializeOutputCore<TOutput>(
        Func<TOutput> createOutput,
        Action<TOutput> initializeOutput,
        Action<TOutput> disposeOutput,
        Action? disposeOwnedDevice)
        where TOutput : class
    {
        ArgumentNullException.ThrowIfNull(createOutput);
        ArgumentNullException.ThrowIfNull(initializeOutput);
        ArgumentNullException.ThrowIfNull(disposeOutput);
        TOutput? output = null;
        try
        {
            output = createOutput();
            initializeOutput(output);
            return output;
        }
        catch (Exception)
        {
            try
            {
                // If creation itself threw, there is no output to dispose, so only the owned
                // device is released.
                if (output is null)
                {
                    disposeOwnedDevice?.Invoke();
                }
                else
                {
                    DisposeOutputCore(
                        () => disposeOutput(output),
                        disposeOwnedDevice);
                }
            }
            catch (Exception)
            {
                // Preserve the original endpoint/COM initialization failure.
            }

            // Cleanup exceptions are swallowed above, so the exception rethrown here is always the
            // one from creation or Init.
            throw;
        }
    }

    /// <summary>
    /// Disposes the output before the device and attempts both steps even if the first throws; the
    /// failures are combined as in DisposeRetryableCore.
    /// </summary>
    internal static void DisposeOutputCore(
        Action disposeOutput,
        Action? disposeOwnedDevice)
    {
        ArgumentNullException.ThrowIfNull(disposeOutput);
        Exception? failure = null;
        try
        {
            disposeOutput();
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        try
        {
            disposeOwnedDevice?.Invoke();
        }
        catch (Exception ex)
        {
            failure = failure is null
                ? ex
                : new AggregateException(
                    "Monitoring output and owned endpoint teardown both failed.",
                    failure,
                    ex);
        }

        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static MMDevice GetDefaultOutputDevice()
    {
        using var enumerator = new MMDeviceEnumerator();
        // The returned device goes to the owning constructor, which disposes it with the player.
        return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
    }

    /// <summary>
    /// Returns null for an empty path. Otherwise it looks up the exact endpoint id and wraps any
    /// lookup or validation failure in an InvalidOperationException that names the path.
    /// </summary>
    public static MMDevice? ResolveOutputDevice(string? audioDevicePath)
    {
        if (string.IsNullOrEmpty(audioDevicePath))
        {
            return null;
        }

        using var enumerator = new MMDeviceEnumerator();
        try
        {
            return ResolveOutputDeviceCore(
                audioDevicePath,
                enumerator.GetDevice,
                device => device.DataFlow == DataFlow.Render
                    && device.State == DeviceState.Active,
                static device => device.Dispose());
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"WASAPI monitoring endpoint '{audioDevicePath}' could not be resolved as the exact active render endpoint.",
                ex);
        }
    }

    /// <summary>
    /// Takes the device operations as delegates. It returns null for an empty id and disposes the
    /// device before rethrowing if inspection throws or the device is not an active render
    /// endpoint.
    /// </summary>
    internal static TDevice? ResolveOutputDeviceCore<TDevice>(
        string? endpointId,
        Func<string, TDevice> getExactDevice,
        Func<TDevice, bool> isActiveRenderEndpoint,
        Action<TDevice> disposeDevice)
        where TDevice : class
    {
        ArgumentNullException.ThrowIfNull(getExactDevice);
        ArgumentNullException.ThrowIfNull(isActiveRenderEndpoint);
        ArgumentNullException.ThrowIfNull(disposeDevice);
        if (string.IsNullOrEmpty(endpointId))
        {
            return null;
        }

        // An exception from the lookup propagates directly, since there is no device yet to
        // dispose.
        var device = getExactDevice(endpointId);
        bool active;
        try
        {
            active = isActiveRenderEndpoint(device);
        }
        catch (Exception)
        {
            try
            {
                disposeDevice(device);
            }
            catch (Exception)
            {
                // Preserve the endpoint-inspection failure.
            }

            throw;
        }

        if (!active)
        {
            // The caller never receives a rejected device, so it is released here before throwing.
            disposeDevice(device);
            throw new InvalidOperationException(
                "WASAPI endpoint '" + endpointId + "' is not an active render endpoint.");
        }

        return device;
    }
}
