/*
 * Starts one native audio device on the operation worker. A new context resolves the stored
 * endpoint id, then admission must succeed before any native stream or device exists. PulseAudio
 * hands data to a context-owned stream; other backends pin this instance and open a miniaudio
 * device whose callbacks find it through userData.
 */
using System.Runtime.InteropServices;
using static MiniAudioEx.Native.MiniAudioNative;

namespace CallaVia.Studio.Engine.MiniAudio;

internal sealed partial class NativeAudioDevice
{
    /// <summary>
    /// Runs on the operation worker: a fresh context per generation resolves the exact endpoint,
    /// admission opens, then PulseAudio gets its own stream and Core Audio a miniaudio device.
    /// </summary>
    private void InitializeAndStart()
    {
        _context = new NativeAudioContext();
        // Resolved before admission, so an unknown endpoint throws without activating.
        var id = _context.Resolve(_endpointId, _captureKind);
        // Admission can be withdrawn while the worker runs; a refused start surfaces as
        // cancellation.
        if (!_admission.TryActivate())
            throw new OperationCanceledException("Native audio start was cancelled.");
        bool capture = _captureKind != null;
        if (_context.Backend == MiniAudioEx.Native.ma_backend.pulseaudio)
        {
            // The PulseAudio path allocates no GCHandle or miniaudio device.
            _context.StartPulseStream(id, capture, ProcessData, () => IsActive, OnNativeFailure);
            return;
        }
        // The GCHandle keeps this instance reachable and becomes userData, letting native
        // callbacks get back to it.
        _owner = GCHandle.Alloc(this);
        _deviceId = new MiniAudioEx.Native.ma_device_id_ptr(true);
        Marshal.StructureToPtr(id, _deviceId.pointer, false);
        _device = new MiniAudioEx.Native.ma_device_ptr(true);
        // 480 frames at 48 000 Hz is a 10 ms period.
        var config = new MiniAudioEx.Native.ma_device_config
        {
            deviceType = capture ? MiniAudioEx.Native.ma_device_type.capture : MiniAudioEx.Native.ma_device_type.playback,
            sampleRate = 48_000,
            channels = 2,
            periodSizeInFrames = 480,
            deviceId = _deviceId,
            dataCallback = _callback,
            stopCallback = _stoppedCallback,
            userData = GCHandle.ToIntPtr(_owner),
        };
        NativeAudioContext.Check(ma_device_init(_context.Pointer, config, _device), "ma_device_init");
        // Set right after init and before start, so it stays true even when ma_device_start
        // throws.
        _deviceInitialized = true;
        NativeAudioContext.Check(ma_device_start(_device), "ma_device_start");
    }
}
