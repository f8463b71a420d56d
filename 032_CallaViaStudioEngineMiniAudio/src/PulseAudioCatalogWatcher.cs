/*
 * Watches PulseAudio for catalog changes on the calling thread until cancelled. A context is
 * created on a private mainloop and connected; the loop polls its state, subscribes once it is
 * ready, and pumps the mainloop without blocking every 20 ms. Each subscription event, and the
 * moment the subscription starts, calls changed. Failed or terminated contexts throw
 * NativeAudioUnavailableException, and cleanup clears the callback before disconnecting and
 * freeing native objects.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.MiniAudio;

/// <summary>
/// Blocks on one PulseAudio context subscribed to sink, source, server and card events, calling
/// back on each until cancelled; a failed context throws so the notifier retries.
/// </summary>
internal static class PulseAudioCatalogWatcher
{
    /// <summary>
    /// Cdecl so the marshalled pointer matches the C callback convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SubscribeCallback(nint context, int eventType, uint index, nint userData);

    internal static void Run(Action changed, CancellationToken stop)
    {
        if (NativeAudioContext.GetBackend() != MiniAudioEx.Native.ma_backend.pulseaudio)
            throw new PlatformNotSupportedException("PulseAudio device notifications require Linux.");
        // Arguments are ignored; each event triggers one call to changed.
        SubscribeCallback callback = (_, _, _, _) => changed();
        nint mainloop = PulseAudioNative.MainloopNew(), context = 0;
        if (mainloop == 0) throw new OutOfMemoryException("PulseAudio mainloop allocation failed.");
        try
        {
            context = PulseAudioNative.ContextNew(PulseAudioNative.MainloopGetApi(mainloop), "CallaVia device notifications");
            if (context == 0) throw new OutOfMemoryException("PulseAudio context allocation failed.");
            // Connect only starts the connection; the loop below waits for the ready state.
            if (PulseAudioNative.ContextConnect(context, 0, PulseAudioNative.NoAutoSpawn, 0) < 0)
                throw Failure(context, "pa_context_connect");
            bool subscribed = false;
            // Non-blocking iteration plus a 20 ms wait bounds event delay to about one wait, and
            // cancellation wakes the wait at once.
            while (!stop.IsCancellationRequested)
            {
                var state = PulseAudioNative.ContextGetState(context);
                if (state is PulseAudioNative.ContextFailed or PulseAudioNative.ContextTerminated)
                    throw Failure(context, "pa_context_connect");
                // Subscribes only once per context, guarded by subscribed.
                if (state == PulseAudioNative.ContextReady && !subscribed)
                {
                    PulseAudioNative.ContextSetSubscribeCallback(context, Marshal.GetFunctionPointerForDelegate(callback), 0);
                    var operation = PulseAudioNative.ContextSubscribe(context, PulseAudioNative.CatalogSubscriptionMask, 0, 0);
                    if (operation == 0) throw Failure(context, "pa_context_subscribe");
                    // The subscribe operation is released without waiting for it.
                    PulseAudioNative.OperationUnref(operation);
                    subscribed = true;
                    // The catalog may have changed while no subscription was held.
                    changed();
                }
                if (PulseAudioNative.MainloopIterate(mainloop, 0, out _) < 0) throw Failure(context, "pa_mainloop_iterate");
                stop.WaitHandle.WaitOne(20);
            }
            // The loop ends only on cancellation or a throw, so this always reports cancellation
            // to the caller.
            stop.ThrowIfCancellationRequested();
        }
        finally
        {
            if (context != 0)
            {
                // The callback is cleared first so no event calls changed during teardown.
                PulseAudioNative.ContextSetSubscribeCallback(context, 0, 0);
                PulseAudioNative.ContextDisconnect(context);
                PulseAudioNative.ContextUnref(context);
            }
            PulseAudioNative.MainloopFree(mainloop);
            // Keeps the delegate alive until native code can no longer call its pointer.
            GC.KeepAlive(callback);
        }
    }

    private static NativeAudioUnavailableException Failure(nint context, string operation)
    {
        // Reads the context's error code, so each failure text names the operation, the PulseAudio
        // message and the numeric code.
        var error = PulseAudioNative.ContextErrno(context);
        return new NativeAudioUnavailableException($"{operation}: {Marshal.PtrToStringUTF8(PulseAudioNative.StrError(error))} ({error}).");
    }
}
