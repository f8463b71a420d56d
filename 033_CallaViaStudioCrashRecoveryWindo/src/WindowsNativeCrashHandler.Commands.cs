namespace CallaVia.Studio.CrashRecovery.Windows;

public sealed partial class WindowsNativeCrashHandler
{
    /// <summary>
    /// The thread and exception pointers go in first; the command is written last, so the helper
    /// that reads it after the request event sees both.
    /// </summary>
    private unsafe void WriteCommand(int command, uint threadId, nint exceptionPointers)
    {
        if (_ipcPointer is null)
        {
            throw new ObjectDisposedException(nameof(WindowsNativeCrashHandler));
        }

        Volatile.Write(ref *(uint*)(_ipcPointer + NativeCrashIpcLayout.ThreadIdOffset), threadId);
        Volatile.Write(ref *(long*)(_ipcPointer + NativeCrashIpcLayout.ExceptionPointersOffset), exceptionPointers);
        Interlocked.MemoryBarrier();
        Volatile.Write(ref *(int*)(_ipcPointer + NativeCrashIpcLayout.CommandOffset), command);
    }
}
