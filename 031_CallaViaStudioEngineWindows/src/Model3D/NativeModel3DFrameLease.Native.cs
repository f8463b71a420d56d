/*
 * Releases a native frame lease, logging a nonzero status and counting logging failures; false
 * reports the failed release to the SafeHandle.
 */
namespace CallaVia.Studio.Engine.Windows.Model3D;

internal sealed unsafe partial class NativeModel3DFrameLease
{
    protected override bool ReleaseHandle()
    {
        int status = _module.FrameRelease(unchecked((ulong)handle));
        if (status != 0)
        {
            try { Engine.Diagnostics.DiagnosticsLogger.Warn(nameof(NativeModel3DFrameLease), $"Native frame lease release failed with status {status}."); }
            catch (Exception) { Interlocked.Increment(ref _releaseLoggingFailures); }
        }
        return status == 0;
    }
}
