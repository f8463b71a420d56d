namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Captures how a render consumer will finish one claimed Program timestamp.
/// </summary>
internal delegate bool ProgramFrameFinisher(
    ProgramFrameReservation reservation,
    ReadOnlySpan<byte> bytes,
    in ProgramFrameSpan span);

/// <summary>
/// Mutable struct: copying it duplicates the state, so use the original instance or a ref to it.
/// </summary>
public struct ProgramFrameReservation : IDisposable
{
    /// <summary>
    /// _state is 1 while reserved and unsettled, 2 once consumed, and 0 once disposed.
    /// </summary>
    private readonly ProgramFrameFinisher? _finisher;
    private byte _state;

    internal ProgramFrameReservation(
        long captureTimestampNs,
        long durabilityToken,
        ProgramFrameFinisher? finisher)
    {
        CaptureTimestampNs = captureTimestampNs;
        DurabilityToken = durabilityToken;
        _finisher = finisher;
        // A negative timestamp means no claim was made, so the reservation starts already settled
        // in state 2 and Dispose does nothing.
        _state = IsReserved ? (byte)1 : (byte)2;
    }

    public long CaptureTimestampNs { get; }
    internal long DurabilityToken { get; }

    /// <summary>
    /// True while a missed frame still owns this tick. Disposing an unconsumed
    /// reservation drives the owner down the same retry/drop path explicitly.
    /// </summary>
    public bool IsReserved => CaptureTimestampNs >= 0;

    /// <summary>
    /// True once a frame consumer has validly completed the claimed tick. The
    /// caller may then dispose the reservation and know no missed-frame path ran.
    /// </summary>
    public bool IsConsumed => _state == 2;

    /// <summary>
    /// Complete the exact claimed tick with a CPU NV12 image. Returns false when
    /// the reservation is unavailable, already settled/consumed, the scene-owned
    /// render validation rejects the wrong span or bytes, the encoder cannot own
    /// the submission, or the consumer lacks tick authority; any failure keeps
    /// the reservation for
    /// retry/disposal. Success also sets IsConsumed immediately.
    /// </summary>
    public bool TryFinish(ReadOnlySpan<byte> nv12Data, in ProgramFrameSpan span)
    {
        // A null finisher makes the reservation impossible to finish, so TryFinish always returns
        // false for it.
        if (!IsReserved || _state != 1 || _finisher is null)
            return false;

        // this is passed by value, so the finisher sees a copy whose state is still 1.
        var finished = _finisher(this, nv12Data, span);
        // On failure the state stays 1, so the caller may retry or dispose.
        if (finished)
            _state = 2;
        return finished;
    }

    /// <summary>Return an unconsumed reservation to the runtime's miss policy.</summary>
    public void Dispose()
    {
        // The exchange allows only one dispose to run the miss path; an empty span with a default
        // span signals that the tick was missed.
        if (Interlocked.Exchange(ref _state, 0) == 1)
            _finisher?.Invoke(this, ReadOnlySpan<byte>.Empty, default);
    }
}
