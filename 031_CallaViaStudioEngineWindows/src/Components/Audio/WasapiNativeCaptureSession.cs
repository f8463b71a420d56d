/*
 * Opens a WASAPI endpoint by id, checks its data flow against the identity's capture kind, and
 * runs one event-driven, shared-mode capture on it in the endpoint's mix format. The owner calls
 * Open, Start, Run, Stop and Dispose in that order. Run blocks on the shared stop event and the
 * buffer event, drains all queued packets on each wake, and gives each packet to the handler with
 * timing built from the WASAPI positions. Native wraps each native call and turns a COMException
 * into a WasapiCaptureUnavailableException, so the backend can tell an invalidated device from
 * other failures. Lifecycle steps are recorded in the shared evidence accumulator.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CallaVia.Studio.Audio;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>
/// One shared-mode, event-driven WASAPI capture run on an endpoint; loopback endpoints capture the
/// render stream.
/// </summary>
internal sealed class WasapiNativeCaptureSession : IWasapiNativeCaptureSession
{
    /// <summary>
    /// 200,000 units of 100 ns is a 20 ms buffer, as requested from Initialize.
    /// </summary>
    private const long BufferDuration100Ns = 200_000;
    private readonly AudioEndpointIdentity _identity;
    private readonly EventWaitHandle _stopEvent;
    private readonly WasapiGenerationCounter _generationCounter;
    private readonly WasapiNativeCaptureEvidenceAccumulator _evidence;
    private readonly MMDevice _device;
    private readonly AudioClient _client;
    /// <summary>
    /// Auto-reset, so each signal from the audio engine wakes one WaitAny and clears itself.
    /// </summary>
    private readonly AutoResetEvent _bufferEvent = new(false);
    private AudioCaptureClient? _capture;
    private long _packetSequence;

    private WasapiNativeCaptureSession(
        AudioEndpointIdentity identity,
        EventWaitHandle stopEvent,
        WasapiGenerationCounter generationCounter,
        WasapiNativeCaptureEvidenceAccumulator evidence,
        MMDevice device)
    {
        _identity = identity;
        _stopEvent = stopEvent;
        _generationCounter = generationCounter;
        _evidence = evidence;
        _device = device;
        _client = device.AudioClient;
        var mix = _client.MixFormat;
        // Format is taken from the mix format once, and Start passes the same mix format to
        // Initialize, so Format describes the bytes GetBuffer returns. Float is detected from the
        // plain format tag or from an extensible subformat; any other encoding is marked Pcm and
        // decoded by sample width downstream.
        Format = new WasapiCaptureFormat(
            mix.SampleRate,
            mix.Channels,
            mix.BitsPerSample,
            mix.BlockAlign,
            mix.AverageBytesPerSecond,
            mix.Encoding == WaveFormatEncoding.IeeeFloat
                || (mix is WaveFormatExtensible ext && ext.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT)
                ? WasapiSampleEncoding.IeeeFloat
                : WasapiSampleEncoding.Pcm,
            null,
            ValidBitsPerSample: mix.BitsPerSample);
    }

    public WasapiCaptureFormat Format { get; }

    internal static WasapiNativeCaptureSession Open(
        AudioEndpointIdentity identity,
        EventWaitHandle stopEvent,
        WasapiGenerationCounter generationCounter,
        WasapiNativeCaptureEvidenceAccumulator nativeEvidence)
    {
        // On other platforms Open fails with EndpointUnavailable before any COM object is created.
        if (!OperatingSystem.IsWindows())
            throw new WasapiCaptureUnavailableException(identity, WasapiCaptureFailureReason.EndpointUnavailable, 0,
                "WASAPI capture is only available on Windows.");
        MMDevice device;
        try
        {
            // The enumerator is disposed once the device is fetched, and the device is used after
            // that. A COMException from the lookup becomes EndpointUnavailable with its HRESULT.
            using var enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDevice(identity.EndpointId);
        }
        catch (COMException ex)
        {
            throw new WasapiCaptureUnavailableException(identity, WasapiCaptureFailureReason.EndpointUnavailable, ex.HResult,
                $"WASAPI endpoint '{identity.EndpointId}' is unavailable.", ex);
        }

        // Input identities need a capture endpoint and every other kind needs a render endpoint,
        // which Start opens in loopback. On a mismatch the device is disposed, because no session
        // owns it yet.
        var expected = identity.CaptureKind == AudioEndpointCaptureKind.Input ? DataFlow.Capture : DataFlow.Render;
        if (device.DataFlow != expected)
        {
            device.Dispose();
            throw new WasapiCaptureUnavailableException(identity, WasapiCaptureFailureReason.EndpointDirectionMismatch, 0,
                $"WASAPI endpoint '{identity.EndpointId}' is a {device.DataFlow} endpoint.");
        }

        var session = new WasapiNativeCaptureSession(identity, stopEvent, generationCounter, nativeEvidence, device);
        nativeEvidence.RecordSessionOpened();
        return session;
    }

    public void Start()
    {
        // Any kind other than Input adds Loopback, so the session records what the render endpoint
        // plays.
        var flags = AudioClientStreamFlags.EventCallback;
        if (_identity.CaptureKind != AudioEndpointCaptureKind.Input)
            flags |= AudioClientStreamFlags.Loopback;
        // Shared mode with the mix format requests no format conversion. The event handle is
        // registered after Initialize and before Start, and _capture is fetched only once
        // Initialize has succeeded.
        Native(() => _client.Initialize(AudioClientShareMode.Shared, flags, BufferDuration100Ns, 0, _client.MixFormat, Guid.Empty));
        Native(() => _client.SetEventHandle(_bufferEvent.SafeWaitHandle.DangerousGetHandle()));
        _capture = _client.AudioCaptureClient;
        Native(_client.Start);
        _evidence.RecordSessionStarted();
    }

    public void Run(WasapiPacketHandler packetHandler)
    {
        // Calling Run before Start throws here.
        var capture = _capture ?? throw new InvalidOperationException("WASAPI session has not started.");
        // The generation is read once, so every packet of this run carries the same value; the
        // backend advances it between sessions.
        var generation = _generationCounter.Current;
        var handles = new WaitHandle[] { _stopEvent, _bufferEvent };
        _evidence.RecordSessionRunEntered();
        try
        {
            // WaitAny returns 0 for the stop event, which ends the loop. It returns 1 for a buffer
            // event and WaitTimeout after 2000 ms, and both drain packets, so a missed event
            // delays data by about two seconds at most.
            while (WaitHandle.WaitAny(handles, 2000) != 0)
            {
                Native(() =>
                {
                    // One event can cover several packets, so reading repeats until the next
                    // packet size is 0.
                    while (capture.GetNextPacketSize() > 0)
                        ReadPacket(capture, packetHandler, generation);
                });
            }
        }
        finally
        {
            _evidence.RecordSessionRunExited();
        }
    }

    private unsafe void ReadPacket(AudioCaptureClient capture, WasapiPacketHandler packetHandler, long generation)
    {
        var data = capture.GetBuffer(out var frames, out var bufferFlags, out var devicePosition, out var qpcPosition);
        try
        {
            // For example, 480 frames of stereo 32-bit float (block align 8) give 3,840 bytes.
            var bytes = frames * Format.BlockAlign;
            var silent = (bufferFlags & AudioClientBufferFlags.Silent) != 0;
            // A silent packet's buffer contents are ignored, and a zeroed array of the same length
            // is passed instead.
            var buffer = silent ? new byte[bytes] : new ReadOnlySpan<byte>((void*)data, bytes);
            // The sequence counts packets across this session. The QPC position is scaled from
            // 100-ns units to nanoseconds, and the Stopwatch tick count is turned into nanoseconds
            // as the arrival time. The discontinuity flag is carried over, and the raw buffer
            // flags are kept.
            var timing = new AudioPacketTiming(
                _packetSequence++, generation, 0, frames, 0, frames, Format.SampleRate,
                AudioTimingStatus.Available, AudioTimestampAuthority.HardwareTimestamped,
                qpcPosition * 100, (long)(Stopwatch.GetTimestamp() * (1_000_000_000.0 / Stopwatch.Frequency)),
                (ulong)devicePosition, (ulong)qpcPosition,
                (bufferFlags & AudioClientBufferFlags.DataDiscontinuity) != 0 ? AudioPacketFlags.DataDiscontinuity : AudioPacketFlags.None,
                (uint)bufferFlags, 0, AudioTimingFallbackReason.None, null);
            packetHandler(buffer, Format, in timing);
        }
        finally
        {
            // Released in a finally with the same frame count, so a throwing handler does not
            // leave the buffer held for the next GetBuffer.
            capture.ReleaseBuffer(frames);
        }
    }

    public void Stop()
    {
        // Evidence is recorded before and after the call, so a Stop that throws shows an attempt
        // without a completed stop.
        _evidence.RecordSessionStopAttempted();
        Native(_client.Stop);
        _evidence.RecordSessionStopped();
    }

    private void Native(Action call)
    {
        try
        {
            call();
        }
        catch (COMException ex)
        {
            // AUDCLNT_E_DEVICE_INVALIDATED means the endpoint went away and may return.
            var reason = ex.HResult == unchecked((int)0x88890004)
                ? WasapiCaptureFailureReason.DeviceInvalidated
                : WasapiCaptureFailureReason.NativeCallFailed;
            // Every other COM failure becomes NativeCallFailed, and the COMException is kept as
            // the inner exception.
            throw new WasapiCaptureUnavailableException(_identity, reason, ex.HResult, ex.Message, ex);
        }
    }

    public void Dispose()
    {
        // The capture client is released first, then the audio client and device, and the buffer
        // event last.
        _capture?.Dispose();
        _client.Dispose();
        _device.Dispose();
        _bufferEvent.Dispose();
    }
}
