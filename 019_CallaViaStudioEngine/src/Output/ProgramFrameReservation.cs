/*
 * Lets a producer take a packed-frame destination from a sink, fill it, and then commit or cancel
 * it exactly once, keyed by a token the owner issues. The owner interface supplies destination
 * lookup, commit and cancel, and the reservation struct pairs that owner with its token. The slot
 * struct holds at most one active reservation per output, rents its CPU buffer lazily and issues a
 * fresh token on every open so stale tokens stop matching. The extension helpers check geometry,
 * reserve, copy and commit, and cancel the reservation whenever the copy or the encode throws.
 */
namespace CallaVia.Studio.Engine.Output;

/// <summary>A generation-checked packed-frame destination owned by an immediate sink.</summary>
public interface IProgramFrameReservationOwner
{
    /// <summary>A pooled reservation is readable only after immutable submission.</summary>
    bool SharesProgramFrames => false;

    /// <summary>Returns the exact destination for an active reservation.</summary>
    Span<byte> GetReservedProgramFrameDestination(long token);

    /// <summary>Publishes a completed destination exactly once.</summary>
    bool CommitReservedProgramFrame(long token);

    /// <summary>Releases an uncommitted destination exactly once.</summary>
    void CancelReservedProgramFrame(long token);

    /// <summary>Publishes an immutable CPU carrier after one copy into its exact reservation.</summary>
    bool CommitSharedProgramFrame(long token, ProgramFrameLease frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var destination = GetReservedProgramFrameDestination(token);
        // Sizes must match exactly, so a lease can neither partly fill nor overrun the
        // destination; the copy finishes before the commit publishes the frame.
        if (frame.Length != destination.Length)
            throw new ArgumentException("The shared frame does not match the reserved packed frame size.", nameof(frame));
        frame.Pixels.CopyTo(destination);
        return CommitReservedProgramFrame(token);
    }
}

/// <summary>
/// Owns a caller-filled packed frame payload until exactly one commit or cancellation.
/// </summary>
public readonly struct ProgramFrameReservation : IEquatable<ProgramFrameReservation>
{
    /// <summary>
    /// A default instance has a null owner: IsValid is false, Commit and CommitShared return false,
    /// Cancel does nothing and Destination throws.
    /// </summary>
    private readonly IProgramFrameReservationOwner? _owner;
    private readonly long _token;

    /// <summary>Creates a reservation from the sink that allocated the destination.</summary>
    public ProgramFrameReservation(IProgramFrameReservationOwner owner, long token)
    {
        // Only this constructor can set an owner, so a null owner always means a default or
        // rejected reservation.
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _token = token;
    }

    /// <summary>Gets a value indicating whether the reservation names an allocated destination.</summary>
    public bool IsValid => _owner is not null;

    /// <summary>
    /// Gets this reservation's exact unpadded packed-frame destination.
    /// </summary>
    public Span<byte> Destination => (_owner ?? throw new InvalidOperationException("A rejected program interval has no destination.")).GetReservedProgramFrameDestination(_token);

    internal IProgramFrameReservationOwner? Owner => _owner;
    internal long Token => _token;

    /// <summary>Indicates that sampled outputs may retain an immutable CPU carrier.</summary>
    public bool SharesFrames => _owner?.SharesProgramFrames ?? false;

    /// <summary>Publishes the completed destination exactly once.</summary>
    public bool Commit()
    {
        // A rejected interval reports false instead of throwing, so callers can treat "not
        // admitted" as an ordinary result.
        if (_owner is null) return false;
        // If the owner's commit throws, the destination is cancelled before the original exception
        // is rethrown, so a failed commit does not keep the slot occupied.
        try { return _owner.CommitReservedProgramFrame(_token); }
        catch (Exception exception) { SettleAfterFailedCommit(exception); throw; }
    }

    /// <summary>Publishes a completed immutable carrier through this exact reservation.</summary>
    public bool CommitShared(ProgramFrameLease frame)
    {
        if (_owner is null) return false;
        try { return _owner.CommitSharedProgramFrame(_token, frame); }
        catch (Exception exception) { SettleAfterFailedCommit(exception); throw; }
    }

    /// <summary>Releases the uncommitted destination exactly once.</summary>
    public void Cancel() => _owner?.CancelReservedProgramFrame(_token);

    /// <summary>
    /// If the cancel also throws, both failures are wrapped in one AggregateException; otherwise
    /// the original commit exception continues to propagate.
    /// </summary>
    private void SettleAfterFailedCommit(Exception commitFailure)
    {
        try { _owner!.CancelReservedProgramFrame(_token); }
        catch (Exception cancelFailure)
        {
            throw new AggregateException("A failed program-frame commit could not release its reservation.", commitFailure, cancelFailure);
        }
    }

    /// <inheritdoc />
    public bool Equals(ProgramFrameReservation other) => ReferenceEquals(_owner, other._owner) && _token == other._token;
    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is ProgramFrameReservation other && Equals(other);
    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(_owner, _token);
    /// <summary>Returns whether two reservations identify the same allocated destination.</summary>
    public static bool operator ==(ProgramFrameReservation left, ProgramFrameReservation right) => left.Equals(right);
    /// <summary>Returns whether two reservations differ.</summary>
    public static bool operator !=(ProgramFrameReservation left, ProgramFrameReservation right) => !left.Equals(right);
}

/// <summary>
/// Tracks the single outstanding reservation of one output. As a mutable struct, its changes apply
/// only to the stored instance and not to copies of it.
/// </summary>
internal struct ProgramFrameReservationSlot
{
    /// <summary>
    /// The counter is kept across Close, so each Open hands out a token different from the one just
    /// closed.
    /// </summary>
    private long _token;
    /// <summary>
    /// A null pool marks either an inactive slot or a native reservation that has no CPU buffer.
    /// </summary>
    private System.Buffers.ArrayPool<byte>? _pool;

    internal bool IsActive { get; private set; }
    internal byte[]? Buffer { get; private set; }
    internal int Length { get; private set; }
    internal bool IsNv12 { get; private set; }
    internal long CaptureTimestampNs { get; private set; }
    internal OutputFrameSpan Presentation { get; private set; }
    internal object? Epoch { get; private set; }
    internal object? ProducerEpoch { get; private set; }
    internal readonly bool IsNative => IsActive && _pool is null;

    internal long Open(
        System.Buffers.ArrayPool<byte> pool, int length, bool isNv12, long captureTimestampNs,
        OutputFrameSpan presentation, object epoch)
    {
        // CPU reservations need a pool and a positive length, because Destination later rents
        // exactly Length bytes.
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        return OpenCore(pool, length, isNv12, captureTimestampNs, presentation, epoch, null);
    }

    internal long OpenNative(
        long captureTimestampNs, OutputFrameSpan presentation,
        object epoch, object producerEpoch)
    {
        // Only native reservations carry a producer epoch, so it is required here and passed as
        // null on the CPU path.
        ArgumentNullException.ThrowIfNull(producerEpoch);
        return OpenCore(null, 0, true, captureTimestampNs, presentation, epoch, producerEpoch);
    }

    private long OpenCore(
        System.Buffers.ArrayPool<byte>? pool, int length, bool isNv12, long captureTimestampNs,
        OutputFrameSpan presentation, object epoch, object? producerEpoch)
    {
        // Opening while a reservation is active throws instead of replacing it, so an unfinished
        // destination is never silently lost.
        if (IsActive) throw new InvalidOperationException("A program output admits one outstanding reservation at a time.");
        ArgumentNullException.ThrowIfNull(epoch);
        IsActive = true;
        _pool = pool; Buffer = null; Length = length; IsNv12 = isNv12;
        CaptureTimestampNs = captureTimestampNs; Presentation = presentation;
        Epoch = epoch; ProducerEpoch = producerEpoch;
        // The first open yields 1 because the field starts at 0. After long.MaxValue the token
        // wraps to 1, so 0 and negative values are never issued.
        _token = _token == long.MaxValue ? 1 : _token + 1;
        return _token;
    }

    internal readonly bool Matches(long token) => IsActive && token == _token;
    internal Span<byte> Destination(long token)
    {
        if (!Matches(token))
            throw new InvalidOperationException("The program reservation was already committed or cancelled.");
        if (_pool is null) throw new InvalidOperationException("A native program reservation has no CPU destination.");
        // The buffer is rented on the first call and reused on later calls. A rented array can be
        // longer than requested, so the span is cut to Length.
        return (Buffer ??= _pool.Rent(Length)).AsSpan(0, Length);
    }

    internal byte[] Close()
    {
        if (!IsActive) throw new InvalidOperationException("No program reservation is active.");
        // The array is null when no destination was ever requested or the reservation is native.
        // The slot keeps no reference to it after closing.
        var rented = Buffer!;
        IsActive = false;
        Buffer = null;
        _pool = null;
        Epoch = null;
        ProducerEpoch = null;
        return rented;
    }
}

internal static class ProgramFrameReservationExtensions
{
    internal static bool CommitCopy(this ProgramFrameReservation reservation, ReadOnlySpan<byte> pixels)
    {
        // An invalid reservation returns false without touching the pixels.
        if (!reservation.IsValid) return false;
        try
        {
            var destination = reservation.Destination;
            if (pixels.Length != destination.Length)
                throw new ArgumentException("The pixels do not match the reserved packed frame size.", nameof(pixels));
            // A size mismatch or a failed copy cancels the reservation before rethrowing. Failures
            // inside the commit are settled by Commit itself.
            pixels.CopyTo(destination);
        }
        catch
        {
            reservation.Cancel();
            throw;
        }

        return reservation.Commit();
    }

    internal static bool TryEncodeProgramNv12Frame(
        this IProgramFrameNv12Encoder encoder,
        ReadOnlySpan<byte> nv12Data, int width, int height, long captureTimestampNs, ProgramFrameSpan programSpan)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        // Geometry is checked before reserving, so malformed input never takes a reservation.
        ValidatePackedNv12(nv12Data.Length, width, height);
        return CommitCopy(encoder.TryReserveProgramNv12Frame(width, height, captureTimestampNs, programSpan), nv12Data);
    }

    internal static bool TryEncodeProgramFrame(
        this IProgramFrameCpuEncoder encoder,
        ReadOnlySpan<byte> bgraData, int width, int height, int stride, long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        // The multiplications run in long to avoid int overflow. For example, width 1920 needs
        // stride 7680, and 1080 rows need exactly 8,294,400 bytes.
        if (width <= 0 || height <= 0 || stride != width * 4L || bgraData.Length != stride * (long)height)
            throw new ArgumentException("Program frames must contain tightly packed BGRA pixels of the stated geometry.");
        return CommitCopy(encoder.TryReserveProgramFrame(width, height, stride, captureTimestampNs, programSpan), bgraData);
    }

    internal static bool TryConsumeProgramNv12Frame(
        this IProgramFrameNv12Consumer consumer,
        ReadOnlySpan<byte> nv12Data, int width, int height, long captureTimestampNs,
        ProgramFrameSpan span)
    {
        ArgumentNullException.ThrowIfNull(consumer);
        ValidatePackedNv12(nv12Data.Length, width, height);
        return CommitCopy(consumer.TryReserveProgramNv12Frame(width, height, captureTimestampNs, span), nv12Data);
    }

    internal static bool TryEncodeProgramFrame(
        this IProgramFrameGpuInput input,
        SkiaSharp.SKImage source, long captureTimestampNs, ProgramFrameSpan programSpan)
    {
        ArgumentNullException.ThrowIfNull(input);
        var reservation = input.TryReserveProgramFrame(captureTimestampNs, programSpan);
        // The && stops an invalid reservation from reaching the encoder, so the method returns
        // false without encoding.
        return reservation.IsValid && EncodeReserved(input, source, reservation);
    }

    internal static bool EncodeReserved(
        IProgramFrameGpuInput input,
        SkiaSharp.SKImage source, ProgramFrameReservation reservation)
    {
        // If the GPU encode throws, the reservation is cancelled so the slot can be opened again.
        try { return input.TryEncodeProgramFrame(source, reservation); }
        catch { reservation.Cancel(); throw; }
    }

    internal static int PackedNv12Bytes(int width, int height)
    {
        // NV12 stores a full-size luma plane plus an interleaved chroma plane of half its size, so
        // it takes width*height*3/2 bytes. For example, 1920x1080 gives 3,110,400 bytes. The
        // product is computed in long before the int range check.
        var bytes = (long)width * height / 2 * 3;
        if (width <= 0 || height <= 0 || ((width | height) & 1) != 0 || bytes > int.MaxValue)
            throw new ArgumentException("Packed NV12 requires positive, even dimensions of an addressable frame.");
        return (int)bytes;
    }

    private static void ValidatePackedNv12(int length, int width, int height)
    {
        // Only an exact length passes, so padded or truncated NV12 buffers are rejected.
        if (length != PackedNv12Bytes(width, height))
            throw new ArgumentException("Program frames must contain tightly packed NV12 pixels of the stated even geometry.");
    }
}
