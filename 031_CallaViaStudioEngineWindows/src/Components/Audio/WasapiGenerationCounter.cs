namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>
/// Monotonic generation counter. It starts at 1, so 0 is never a current generation.
/// </summary>
internal sealed class WasapiGenerationCounter
{
    /// <summary>
    /// Starts at 1, so a stored 0 can never match the current generation.
    /// </summary>
    private long _current = 1;

    internal long Current => Volatile.Read(ref _current);

    /// <summary>
    /// Atomically advances and returns the new generation. The positive signed range is
    /// ~9.2e18 and even a 10 MHz command rate takes ~29 millennia to exhaust it.
    /// </summary>
    internal long Advance() => Interlocked.Increment(ref _current);
}
