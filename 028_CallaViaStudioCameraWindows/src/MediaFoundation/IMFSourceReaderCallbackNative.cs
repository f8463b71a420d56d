/*
 * A COM callback the Media Foundation source reader calls in asynchronous mode. Arguments stay raw
 * integers and pointers, and each method returns its HRESULT directly.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Vortice.MediaFoundation;

namespace CallaVia.Studio.Camera.Windows.MediaFoundation;

[GeneratedComInterface]
[Guid("deec8d99-fa1d-4d82-84c2-2c8969944867")]
internal unsafe partial interface IMFSourceReaderCallbackNative
{
    [PreserveSig]
    int OnReadSample(int status, int streamIndex, int streamFlags, long timestamp, nint sample);
    [PreserveSig]
    int OnFlush(int streamIndex);
    [PreserveSig]
    int OnEvent(int streamIndex, nint mediaEvent);
}
