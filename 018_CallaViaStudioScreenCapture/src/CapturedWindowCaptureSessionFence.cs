namespace CallaVia.Studio.ScreenCapture;

// Monotonic, lock-free session identity.
internal sealed class CapturedWindowCaptureSessionFence
{
    private readonly Action? _beforeLossClaim;
    private readonly Action? _beforeCallbackAdmission;
    private readonly Action? _afterCallbackAdmission;
    private long _nextEpoch;
    private CapturedWindowCaptureSessionToken? _current;

    public CapturedWindowCaptureSessionFence()
    {
    }

    internal CapturedWindowCaptureSessionFence(
        Action beforeLossClaim,
        Action? beforeCallbackAdmission = null,
        Action? afterCallbackAdmission = null)
    {
        ArgumentNullException.ThrowIfNull(beforeLossClaim);
        _beforeLossClaim = beforeLossClaim;
        _beforeCallbackAdmission = beforeCallbackAdmission;
        _afterCallbackAdmission = afterCallbackAdmission;
    }

    public CapturedWindowCaptureSessionToken BeginSession()
    {
        // Epochs only increase; the previous current token has its admission closed so its
        // in-flight callbacks can drain.
        var candidate = new CapturedWindowCaptureSessionToken(Interlocked.Increment(ref _nextEpoch));
        Interlocked.Exchange(ref _current, candidate)?.CloseCallbackAdmission();
        return candidate;
    }

    /// <summary>
    /// Checks currency before and after entering, so a callback that slips in during a session
    /// switch is undone.
    /// </summary>
    internal bool TryEnterCallback(CapturedWindowCaptureSessionToken token)
    {
        if (!IsCurrent(token))
        {
            return false;
        }

        _beforeCallbackAdmission?.Invoke();
        if (!token.TryEnterCallback())
        {
            return false;
        }

        _afterCallbackAdmission?.Invoke();

        // If the token stopped being current while entering, the admitted
        // callback is released again and the work is rejected.
        if (IsCurrent(token))
        {
            return true;
        }

        // Balances the count taken above; if the token was already closed, this exit may be the
        // one that completes its drain.
        token.ExitCallback();
        return false;
    }

    public bool IsCurrent(CapturedWindowCaptureSessionToken? token)
        => token is not null && ReferenceEquals(Volatile.Read(ref _current), token);

    public bool IsLossClaimed(CapturedWindowCaptureSessionToken? token)
        => IsCurrent(token) && token!.IsLossClaimed;

    public bool CanAdmitNewInput(CapturedWindowCaptureSessionToken? token)
        => IsCurrent(token) && !token!.IsLossClaimed;

    public bool TryClaimLoss(CapturedWindowCaptureSessionToken? token)
    {
        if (!IsCurrent(token))
        {
            return false;
        }

        _beforeLossClaim?.Invoke();
        // Repeat after the boundary so an expiry/delete callback cannot consume
        // a winner becoming current while it races the acquisition.
        return token!.TryClaimLoss() && IsCurrent(token);
    }

    // Retirement is identity-only. Unlike restart, it never advances the epoch counter.
    public bool Retire(CapturedWindowCaptureSessionToken? token)
    {
        if (token is null)
        {
            return false;
        }

        // Closes admission even if the token is no longer current, so a stale token still drains.
        token.CloseCallbackAdmission();
        // Only clears the slot when this token still owns it; a newer session is left untouched.
        return Interlocked.CompareExchange(ref _current, null, token) == token;
    }
}
