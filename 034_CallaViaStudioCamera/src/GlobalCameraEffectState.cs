using System.Threading;

namespace CallaVia.Studio.Camera;

/// <summary>
/// Process-wide flag that decides whether the chromakey composite runs.
/// </summary>
public static class GlobalCameraEffectState
{
    /// <summary>
    /// Stored as an int rather than a bool so Interlocked.Exchange can swap it atomically; 1 means
    /// enabled.
    /// </summary>
    private static int _chromakeyEnabled = 1;

    /// <summary>
    /// When true, the chromakey composite is applied. Enabled by default.
    /// </summary>
    public static bool ChromakeyEnabled
    {
        get => Volatile.Read(ref _chromakeyEnabled) != 0;
        set
        {
            int next = value ? 1 : 0;
            // Exchange returns the previous value, so Changed fires only on a real transition, and
            // only once even when two threads set the same value at once.
            if (Interlocked.Exchange(ref _chromakeyEnabled, next) != next)
            {
                // Raised on the setting thread and outside any lock; handlers may run concurrently
                // with another change.
                Changed?.Invoke();
            }
        }
    }

    /// <summary>
    /// Raised when <see cref="ChromakeyEnabled"/> changes.
    /// </summary>
    public static event Action? Changed;
}
