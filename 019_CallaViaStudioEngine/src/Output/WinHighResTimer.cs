using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Reference-counted Win32 high resolution timer period. The first active
/// reference calls timeBeginPeriod(1) and the last released reference calls
/// timeEndPeriod(1), so concurrent scopes do not fight over the global setting.
/// </summary>
public static class WinHighResTimer
{
    private const uint TargetPeriodMs = 1u;
    private static int _refCount;

    /// <summary>
    /// Acquires a timer-period reference. No-op on non-Windows. Disposing the
    /// returned object more than once is a safe no-op.
    /// </summary>
    public static IDisposable Acquire()
    {
        if (!OperatingSystem.IsWindows())
            return NoOp.Instance;
        // Only the 0 to 1 transition begins the period; the return code is ignored, so a failed
        // begin still counts as a reference.
        if (Interlocked.Increment(ref _refCount) == 1)
            _ = TimeBeginPeriod(TargetPeriodMs);
        return new Releaser();
    }

    private static void Release()
    {
        if (!OperatingSystem.IsWindows())
            return;
        var n = Interlocked.Decrement(ref _refCount);
        // Only the last release ends the period. A negative count can only come from unbalanced
        // releases, and it is clamped back to zero.
        if (n == 0)
            _ = TimeEndPeriod(TargetPeriodMs);
        else if (n < 0)
            Interlocked.Exchange(ref _refCount, 0);
    }

    private sealed class Releaser : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange makes a repeated or concurrent dispose release once at most.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            Release();
        }
    }

    private sealed class NoOp : IDisposable
    {
        public static readonly NoOp Instance = new();
        public void Dispose() { }
    }

    [SupportedOSPlatform("windows")]
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint TimeBeginPeriod(uint uPeriod);

    [SupportedOSPlatform("windows")]
    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint TimeEndPeriod(uint uPeriod);
}
