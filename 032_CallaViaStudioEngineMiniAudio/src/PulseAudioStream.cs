/*
 * Runs one PulseAudio playback or capture stream on a dedicated long-running worker that owns its
 * own mainloop and context. Start launches Run and blocks until Initialize has either confirmed a
 * ready stream at the exact requested endpoint and format or thrown. After that, each worker pass
 * runs CheckState, then Capture or Playback, then one Iterate, handing blocks of frames to the
 * process callback. The loop ends when Dispose sets _stop or the active predicate turns false, and
 * exceptions go to the failed callback. Native handles are created on the worker thread and
 * released there by Cleanup in Run's finally.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.MiniAudio;

// One context-owning worker, explicit 10 ms period, bounded endpoint admission,
// five-second bounded initialization, no alternate monitor and no recording fallback.
// Any native parameter mismatch, suspend, or terminal state closes one generation.
internal sealed class PulseAudioStream : IDisposable
{
    /// <summary>
    /// Two channels of four-byte float samples per frame.
    /// </summary>
    private const uint BytesPerFrame = 8;
    /// <summary>
    /// One 10 ms period: 48,000 frames/s × 0.010 s = 480 frames, and 480 × 8 bytes = 3840 bytes.
    /// </summary>
    private const uint PeriodBytes = 3840;
    private readonly string _endpoint;
    private readonly bool _capture;
    /// <summary>
    /// Arguments are (output buffer, input data, frame count). Playback passes the buffer to fill
    /// and zero input; capture passes zero output and the peeked data.
    /// </summary>
    private readonly Action<nint, nint, uint> _process;
    /// <summary>
    /// Checked before each step. Returning false ends the worker the same way a stop request does,
    /// without raising an error.
    /// </summary>
    private readonly Func<bool> _active;
    private readonly Action<Exception> _failed;
    /// <summary>
    /// Completed by the worker. RunContinuationsAsynchronously keeps waiters' continuations from
    /// running on the worker thread.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? _worker;
    /// <summary>
    /// Set to 1 by Dispose from another thread and read with Volatile so that the worker sees the
    /// change.
    /// </summary>
    private int _stop;
    private nint _mainloop, _context, _stream, _playbackBuffer;
    /// <summary>
    /// True only after pa_context_connect succeeds, so Cleanup disconnects only a connected
    /// context.
    /// </summary>
    private bool _connected;

    internal PulseAudioStream(string endpoint, bool capture, Action<nint, nint, uint> process,
        Func<bool> active, Action<Exception> failed)
    {
        _endpoint = endpoint;
        _capture = capture;
        _process = process;
        _active = active;
        _failed = failed;
    }

    /// <summary>
    /// Single use: a second Start, or a Start after Dispose, throws. The call blocks until startup
    /// finishes and rethrows the startup exception if there was one.
    /// </summary>
    internal void Start()
    {
        if (_worker is not null || Volatile.Read(ref _stop) != 0)
            throw new InvalidOperationException("A Pulse stream owner can run only one generation.");
        _worker = Task.Factory.StartNew(Run, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        _ready.Task.GetAwaiter().GetResult();
    }

    private void Run()
    {
        try
        {
            Initialize();
            // Signalled only after Initialize returns, so Start cannot return before the stream
            // has been verified.
            _ready.TrySetResult();
            // Each pass checks for terminal or suspended states, moves audio, then pumps the
            // mainloop for new events.
            while (Volatile.Read(ref _stop) == 0 && _active())
            {
                CheckState();
                if (_capture) Capture();
                else Playback();
                Iterate();
            }
        }
        catch (Exception exception)
        {
            // After startup the ready task is already complete and TrySetException does nothing,
            // so _failed is the only report of a runtime failure.
            _failed(exception);
            _ready.TrySetException(exception);
        }
        finally
        {
            // Runs on the worker thread on every exit path, releasing handles from the thread that
            // created them.
            Cleanup();
        }
    }

    /// <summary>
    /// A throw at any step leaves the handles created so far in fields for Cleanup.
    /// </summary>
    private unsafe void Initialize()
    {
        _mainloop = PulseAudioNative.MainloopNew();
        if (_mainloop == 0) throw new OutOfMemoryException("Pulse stream mainloop allocation failed.");
        var api = PulseAudioNative.MainloopGetApi(_mainloop);
        if (api == 0) throw new InvalidOperationException("Pulse stream mainloop API is unavailable.");
        _context = PulseAudioNative.ContextNew(api, "CallaVia native audio stream");
        if (_context == 0) throw new OutOfMemoryException("Pulse stream context allocation failed.");
        if (PulseAudioNative.ContextConnect(_context, 0, PulseAudioNative.NoAutoSpawn, 0) < 0)
            throw Failure("pa_context_connect");
        _connected = true;
        // One timestamp covers both the context wait and the stream wait, so the two together get
        // five seconds.
        var started = Stopwatch.GetTimestamp();
        while (PulseAudioNative.ContextGetState(_context) != PulseAudioNative.ContextReady)
            WaitForReady(started);

        // The mismatch message below calls this request float32 stereo 48 kHz, which matches
        // BytesPerFrame 8 and the 3840-byte period.
        var spec = new PulseAudioMonitorResolver.PulseSampleSpec { Format = 5, Rate = 48_000, Channels = 2 };
        _stream = PulseAudioNative.StreamNew(_context, _capture ? "CallaVia capture" : "CallaVia playback", in spec, 0);
        if (_stream == 0) throw Failure("pa_stream_new");
        // In bytes: max 76,800 (20 periods, 200 ms), target and prebuffer 11,520 (3 periods, 30
        // ms), and minimum request and fragment 3840 (one period).
        var attributes = new PulseAudioNative.BufferAttributes
        {
            MaxLength = 20 * PeriodBytes, TargetLength = 3 * PeriodBytes, PreBuffer = 3 * PeriodBytes,
            MinimumRequest = PeriodBytes, FragmentSize = PeriodBytes
        };
        if ((_capture
            ? PulseAudioNative.StreamConnectRecord(_stream, _endpoint, in attributes,
                PulseAudioNative.StreamDontMove | PulseAudioNative.StreamAdjustLatency)
            : PulseAudioNative.StreamConnectPlayback(_stream, _endpoint, in attributes,
                PulseAudioNative.StreamDontMove | PulseAudioNative.StreamAdjustLatency, 0, 0)) < 0)
            throw Failure("pa_stream_connect");
        while (PulseAudioNative.StreamGetState(_stream) != PulseAudioNative.StreamReady)
            WaitForReady(started);
        // Catches a stream that reached Ready but is already suspended.
        CheckState();
        var negotiated = PulseAudioNative.StreamGetSampleSpec(_stream);
        if (negotiated == 0) throw Failure("pa_stream_get_sample_spec");
        var actual = *(PulseAudioMonitorResolver.PulseSampleSpec*)negotiated;
        // The server may settle on a different format. Any difference aborts startup instead of
        // converting.
        if (actual.Format != spec.Format || actual.Rate != spec.Rate || actual.Channels != spec.Channels)
            throw new InvalidDataException("Pulse stream changed the requested float32 stereo 48 kHz format.");
        var resolved = Marshal.PtrToStringUTF8(PulseAudioNative.StreamGetDeviceName(_stream));
        // A null or different device name means the stream is not on the requested endpoint.
        if (!string.Equals(resolved, _endpoint, StringComparison.Ordinal))
            throw new InvalidDataException("Pulse stream connected to a different endpoint.");
        if (!_capture)
        {
            // One period of scratch memory, filled by _process and copied out by each write.
            // Capture needs none because it reads Pulse's own fragments.
            _playbackBuffer = (nint)NativeMemory.Alloc(PeriodBytes);
            if (_playbackBuffer == 0) throw new OutOfMemoryException("Pulse playback buffer allocation failed.");
        }
    }

    /// <summary>
    /// One startup wait step. A stop or inactive state aborts with TimeoutException, five seconds
    /// since started throws NativeAudioUnavailableException, and otherwise it checks states and
    /// pumps one iteration.
    /// </summary>
    internal void WaitForReady(long started)
    {
        if (Volatile.Read(ref _stop) != 0 || !_active())
            throw new TimeoutException("Pulse stream startup admission closed before native readiness.");
        if (Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(5))
            throw new NativeAudioUnavailableException("Pulse stream startup exceeded five seconds.");
        CheckState();
        Iterate();
    }

    /// <summary>
    /// Throws on a failed or terminated context or stream, and on a ready stream that is suspended.
    /// Until the stream exists, only the context is checked.
    /// </summary>
    private void CheckState()
    {
        var context = PulseAudioNative.ContextGetState(_context);
        if (context is PulseAudioNative.ContextFailed or PulseAudioNative.ContextTerminated)
            throw Failure("Pulse context terminated");
        if (_stream == 0) return;
        var state = PulseAudioNative.StreamGetState(_stream);
        if (state is PulseAudioNative.StreamFailed or PulseAudioNative.StreamTerminated)
            throw Failure("Pulse stream terminated");
        if (state == PulseAudioNative.StreamReady && PulseAudioNative.StreamIsSuspended(_stream) != 0)
            throw new NativeAudioUnavailableException("Pulse stream endpoint is suspended.");
    }

    /// <summary>
    /// Prepare's timeout is in microseconds, so 100,000 lets Poll wait up to 100 ms for events
    /// before Dispatch runs the callbacks. Skipping when stopped means Dispose does not wait
    /// through another poll.
    /// </summary>
    private void Iterate()
    {
        if (Volatile.Read(ref _stop) != 0 || !_active()) return;
        if (PulseAudioNative.MainloopPrepare(_mainloop, 100_000) < 0 ||
            PulseAudioNative.MainloopPoll(_mainloop) < 0 || PulseAudioNative.MainloopDispatch(_mainloop) < 0)
            throw Failure("Pulse stream mainloop");
    }

    /// <summary>
    /// Drains every fragment readable now, with one peek and one drop per fragment, and returns
    /// when nothing is left.
    /// </summary>
    private void Capture()
    {
        while (Volatile.Read(ref _stop) == 0 && _active())
        {
            var available = PulseAudioNative.StreamReadableSize(_stream);
            if (available == nuint.MaxValue) throw Failure("pa_stream_readable_size");
            if ((nint)available == 0) return;
            nint data;
            nuint bytes;
            if (PulseAudioNative.StreamPeek(_stream, out data, out bytes) < 0)
                throw Failure("pa_stream_peek");
            if ((nint)bytes == 0) return;
            try
            {
                if (data == 0)
                    throw new InvalidDataException("Pulse capture reported a PCM hole; continuity is unavailable.");
                // Frames are whole 8-byte units: 3840 bytes give 480 frames, while 3844 is
                // rejected. The int.MaxValue bound keeps the frame count within range for the
                // checked uint cast.
                if ((nint)bytes % (nint)BytesPerFrame != 0 || bytes > int.MaxValue)
                    throw new InvalidDataException("Pulse capture returned an invalid PCM packet size.");
                _process(0, data, checked((uint)(bytes / BytesPerFrame)));
            }
            finally
            {
                // Dropping in finally releases the peeked fragment even when validation or
                // _process throws.
                if (PulseAudioNative.StreamDrop(_stream) < 0)
                    throw Failure("pa_stream_drop");
            }
        }
    }

    /// <summary>
    /// Renders and writes as much as the server will take now, at most one period per write. For
    /// example, writable 9600 gives writes of 3840, 3840 and 1920 bytes (480, 480 and 240 frames).
    /// </summary>
    private void Playback()
    {
        var writable = PulseAudioNative.StreamWritableSize(_stream);
        if (writable == nuint.MaxValue) throw Failure("pa_stream_writable_size");
        if ((nint)writable % (nint)BytesPerFrame != 0)
            throw new InvalidDataException("Pulse playback returned an unaligned writable size.");
        while ((nint)writable != 0 && Volatile.Read(ref _stop) == 0 && _active())
        {
            var bytes = Math.Min(writable, PeriodBytes);
            _process(_playbackBuffer, 0, checked((uint)(bytes / BytesPerFrame)));
            // Checked again after _process, so nothing is written once a stop or inactive state
            // arrives during rendering.
            if (!_active() || Volatile.Read(ref _stop) != 0) return;
            if (PulseAudioNative.StreamWrite(_stream, _playbackBuffer, bytes, 0, 0, 0) < 0)
                throw Failure("pa_stream_write");
            writable -= bytes;
        }
    }

    /// <summary>
    /// Wraps the context's last error. It is used both after failed native calls and for terminal
    /// states.
    /// </summary>
    private NativeAudioUnavailableException Failure(string operation)
    {
        var error = PulseAudioNative.ContextErrno(_context);
        var detail = Marshal.PtrToStringUTF8(PulseAudioNative.StrError(error));
        return new NativeAudioUnavailableException($"{operation}: {detail} ({error}).");
    }

    /// <summary>
    /// Releases the stream, context, mainloop and buffer in that order, zeroing each field. A
    /// stream disconnect failure goes to _failed instead of being thrown, because Cleanup runs in a
    /// finally block.
    /// </summary>
    private unsafe void Cleanup()
    {
        if (_stream != 0)
        {
            if (PulseAudioNative.StreamGetState(_stream) == PulseAudioNative.StreamReady &&
                PulseAudioNative.StreamDisconnect(_stream) < 0)
                _failed(Failure("pa_stream_disconnect"));
            PulseAudioNative.StreamUnref(_stream);
            _stream = 0;
        }
        if (_context != 0)
        {
            if (_connected) PulseAudioNative.ContextDisconnect(_context);
            PulseAudioNative.ContextUnref(_context);
            _context = 0;
        }
        if (_mainloop != 0)
        {
            PulseAudioNative.MainloopFree(_mainloop);
            _mainloop = 0;
        }
        // NativeMemory.Free ignores a null pointer, so capture streams, which never allocate a
        // buffer, need no check.
        NativeMemory.Free((void*)_playbackBuffer);
        _playbackBuffer = 0;
    }

    /// <summary>
    /// Signals stop, then blocks until the worker has finished Cleanup. If Start was never called
    /// there is no worker, and only the flag is set.
    /// </summary>
    public void Dispose()
    {
        Volatile.Write(ref _stop, 1);
        _worker?.GetAwaiter().GetResult();
        _worker?.Dispose();
        _worker = null;
    }
}
