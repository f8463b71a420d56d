/*
 * Maps a fixed 448-byte sidecar file and accesses it through a raw pointer held until disposal.
 * CreateWriter creates or extends the file, refuses to reuse a session ID already stamped in an
 * existing header, and then initializes the header. TryOpenReader maps the file read-only and
 * returns null for a short file, an I/O or access failure, or a header that fails HeaderMatches
 * for the expected geometry and session. Writer-side calls go through EnsureWriter.
 * TryReadMetadata decodes one slot record into VCamFrameMetadata and rejects malformed or foreign
 * records. WriteToken and ReadSnapshot tie a write or read to its owner, slot and sequence.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.VCamSource.Protocol;

/// <summary>
/// Fixed-size sidecar for per-frame ownership, timing boundaries and per-slot metadata:
/// a 64-byte header followed by one 128-byte record per frame slot.
/// </summary>
public sealed unsafe partial class VCamSharedFrameMetadata : IDisposable
{
    public const int HeaderSize = 64;
    public const int RecordSize = 128;
    /// <summary>
    /// 64 + 128 * 3 = 448 bytes, one record for each VCamFrameSlot value 0..2.
    /// </summary>
    public const int TotalSize = HeaderSize + RecordSize * 3;

    public const uint Magic = 0x4D46_4356; // 'VCFM'
    public const uint Version = 1;

    /// <summary>
    /// The session GUID takes 16 bytes at header offset 16. ReadGuid and WriteGuid also use this
    /// constant as the GUID length, because both values are 16.
    /// </summary>
    private const int HeaderSessionOffset = 16;
    private const int HeaderWidthOffset = 32;
    private const int HeaderHeightOffset = 36;
    private const int HeaderStateOffset = 48;

    /// <summary>
    /// This offset is inside a record, not from the file base. The record GUID takes record bytes
    /// 64..79, just before the field at 80.
    /// </summary>
    private const int RecordSessionOffset = HeaderSize;
    /// <summary>
    /// This is the only flag bit accepted. TryReadMetadata rejects a record with any other bit set.
    /// </summary>
    private const uint ProgramSpanFlag = 0x1;

    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    /// <summary>
    /// True for writers and false for readers. EnsureWriter uses it to refuse writes through a
    /// read-only mapping.
    /// </summary>
    private readonly bool _ownsMap;

    private byte* _pointer;
    private bool _pointerAcquired;
    private bool _disposed;
    private bool _cleanupComplete;

    /// <summary>
    /// Tracks at most one in-progress write. AbortWrite resets both fields.
    /// </summary>
    private bool _writeActive;
    private WriteToken _activeWrite;

    private VCamSharedFrameMetadata(
        MemoryMappedFile map,
        MemoryMappedViewAccessor view,
        byte* pointer,
        bool ownsMap,
        int width,
        int height,
        Guid sessionId)
    {
        _map = map;
        _view = view;
        _pointer = pointer;
        _pointerAcquired = true;
        _ownsMap = ownsMap;
        Width = width;
        Height = height;
        SessionId = sessionId;
    }

    public int Width { get; }
    public int Height { get; }
    public Guid SessionId { get; }

    /// <summary>
    /// Turns false after disposal without touching the mapping.
    /// </summary>
    public bool IsSessionCurrent => !_disposed && HeaderMatches();

    public static VCamSharedFrameMetadata CreateWriter(
        int width,
        int height,
        Guid sessionId,
        string filePath)
    {
        ValidateConfiguration(width, height, sessionId, filePath);

        string? directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using FileStream stream = new(
            filePath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.ReadWrite);

        // The file only ever grows. A larger existing file keeps its length, and the view still
        // covers only the first TotalSize bytes.
        if (stream.Length < TotalSize)
        {
            stream.SetLength(TotalSize);
        }

        if (OperatingSystem.IsWindows())
        {
            FileAclHelper.GrantReadAccess(filePath);
        }

        MemoryMappedFile? map = null;
        MemoryMappedViewAccessor? view = null;
        var pointerAcquired = false;
        try
        {
            // With leaveOpen: true, the using declaration, not the map, closes the stream.
            map = MemoryMappedFile.CreateFromFile(
                stream,
                null,
                0,
                MemoryMappedFileAccess.ReadWrite,
                HandleInheritability.None,
                leaveOpen: true);

            view = map.CreateViewAccessor(0, TotalSize, MemoryMappedFileAccess.ReadWrite);

            byte* pointer = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            pointerAcquired = true;

            // If a valid header already carries the same session ID, creation throws. A restarted
            // producer must therefore pick a new GUID, and this check runs before InitializeHeader
            // overwrites the header.
            if (*(uint*)pointer == Magic &&
                ReadGuid(pointer + HeaderSessionOffset) == sessionId)
            {
                throw new ArgumentException(
                    "A restarted sidecar requires a new producer session ID.",
                    nameof(sessionId));
            }

            var metadata = new VCamSharedFrameMetadata(
                map,
                view,
                pointer,
                ownsMap: true,
                width,
                height,
                sessionId);

            metadata.InitializeHeader();

            // Nulling the locals hands ownership to the new instance. On any exception, including
            // the session-reuse one, the finally block releases the pointer and disposes the view
            // and map.
            map = null;
            view = null;
            return metadata;
        }
        finally
        {
            if (view is not null)
            {
                if (pointerAcquired)
                {
                    view.SafeMemoryMappedViewHandle.ReleasePointer();
                }

                view.Dispose();
            }

            map?.Dispose();
        }
    }

    public static VCamSharedFrameMetadata? TryOpenReader(
        int expectedWidth,
        int expectedHeight,
        Guid expectedSessionId,
        string filePath)
    {
        ValidateConfiguration(expectedWidth, expectedHeight, expectedSessionId, filePath);

        MemoryMappedFile? map = null;
        MemoryMappedViewAccessor? view = null;
        var pointerAcquired = false;

        try
        {
            using FileStream stream = new(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);

            // A short file yields null rather than a view past the end of the file.
            if (stream.Length < TotalSize)
            {
                return null;
            }

            map = MemoryMappedFile.CreateFromFile(
                stream,
                null,
                0,
                MemoryMappedFileAccess.Read,
                HandleInheritability.None,
                leaveOpen: true);

            view = map.CreateViewAccessor(0, TotalSize, MemoryMappedFileAccess.Read);

            byte* pointer = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            pointerAcquired = true;

            // The instance is built first so HeaderMatches can compare against the expected width,
            // height and session. On a mismatch the locals stay set, so the finally block releases
            // them.
            var metadata = new VCamSharedFrameMetadata(
                map,
                view,
                pointer,
                ownsMap: false,
                expectedWidth,
                expectedHeight,
                expectedSessionId);

            if (!metadata.HeaderMatches())
            {
                return null;
            }

            map = null;
            view = null;
            return metadata;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            if (view is not null)
            {
                if (pointerAcquired)
                {
                    view.SafeMemoryMappedViewHandle.ReleasePointer();
                }

                view.Dispose();
            }

            map?.Dispose();
        }
    }

    public void AbortWrite(WriteToken token)
    {
        // The token is checked before the active write is cleared. The shared memory is left
        // unchanged.
        ValidateWriteToken(token);

        _writeActive = false;
        _activeWrite = default;
    }

    /// <summary>
    /// Checks run in order: writer state, then the metadata's own Validate, then that the metadata
    /// carries this instance's session.
    /// </summary>
    internal void ValidateMetadata(VCamFrameMetadata metadata)
    {
        EnsureWriter();
        metadata.Validate();
        if (metadata.SessionId != SessionId)
        {
            throw new ArgumentException(
                "Frame metadata belongs to another producer session.",
                nameof(metadata));
        }
    }

    private bool TryReadMetadata(byte* record, out VCamFrameMetadata metadata)
    {
        metadata = default;
        uint flags = *(uint*)(record + 88);
        // Example: flags 0x3 gives 0x3 & ~0x1 = 0x2, which is non-zero, so the record is rejected.
        if ((flags & ~ProgramSpanFlag) != 0)
        {
            return false;
        }

        try
        {
            VCamProgramFrameSpan? span = null;
            if ((flags & ProgramSpanFlag) != 0)
            {
                // The span fields are a long at 32, ints at 40 and 44, and longs at 48 and 56.
                span = new VCamProgramFrameSpan(
                    *(long*)(record + 32),
                    *(int*)(record + 40),
                    *(int*)(record + 44),
                    *(long*)(record + 48),
                    *(long*)(record + 56));
            }
            else if (*(long*)(record + 32) != 0 ||
                     *(long*)(record + 40) != 0 ||
                     *(long*)(record + 48) != 0 ||
                     *(long*)(record + 56) != 0)
            {
                return false;
            }

            // Constructor validation rejects incoherent publisher metadata.
            metadata = new VCamFrameMetadata(
                ReadGuid(record + RecordSessionOffset),
                (ulong)*(long*)(record + 8),
                *(long*)(record + 16),
                *(long*)(record + 24),
                (ulong)*(long*)(record + 80),
                span);
            // A record that decodes but belongs to another session returns false, but the out
            // value stays populated.
            return metadata.SessionId == SessionId;
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException)
        {
            return false;
        }
    }

    private void EnsureWriter()
    {
        // Disposal is checked first, then the read-only mapping, then session ownership.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_ownsMap)
        {
            throw new InvalidOperationException("The metadata mapping is read-only.");
        }

        if (!HeaderMatches())
        {
            throw new InvalidOperationException("The producer session no longer owns this sidecar.");
        }
    }

    private byte* GetRecord(VCamFrameSlot slot)
    {
        // The unsigned cast turns negative values into large numbers, so only 0..2 pass.
        // BgraGpuCopy equals Gpu and maps to the same record. Example: slot 1 gives 64 + 128 =
        // 192.
        if ((uint)slot > (uint)VCamFrameSlot.Gpu)
        {
            throw new ArgumentOutOfRangeException(nameof(slot));
        }

        return _pointer + HeaderSize + (int)slot * RecordSize;
    }

    private static void ValidateConfiguration(
        int width,
        int height,
        Guid sessionId,
        string filePath)
    {
        // Example: 641 fails the odd-bit test and 8194 fails the range check, while 640 passes.
        if (width is <= 0 or > 8192 || (width & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "Packed NV12 width must be positive, even and at most 8192.");
        }

        if (height is <= 0 or > 8192 || (height & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(height),
                "Packed NV12 height must be positive, even and at most 8192.");
        }

        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException(
                "A producer session identity is required.",
                nameof(sessionId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
    }

    private static Guid ReadGuid(byte* pointer)
    {
        // Reads 16 bytes in Guid's own byte layout, the same layout that WriteGuid's TryWriteBytes
        // produces.
        return new Guid(new ReadOnlySpan<byte>(pointer, HeaderSessionOffset));
    }

    private static void WriteGuid(byte* pointer, Guid value)
    {
        // The span is exactly 16 bytes, so the GUID always fits and the ignored return value is
        // true.
        value.TryWriteBytes(new Span<byte>(pointer, HeaderSessionOffset));
    }

    /// <summary>
    /// Its constructor is internal, so outside this assembly only default tokens can be created.
    /// Record equality compares Owner, Slot and Sequence.
    /// </summary>
    public readonly record struct WriteToken
    {
        internal WriteToken(
            VCamSharedFrameMetadata owner,
            VCamFrameSlot slot,
            long sequence)
        {
            Owner = owner;
            Slot = slot;
            Sequence = sequence;
        }

        internal VCamSharedFrameMetadata Owner { get; }
        internal long Sequence { get; }
        public VCamFrameSlot Slot { get; }
    }

    /// <summary>
    /// Pairs a decoded record with its owner, slot and sequence. The internal constructor limits
    /// creation to this assembly.
    /// </summary>
    public readonly record struct ReadSnapshot
    {
        internal ReadSnapshot(
            VCamSharedFrameMetadata owner,
            VCamFrameSlot slot,
            long sequence,
            VCamFrameMetadata metadata)
        {
            Owner = owner;
            Slot = slot;
            Sequence = sequence;
            Metadata = metadata;
        }

        internal VCamSharedFrameMetadata Owner { get; }
        internal long Sequence { get; }
        public VCamFrameSlot Slot { get; }
        public VCamFrameMetadata Metadata { get; }
    }
}
