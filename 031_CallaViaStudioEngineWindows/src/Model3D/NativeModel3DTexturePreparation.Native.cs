/*
 * A safe-handle partial that drives one native texture job: Run does the CPU work, Cancel asks it
 * to stop, and ReleaseHandle frees it. Run and Cancel hold a reference on the handle for the
 * length of the native call, so ReleaseHandle cannot free the job mid-call; release stores its
 * status in _releaseStatus.
 */
namespace CallaVia.Studio.Engine.Windows.Model3D;

internal sealed unsafe partial class NativeModel3DTexturePreparation
{
    /// <summary>Runs the CPU side of the job on a worker thread; returns the failure text or null.</summary>
    internal string? Run()
    {
        var error = NativeModel3DModule.ErrorBuffer();
        bool added = false;
        // Throws if the handle is already closed, so a released job is never run.
        DangerousAddRef(ref added);
        try
        {
            int status;
            fixed (byte* text = error)
                status = _module.TexturesRun(unchecked((ulong)handle), text, error.Length);
            return status == 0 ? null : NativeModel3DModule.ErrorText(status, error);
        }
        finally
        {
            if (added) DangerousRelease();
        }
    }

    /// <summary>Asks a running job to stop early; its result is then discarded.</summary>
    internal void Cancel()
    {
        bool added = false;
        DangerousAddRef(ref added);
        try { _module.TexturesCancel(unchecked((ulong)handle)); }
        finally { if (added) DangerousRelease(); }
    }

    protected override bool ReleaseHandle()
    {
        int status;
        fixed (byte* error = _releaseError)
            status = _module.TexturesRelease(unchecked((ulong)handle), error, _releaseError.Length);
        // Volatile write so readers on other threads see the final release status.
        Volatile.Write(ref _releaseStatus, status);
        if (status != 0)
        {
            // ReleaseHandle may run during disposal or on the finalizer thread, so a logging
            // failure is counted rather than thrown.
            try { Engine.Diagnostics.DiagnosticsLogger.Warn(nameof(NativeModel3DTexturePreparation), NativeModel3DModule.ErrorText(status, _releaseError)); }
            catch (Exception) { Interlocked.Increment(ref _releaseLoggingFailures); }
        }
        return status == 0;
    }
}
