using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace CallaVia.Studio.Camera.Windows.MediaFoundation
{
    /// <summary>
    /// Native callback interface on IMFSourceReaderCallback — Source Reader callback (active mode).
    /// </summary>
    [GeneratedComInterface, Guid("deec8d99-fa1d-4d82-84c2-2c8969944867")]
    internal partial interface IMFSourceReaderCallbackNative
    {
        /// <summary>
        /// status is an HRESULT that must be checked before sample is used. sample can be zero even
        /// when status succeeds, for example on a stream gap or at end of stream.
        /// </summary>
        [PreserveSig]
        int OnReadSample(int status, int streamIndex, int streamFlags, long timestamp, IntPtr sample);

        [PreserveSig]
        int OnFlush(int streamIndex);

        /// <summary>
        /// Called when the Source Reader receives an event from the media source.
        /// </summary>
        [PreserveSig]
        int OnEvent(int streamIndex, IntPtr mediaEvent);
    }
}
