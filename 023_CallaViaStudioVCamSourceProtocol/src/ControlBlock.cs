/*
 * Defines the fixed 128-byte shared-memory control block for a frame stream, a size-capped text
 * log that several processes can append to, and a checked run of frame slots at a rational frame
 * rate. The control block stores a session Guid as two little-endian 64-bit words and reports it
 * only when Version and FrameMetadataFlags say it is present. The log serializes writers with an
 * in-process lock and a held .lock file, moves the main file into .old when a write would pass the
 * cap, and counts failed writes for the next successful line.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.VCamSource.Protocol;

/// <summary>
/// Shared memory control block.
/// Fixed at 128 bytes total.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 128)]
public struct VCamControlBlock
{
    /// <summary>
    /// Fields sit in declaration order with 8-byte fields naturally aligned, ending at byte 104 and
    /// leaving the rest of the 128 bytes unused.
    /// </summary>
    public uint Magic;
    public uint Version;
    public uint State;
    public uint Width;               // Frame width
    public uint Height;              // Frame height
    public uint Fps;                 // Frame rate
    public uint Format;
    public uint HandleKind;
    public ulong SharedHandle;
    public uint OwnerPid;
    public uint _reserved1;

    // Frame metadata
    public ulong FrameCounter;
    public long PtsNs;
    public uint AdapterLuidLow;
    public int AdapterLuidHigh;
    public uint GpuCapability;
    public uint FrameMetadataFlags;
    public ulong FrameMetadataSessionLow;
    public ulong FrameMetadataSessionHigh;
    public ulong GpuPublicationGeneration;

    /// <summary>
    /// Checks only the magic constant and a minimum version of 2; later fields such as the session
    /// pair need their own version test.
    /// </summary>
    public readonly bool IsValid => Magic == 0x43564C56 && Version >= 2;

    public void SetFrameMetadataSession(Guid sessionId)
    {
        // Empty is rejected because TryGetFrameMetadataSession treats an empty result as absent.
        // Only the two session words are written here; a reader sees them only after the caller
        // sets FrameMetadataFlags to 1 and Version to at least 4.
        if (sessionId == Guid.Empty)
            throw new ArgumentException("A frame metadata session must be nonempty.", nameof(sessionId));
        Span<byte> bytes = stackalloc byte[16];
        if (!sessionId.TryWriteBytes(bytes))
            throw new InvalidOperationException("The frame metadata session could not be serialized.");
        // Bytes 0-7 become the low word and bytes 8-15 the high word, both little-endian, so the
        // split does not depend on host byte order.
        FrameMetadataSessionLow = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        FrameMetadataSessionHigh = BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]);
    }

    public readonly bool TryGetFrameMetadataSession(out Guid sessionId)
    {
        sessionId = Guid.Empty;
        if (!IsValid || Version < 4 || FrameMetadataFlags != 1) return false;
        Span<byte> bytes = stackalloc byte[16];
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, FrameMetadataSessionLow);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[8..], FrameMetadataSessionHigh);
        // Rebuilds the same 16 bytes SetFrameMetadataSession split, so a Guid round-trips
        // unchanged.
        sessionId = new Guid(bytes);
        return sessionId != Guid.Empty;
    }
}

internal sealed class VCamFileLog
{
    private readonly string _path;
    private readonly Lock _gate = new();
    private readonly long _maximumBytes;
    /// <summary>
    /// Count of failed writes since the last success, shown as a prefix on the next line that is
    /// written.
    /// </summary>
    private int _missedWrites;

    public VCamFileLog(string path, long maximumBytes = 5_000_000)
    {
        _path = path;
        if (maximumBytes < 1024) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        _maximumBytes = maximumBytes;
    }

    /// <summary>
    /// Checks the log, .old and .lock files in turn and adds the LocalService writer rule where it
    /// is missing. Returns false on non-Windows hosts, when a grant is refused, or on any
    /// exception, which is traced.
    /// </summary>
    internal bool PrepareServiceAccess()
    {
        try
        {
            VCamLogFiles.EnsureDirectory(_path);
            foreach (string path in new[] { _path, _path + ".old", _path + ".lock" })
            {
                if (!OperatingSystem.IsWindows()) return false;
                using FileStream inspect = VCamLogFiles.Open(
                    path, FileAccess.Read, FileShare.ReadWrite, create: false);
                if (FileAclHelper.HasLogWriterAccess(inspect)) continue;
                using FileStream grant = VCamLogFiles.Open(
                    path, FileAccess.Read, FileShare.ReadWrite, create: true);
                if (!FileAclHelper.GrantLogWriterAccess(grant)) return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"VCam log access preparation failed: {ex}");
            return false;
        }
    }

    internal bool TryWrite(string message)
    {
        try
        {
            using (_gate.EnterScope())
            {
                VCamLogFiles.EnsureDirectory(_path);
                using FileStream _ = VCamLogFiles.Open(
                    _path + ".lock", FileAccess.ReadWrite, FileShare.None, create: false);
                using FileStream file = VCamLogFiles.Open(
                    _path, FileAccess.ReadWrite, FileShare.Read, create: false);
                // With the default cap, 5,000,000 / 8 = 625,000, so the limit is 16,384
                // characters; at the 1024 minimum it is 128.
                int limit = (int)Math.Min(16 * 1024, _maximumBytes / 8);
                string bounded = message.Length > limit
                    ? message[..limit] + " [truncated]"
                    : message;
                // Escaping CR and LF keeps each message on one line, which the newline skip during
                // rotation relies on.
                bounded = bounded.Replace("\r", "\\r").Replace("\n", "\\n");
                int missed = Volatile.Read(ref _missedWrites);
                string line = DateTime.UtcNow.ToString("O") +
                    $" [P{Environment.ProcessId}/T{Environment.CurrentManagedThreadId}] " +
                    (missed > 0 ? $"[missedLogWrites={missed}] " : "") +
                    bounded + Environment.NewLine;
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line);
                if (file.Length > 0 && file.Length + bytes.Length > _maximumBytes)
                {
                    using FileStream archive = VCamLogFiles.Open(_path + ".old",
                        FileAccess.ReadWrite, FileShare.Read, create: false);
                    archive.SetLength(0);
                    // In that example Length - cap is negative, so copying starts at 0; from a
                    // later offset the loop skips to the next newline so .old starts on a whole
                    // line.
                    file.Position = Math.Max(0, file.Length - _maximumBytes);
                    if (file.Position > 0)
                        while (file.Position < file.Length && file.ReadByte() is not ('\n' or -1)) { }
                    file.CopyTo(archive);
                    archive.Flush();
                    file.SetLength(0);
                }
                file.Seek(0, SeekOrigin.End);
                file.Write(bytes);
                file.Flush();
                Interlocked.Exchange(ref _missedWrites, 0);
                return true;
            }
        }
        catch (Exception ex)
        {
            // Only the first failure in a run is traced; the count keeps growing until a write
            // succeeds.
            if (Interlocked.Increment(ref _missedWrites) == 1)
                System.Diagnostics.Trace.TraceWarning($"VCam file logging unavailable; later writes will retry: {ex}");
            return false;
        }
    }
}

/// <summary>
/// Slot n is stamped at EpochTimestampNs + n * 1e9 * RateDenominator / RateNumerator nanoseconds,
/// using integer division.
/// </summary>
public readonly record struct VCamProgramFrameSpan
{
    public VCamProgramFrameSpan(
        long epochTimestampNs,
        int rateNumerator,
        int rateDenominator,
        long firstSlot,
        long slotCount)
    {
        EpochTimestampNs = epochTimestampNs;
        RateNumerator = rateNumerator;
        RateDenominator = rateDenominator;
        FirstSlot = firstSlot;
        SlotCount = slotCount;
        Validate();
    }

    public long EpochTimestampNs { get; }
    public int RateNumerator { get; }
    public int RateDenominator { get; }
    public long FirstSlot { get; }
    public long SlotCount { get; }

    internal void Validate()
    {
        ArgumentOutOfRangeException.ThrowIfNegative(EpochTimestampNs);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(RateNumerator);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(RateDenominator);
        ArgumentOutOfRangeException.ThrowIfNegative(FirstSlot);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(SlotCount);
        long nextSlot = checked(FirstSlot + SlotCount);
        long firstTimestamp = TimestampNs(FirstSlot);
        // Integer division can give two slots the same nanosecond. At 30/1, one slot spans
        // 33,333,333 ns and passes; at 2,000,000,000/1, one slot spans 1e9 / 2e9 = 0 ns and is
        // rejected.
        if (TimestampNs(nextSlot) <= firstTimestamp)
            throw new ArgumentOutOfRangeException(nameof(SlotCount),
                "A program span must cover at least one nanosecond.");
    }

    private long TimestampNs(long slot)
    {
        // Multiplies before dividing to keep fractional durations: slot 3 at 30000/1001 is 3e9 *
        // 1001 / 30000 = 100,100,000 ns. Overflow throws instead of wrapping.
        return checked(EpochTimestampNs +
            (checked(slot * 1_000_000_000) * RateDenominator) / RateNumerator);
    }
}
