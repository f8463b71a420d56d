/*
 * Looks up one PulseAudio sink by its exact name and returns the name of that sink's monitor
 * source. Resolve checks the ID, then a single-use SinkRequest builds its own mainloop and
 * context, connects without autospawn, waits for the context to be ready, and issues one sink-info
 * query. The query's native callback records either the monitor name or an exception. Control
 * stays on the calling thread: Iterate pumps the mainloop without blocking, libpulse calls
 * OnSinkInfo from inside that pump, and the shared fields _complete, _monitor and _failure carry
 * the outcome back to Resolve. Disposal releases the operation, then the context, then the
 * mainloop.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.MiniAudio;

// A public PulseAudio sink-name request accepts only exact identities and is valid only during completion.
// The exact monitor source uses the Pulse API. Identity mismatch or failure terminates the request.
// Capability depends on exact introspection and emits no non-monitor or default-device fallback.
internal static class PulseAudioMonitorResolver
{
    /// <summary>
    /// Null, blank or NUL-containing IDs throw ArgumentException, and non-Linux hosts throw
    /// PlatformNotSupportedException, before any native call is made.
    /// </summary>
    internal static string Resolve(string rawSinkId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rawSinkId);
        // The ID reaches libpulse as a UTF-8 C string, so an embedded NUL would cut it short and
        // the query would name a different sink.
        if (rawSinkId.Contains('\0')) throw new ArgumentException("A PulseAudio sink ID cannot contain NUL.", nameof(rawSinkId));
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("PulseAudio sink introspection requires Linux.");

        // using releases the native handles whether Resolve returns or throws.
        using var request = new SinkRequest(rawSinkId);
        return request.Resolve();
    }

    private sealed class SinkRequest : IDisposable
    {
        private readonly string _sinkId;
        /// <summary>
        /// Held in a field so the delegate stays reachable while libpulse holds the function
        /// pointer made from it.
        /// </summary>
        private readonly SinkInfoCallback _callback;
        /// <summary>
        /// Start of the five-second budget. It is taken when the request is built, so the connect
        /// wait and the query wait share it.
        /// </summary>
        private readonly long _started = Stopwatch.GetTimestamp();
        /// <summary>
        /// Zero means not allocated; Dispose tests each handle against zero before releasing it.
        /// </summary>
        private nint _mainloop, _context, _operation;
        /// <summary>
        /// _connected records that pa_context_connect succeeded, so Dispose disconnects only a
        /// connected context. _complete is set by the callback at end of list or on error.
        /// </summary>
        private bool _connected, _complete;
        private string? _monitor;
        /// <summary>
        /// Written by OnSinkInfo. In Resolve a recorded failure wins even if a monitor name was
        /// stored first.
        /// </summary>
        private Exception? _failure;

        internal SinkRequest(string sinkId)
        {
            _sinkId = sinkId;
            _callback = OnSinkInfo;
        }

        /// <summary>
        /// Each handle is stored in a field before the next step, so a throw part-way leaves
        /// everything created so far for Dispose.
        /// </summary>
        internal string Resolve()
        {
            _mainloop = PulseAudioNative.MainloopNew();
            if (_mainloop == 0) throw new OutOfMemoryException("PulseAudio mainloop allocation failed.");
            var api = PulseAudioNative.MainloopGetApi(_mainloop);
            if (api == 0) throw new InvalidOperationException("PulseAudio mainloop API is unavailable.");
            _context = PulseAudioNative.ContextNew(api, "CallaVia exact sink monitor resolver");
            if (_context == 0) throw new OutOfMemoryException("PulseAudio context allocation failed.");
            // Zero server and spawn API select the default server, and NoAutoSpawn keeps libpulse
            // from starting a daemon when none is running.
            if (PulseAudioNative.ContextConnect(_context, 0, PulseAudioNative.NoAutoSpawn, 0) < 0) throw NativeFailure("pa_context_connect");
            _connected = true;
            while (PulseAudioNative.ContextGetState(_context) != PulseAudioNative.ContextReady) Iterate();

            // The pointer is valid only while _callback is alive, which the field and the
            // GC.KeepAlive in Dispose ensure.
            var callbackPointer = Marshal.GetFunctionPointerForDelegate(_callback);
            _operation = PulseAudioNative.GetSinkInfoByName(_context, _sinkId, callbackPointer, 0);
            if (_operation == 0) throw NativeFailure("pa_context_get_sink_info_by_name");
            while (!_complete && PulseAudioNative.OperationGetState(_operation) == PulseAudioNative.OperationRunning) Iterate();

            if (_failure is not null)
                throw new InvalidOperationException($"Unable to resolve PulseAudio sink '{_sinkId}'.", _failure);
            // Reaching here without _complete means the operation stopped running before the
            // end-of-list callback; that is also treated as no monitor.
            return _complete && _monitor is not null
                ? _monitor
                : throw new InvalidOperationException($"PulseAudio sink '{_sinkId}' did not publish an exact monitor source. No fallback is admitted.");
        }

        /// <summary>
        /// One non-blocking mainloop pass, preceded by the timeout and context-failure checks.
        /// Callbacks run inside MainloopIterate on this thread, so their fields need no locking.
        /// The 1 ms sleep stops the loop from spinning while no result has arrived.
        /// </summary>
        private void Iterate()
        {
            if (Stopwatch.GetElapsedTime(_started) >= TimeSpan.FromSeconds(5)) throw new TimeoutException("PulseAudio sink monitor lookup exceeded five seconds.");
            var state = PulseAudioNative.ContextGetState(_context);
            if (state is PulseAudioNative.ContextFailed or PulseAudioNative.ContextTerminated) throw NativeFailure("PulseAudio context state");
            if (PulseAudioNative.MainloopIterate(_mainloop, 0, out _) < 0) throw NativeFailure("pa_mainloop_iterate");
            if (!_complete) Thread.Sleep(1);
        }

        /// <summary>
        /// libpulse calls this once per matching record and once more with endOfList nonzero:
        /// negative on a lookup error such as an unknown name, positive at normal end. Exceptions
        /// are stored rather than allowed to unwind into native code, and both paths set _complete
        /// so Resolve's loop stops.
        /// </summary>
        private unsafe void OnSinkInfo(nint context, nint info, int endOfList, nint userData)
        {
            try
            {
                if (endOfList != 0)
                {
                    if (endOfList < 0 && _failure is null) _failure = NativeFailure("PulseAudio sink introspection");
                    _complete = true;
                    return;
                }
                if (info == 0) throw new InvalidDataException("PulseAudio returned a null sink record.");
                // The record is valid only during this callback, so it is read by value and both
                // strings are copied out here.
                var prefix = *(PulseSinkInfoPrefix*)info;
                var name = Marshal.PtrToStringUTF8(prefix.Name);
                var monitor = Marshal.PtrToStringUTF8(prefix.MonitorSourceName);
                if (!string.Equals(name, _sinkId, StringComparison.Ordinal))
                    throw new InvalidDataException("PulseAudio returned a different sink identity.");
                // uint.MaxValue is libpulse's invalid-index value, meaning the sink has no
                // monitor; no other source is substituted.
                if (prefix.MonitorSource == uint.MaxValue || string.IsNullOrWhiteSpace(monitor))
                    throw new InvalidOperationException($"PulseAudio sink '{_sinkId}' has no monitor source.");
                // A second record for the same name fails the request instead of picking one.
                if (_monitor is not null) throw new InvalidDataException("PulseAudio returned multiple exact sink records.");
                _monitor = monitor;
            }
            catch (Exception exception)
            {
                _failure = exception;
                _complete = true;
            }
        }

        /// <summary>
        /// Builds the exception from the context's last error code. When pa_strerror gives no text,
        /// the message says unknown PulseAudio error.
        /// </summary>
        private Exception NativeFailure(string call)
        {
            var error = PulseAudioNative.ContextErrno(_context);
            var description = Marshal.PtrToStringUTF8(PulseAudioNative.StrError(error));
            return new InvalidOperationException($"{call}: {description ?? "unknown PulseAudio error"} ({error}).");
        }

        /// <summary>
        /// Releases in dependency order: the pending operation (cancelled first if still running),
        /// then the context, then the mainloop the context was created on. Each handle is zeroed,
        /// so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_operation != 0)
            {
                if (PulseAudioNative.OperationGetState(_operation) == PulseAudioNative.OperationRunning)
                    PulseAudioNative.OperationCancel(_operation);
                PulseAudioNative.OperationUnref(_operation);
                _operation = 0;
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
            // Keeps the callback delegate reachable until the native handles that could invoke it
            // are gone.
            GC.KeepAlive(_callback);
        }
    }

    /// <summary>
    /// Cdecl matches libpulse's C callbacks. The parameters are context, record pointer,
    /// end-of-list flag and user data.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SinkInfoCallback(nint context, nint info, int endOfList, nint userData);

    /// <summary>
    /// PulseAudioStream also uses this struct to request and verify its stream format, so changing
    /// it affects both classes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PulseSampleSpec
    {
        internal int Format;
        internal uint Rate;
        internal byte Channels;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct PulseChannelMap
    {
        internal byte Channels;
        internal fixed int Positions[32];
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct PulseChannelVolume
    {
        internal byte Channels;
        internal fixed uint Values[32];
    }

    // Only the leading fields of the sink record, up to the monitor source name, are read. The
    // callback consumes no driver property block.
    [StructLayout(LayoutKind.Sequential)]
    internal struct PulseSinkInfoPrefix
    {
        /// <summary>
        /// Field order and sizes, including the 32-entry fixed arrays, must match the native sink
        /// record exactly, or MonitorSource and MonitorSourceName are read from the wrong offsets.
        /// </summary>
        internal nint Name;
        internal uint Index;
        internal nint Description;
        internal PulseSampleSpec SampleSpec;
        internal PulseChannelMap ChannelMap;
        internal uint OwnerModule;
        internal PulseChannelVolume Volume;
        internal int Mute;
        internal uint MonitorSource;
        internal nint MonitorSourceName;
    }
}
