/*
 * Tracks one session generation's callback count and admission state in a single long, so
 * entering, exiting and closing each need only one atomic update. CallbacksDrained completes once
 * admission is closed and no admitted callback remains.
 */
namespace CallaVia.Studio.ScreenCapture;

// One immutable generation. Current rejection is implemented by the fence's
// current-token slot, never by mutating a prior token's identity.
internal sealed class CapturedWindowCaptureSessionToken
{
    // Callback admission is a separate overflow-safe bit, not a value that can
    // wrap into the active-callback count at long.MaxValue.
    private const long Closed = long.MinValue;
    private int _lossClaimed;
    /// <summary>
    /// The low bits count active callbacks and the sign bit marks admission closed. For example,
    /// two active callbacks read 2, closing makes long.MinValue + 2, and two exits bring it to
    /// long.MinValue, which completes the drain.
    /// </summary>
    private long _callbacks;
    private readonly TaskCompletionSource _callbacksDrained = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public CapturedWindowCaptureSessionToken(long epoch)
    {
        if (epoch <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(epoch));
        }

        Epoch = epoch;
    }

    public long Epoch { get; }
    public bool IsValid => Epoch > 0;
    public bool IsLossClaimed => Volatile.Read(ref _lossClaimed) != 0;
    internal Task CallbacksDrained => _callbacksDrained.Task;

    internal bool TryEnterCallback()
    {
        for (;;)
        {
            var current = Volatile.Read(ref _callbacks);
            // Any negative value means the sign bit is set, so admission is closed.
            if (current < 0)
            {
                return false;
            }

            if (current == long.MaxValue)
            {
                throw new InvalidOperationException("Capture callback count overflow.");
            }

            if (Interlocked.CompareExchange(
                    ref _callbacks,
                    current + 1,
                    current) == current)
            {
                return true;
            }
        }
    }

    internal void ExitCallback()
    {
        for (;;)
        {
            var current = Volatile.Read(ref _callbacks);
            // Either value means no callback is active, so an exit without a matching enter
            // throws.
            if (current == Closed || current == 0)
            {
                throw new InvalidOperationException("Capture callback ownership is unbalanced.");
            }

            var next = current - 1;
            if (Interlocked.CompareExchange(ref _callbacks, next, current) == current)
            {
                if (next == Closed)
                {
                    _callbacksDrained.TrySetResult();
                }

                return;
            }
        }
    }

    internal void CloseCallbackAdmission()
    {
        var previous = Interlocked.Or(ref _callbacks, Closed);
        // A previous value of 0 means nothing was active, and long.MinValue means already closed
        // and empty; either way the drain completes now. Otherwise the last ExitCallback completes
        // it.
        if (previous == Closed || previous == 0)
        {
            _callbacksDrained.TrySetResult();
        }
    }

    // One-shot and never dependent on current state.
    public bool TryClaimLoss()
        => Interlocked.CompareExchange(ref _lossClaimed, 1, 0) == 0;
}
