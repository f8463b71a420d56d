/*
 * Declares the libpulse entry points and enum values that the monitor resolver and the stream
 * class call. Functions that take only handles and numbers use DllImport. The ones taking a .NET
 * string use LibraryImport with UTF-8 marshalling, so names reach libpulse as UTF-8 C strings.
 * Handles are plain nint values, with zero meaning none. Ownership stays with the callers, which
 * pair each new or connect call with the matching unref, free or disconnect.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.MiniAudio;

internal static partial class PulseAudioNative
{
    /// <summary>
    /// Versioned soname. If it cannot be loaded, the first call into one of these functions throws
    /// DllNotFoundException, not program startup.
    /// </summary>
    private const string Library = "libpulse.so.0";
    /// <summary>
    /// Passed as the connect flags so that no PulseAudio daemon is spawned on demand.
    /// </summary>
    internal const int NoAutoSpawn = 1;
    /// <summary>
    /// These must equal libpulse's numeric state values, because callers compare the raw integers
    /// returned by the get-state calls against them.
    /// </summary>
    internal const int ContextReady = 4;
    internal const int ContextFailed = 5;
    internal const int ContextTerminated = 6;
    internal const int StreamReady = 2;
    internal const int StreamFailed = 3;
    internal const int StreamTerminated = 4;
    /// <summary>
    /// Stream connect flags, combined with OR: DontMove keeps the server from moving the stream to
    /// another device, and AdjustLatency lets it fit latency to the requested buffer attributes.
    /// </summary>
    internal const int StreamDontMove = 1 << 9;
    internal const int StreamAdjustLatency = 1 << 13;
    /// <summary>
    /// Operation state while a query is still waiting for replies.
    /// </summary>
    internal const int OperationRunning = 0;
    /// <summary>
    /// Event-type mask for ContextSubscribe, with its bits combined by OR.
    /// </summary>
    internal const int CatalogSubscriptionMask = (1 << 0) | (1 << 1) | (1 << 7) | (1 << 9);

    /// <summary>
    /// Mirrors pa_buffer_attr field for field. Order and uint width matter because the connect
    /// calls read it by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BufferAttributes
    {
        internal uint MaxLength;
        internal uint TargetLength;
        internal uint PreBuffer;
        internal uint MinimumRequest;
        internal uint FragmentSize;
    }

    [DllImport(Library, EntryPoint = "pa_mainloop_new", CallingConvention = CallingConvention.Cdecl)] internal static extern nint MainloopNew();
    [DllImport(Library, EntryPoint = "pa_mainloop_get_api", CallingConvention = CallingConvention.Cdecl)] internal static extern nint MainloopGetApi(nint mainloop);
    /// <summary>
    /// block 0 makes the call return at once when nothing is pending. A negative result signals an
    /// error or quit, and retval receives the quit value.
    /// </summary>
    [DllImport(Library, EntryPoint = "pa_mainloop_iterate", CallingConvention = CallingConvention.Cdecl)] internal static extern int MainloopIterate(nint mainloop, int block, out int retval);
    /// <summary>
    /// Prepare, Poll and Dispatch are the three stages of one iteration, split so the caller can
    /// give the poll a timeout in microseconds.
    /// </summary>
    [DllImport(Library, EntryPoint = "pa_mainloop_prepare", CallingConvention = CallingConvention.Cdecl)] internal static extern int MainloopPrepare(nint mainloop, int timeoutMicroseconds);
    [DllImport(Library, EntryPoint = "pa_mainloop_poll", CallingConvention = CallingConvention.Cdecl)] internal static extern int MainloopPoll(nint mainloop);
    [DllImport(Library, EntryPoint = "pa_mainloop_dispatch", CallingConvention = CallingConvention.Cdecl)] internal static extern int MainloopDispatch(nint mainloop);
    [DllImport(Library, EntryPoint = "pa_mainloop_free", CallingConvention = CallingConvention.Cdecl)] internal static extern void MainloopFree(nint mainloop);
    /// <summary>
    /// server 0 selects the default server, and spawnApi 0 supplies no spawn hooks.
    /// </summary>
    [DllImport(Library, EntryPoint = "pa_context_connect", CallingConvention = CallingConvention.Cdecl)] internal static extern int ContextConnect(nint context, nint server, int flags, nint spawnApi);
    [DllImport(Library, EntryPoint = "pa_context_get_state", CallingConvention = CallingConvention.Cdecl)] internal static extern int ContextGetState(nint context);
    /// <summary>
    /// Last error code on the context. StrError turns it into a pointer to static text, which
    /// callers read but never free.
    /// </summary>
    [DllImport(Library, EntryPoint = "pa_context_errno", CallingConvention = CallingConvention.Cdecl)] internal static extern int ContextErrno(nint context);
    [DllImport(Library, EntryPoint = "pa_strerror", CallingConvention = CallingConvention.Cdecl)] internal static extern nint StrError(int error);
    /// <summary>
    /// Returns an operation handle that the caller must unref. Events matching mask are delivered
    /// to the callback set by ContextSetSubscribeCallback.
    /// </summary>
    [DllImport(Library, EntryPoint = "pa_context_subscribe", CallingConvention = CallingConvention.Cdecl)] internal static extern nint ContextSubscribe(nint context, int mask, nint callback, nint userData);
    [DllImport(Library, EntryPoint = "pa_context_set_subscribe_callback", CallingConvention = CallingConvention.Cdecl)] internal static extern void ContextSetSubscribeCallback(nint context, nint callback, nint userData);
    [DllImport(Library, EntryPoint = "pa_operation_get_state", CallingConvention = CallingConvention.Cdecl)] internal static extern int OperationGetState(nint operation);
    /// <summary>
    /// Cancelling stops further callbacks for the operation but does not release it; OperationUnref
    /// is still required.
    /// </summary>
    [DllImport(Library, EntryPoint = "pa_operation_cancel", CallingConvention = CallingConvention.Cdecl)] internal static extern void OperationCancel(nint operation);
    [DllImport(Library, EntryPoint = "pa_operation_unref", CallingConvention = CallingConvention.Cdecl)] internal static extern void OperationUnref(nint operation);
    [DllImport(Library, EntryPoint = "pa_context_disconnect", CallingConvention = CallingConvention.Cdecl)] internal static extern void ContextDisconnect(nint context);
    [DllImport(Library, EntryPoint = "pa_context_unref", CallingConvention = CallingConvention.Cdecl)] internal static extern void ContextUnref(nint context);
    [DllImport(Library, EntryPoint = "pa_stream_get_state", CallingConvention = CallingConvention.Cdecl)] internal static extern int StreamGetState(nint stream);
    [DllImport(Library, EntryPoint = "pa_stream_get_sample_spec", CallingConvention = CallingConvention.Cdecl)] internal static extern nint StreamGetSampleSpec(nint stream);
    [DllImport(Library, EntryPoint = "pa_stream_get_device_name", CallingConvention = CallingConvention.Cdecl)] internal static extern nint StreamGetDeviceName(nint stream);
    [DllImport(Library, EntryPoint = "pa_stream_is_suspended", CallingConvention = CallingConvention.Cdecl)] internal static extern int StreamIsSuspended(nint stream);
    /// <summary>
    /// Both size calls return (size_t)-1 on error, which callers test as nuint.MaxValue.
    /// </summary>
    [DllImport(Library, EntryPoint = "pa_stream_writable_size", CallingConvention = CallingConvention.Cdecl)] internal static extern nuint StreamWritableSize(nint stream);
    [DllImport(Library, EntryPoint = "pa_stream_readable_size", CallingConvention = CallingConvention.Cdecl)] internal static extern nuint StreamReadableSize(nint stream);
    /// <summary>
    /// With a zero free callback libpulse copies the bytes before returning, so the caller may
    /// reuse its buffer. Offset 0 with seek 0 writes at the current position.
    /// </summary>
    [DllImport(Library, EntryPoint = "pa_stream_write", CallingConvention = CallingConvention.Cdecl)] internal static extern int StreamWrite(nint stream, nint data, nuint bytes, nint freeCallback, long offset, int seek);
    /// <summary>
    /// Exposes the next fragment without removing it: zero bytes when nothing is buffered, or a
    /// null data pointer with nonzero bytes for a hole. A non-empty peek must be followed by
    /// StreamDrop.
    /// </summary>
    [DllImport(Library, EntryPoint = "pa_stream_peek", CallingConvention = CallingConvention.Cdecl)] internal static extern int StreamPeek(nint stream, out nint data, out nuint bytes);
    [DllImport(Library, EntryPoint = "pa_stream_drop", CallingConvention = CallingConvention.Cdecl)] internal static extern int StreamDrop(nint stream);
    [DllImport(Library, EntryPoint = "pa_stream_disconnect", CallingConvention = CallingConvention.Cdecl)] internal static extern int StreamDisconnect(nint stream);
    [DllImport(Library, EntryPoint = "pa_stream_unref", CallingConvention = CallingConvention.Cdecl)] internal static extern void StreamUnref(nint stream);

    /// <summary>
    /// name is passed as a UTF-8 C string, and the returned context belongs to the caller.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "pa_context_new", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint ContextNew(nint mainloopApi, string name);

    [LibraryImport(Library, EntryPoint = "pa_context_get_sink_info_by_name", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint GetSinkInfoByName(nint context, string name, nint callback, nint userData);

    /// <summary>
    /// spec is passed by reference in the native sample-spec layout, and channelMap 0 asks for the
    /// default map for that channel count.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "pa_stream_new", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint StreamNew(nint context, string name, in PulseAudioMonitorResolver.PulseSampleSpec spec, nint channelMap);

    /// <summary>
    /// device is the exact sink name. volume 0 and syncStream 0 leave the volume at its default and
    /// synchronise with no other stream.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "pa_stream_connect_playback", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int StreamConnectPlayback(nint stream, string device, in BufferAttributes attributes,
        int flags, nint volume, nint syncStream);

    /// <summary>
    /// Record counterpart of the playback connect: same device and buffer attributes, with no
    /// volume or sync arguments.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "pa_stream_connect_record", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int StreamConnectRecord(nint stream, string device, in BufferAttributes attributes, int flags);
}
