/*
 * Adapts the native IMFSourceReaderCallback calls to an IMfSourceReaderSink, forwarding samples
 * and flush completion, dropping the stream index, ignoring events and always returning S_OK to
 * Media Foundation.
 */
using System.Runtime.InteropServices.Marshalling;
using Vortice.MediaFoundation;

namespace CallaVia.Studio.Camera.Windows.MediaFoundation;

[GeneratedComClass]
internal sealed partial class MfSourceReaderCallback : IMFSourceReaderCallbackNative
{
    private const int S_OK = MfInterop.S_OK;
    private IMfSourceReaderSink sink;

    public MfSourceReaderCallback(IMfSourceReaderSink sink) => this.sink = sink;

    public int OnReadSample(int status, int streamIndex, int streamFlags,
        long timestamp, nint sample)
    {
        // Exceptions from the sink are not caught here and would escape to the COM boundary.
        sink.OnReadSample(status, streamFlags, timestamp, sample);
        return S_OK;
    }

    public int OnFlush(int streamIndex)
    {
        sink.OnFlush();
        return S_OK;
    }

    public int OnEvent(int streamIndex, nint mediaEvent) => S_OK;
}
