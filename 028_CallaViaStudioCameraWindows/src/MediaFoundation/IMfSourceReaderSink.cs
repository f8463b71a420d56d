/*
 * Managed receiver for read-sample and flush notifications; neither method takes a stream index.
 */
using System;

namespace CallaVia.Studio.Camera.Windows.MediaFoundation
{
    internal interface IMfSourceReaderSink
    {
        void OnReadSample(int status, int streamFlags, long timestamp, IntPtr sample);
        void OnFlush();
    }
}
