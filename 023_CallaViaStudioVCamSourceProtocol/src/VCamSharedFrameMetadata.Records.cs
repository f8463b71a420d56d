using System.Threading;

namespace CallaVia.Studio.VCamSource.Protocol;

/// <summary>
/// Header and record publication. Each record starts with a sequence that is odd while the
/// writer fills it and even once committed; readers keep a copy only when the sequence is even
/// and unchanged across the read.
/// </summary>
public sealed unsafe partial class VCamSharedFrameMetadata
{
    private const int HeaderVersionOffset = 4;
    private const uint StateLive = 1;

    public WriteToken BeginWrite(VCamFrameSlot slot)
    {
        EnsureWriter();
        if (_writeActive)
        {
            throw new InvalidOperationException("A frame metadata write is already in progress.");
        }

        byte* record = GetRecord(slot);
        long sequence = Volatile.Read(ref *(long*)record);
        // An aborted write leaves the sequence odd; the next write keeps it odd until its commit.
        long writing = (sequence & 1) == 0 ? sequence + 1 : sequence + 2;
        Volatile.Write(ref *(long*)record, writing);
        Thread.MemoryBarrier();
        _activeWrite = new WriteToken(this, slot, writing);
        _writeActive = true;
        return _activeWrite;
    }

    public void CommitWrite(WriteToken token, VCamFrameMetadata metadata)
    {
        ValidateWriteToken(token);
        ValidateMetadata(metadata);
        byte* record = GetRecord(token.Slot);
        new Span<byte>(record + 8, RecordSize - 8).Clear();
        *(long*)(record + 8) = (long)metadata.FrameCounter;
        *(long*)(record + 16) = metadata.SourceGeneration;
        *(long*)(record + 24) = metadata.TimestampNs;
        if (metadata.ProgramSpan is { } span)
        {
            *(long*)(record + 32) = span.EpochTimestampNs;
            *(int*)(record + 40) = span.RateNumerator;
            *(int*)(record + 44) = span.RateDenominator;
            *(long*)(record + 48) = span.FirstSlot;
            *(long*)(record + 56) = span.SlotCount;
            *(uint*)(record + 88) = ProgramSpanFlag;
        }

        WriteGuid(record + RecordSessionOffset, metadata.SessionId);
        *(long*)(record + 80) = (long)metadata.TransportGeneration;
        Thread.MemoryBarrier();
        Volatile.Write(ref *(long*)record, token.Sequence + 1);
        _writeActive = false;
        _activeWrite = default;
    }

    /// <summary>Reads the committed record of a slot; false while it is being written or stale.</summary>
    public bool TryRead(VCamFrameSlot slot, out ReadSnapshot snapshot)
    {
        snapshot = default;
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!HeaderMatches())
        {
            return false;
        }

        byte* record = GetRecord(slot);
        long sequence = Volatile.Read(ref *(long*)record);
        if (sequence == 0 || (sequence & 1) != 0)
        {
            return false;
        }

        Thread.MemoryBarrier();
        bool read = TryReadMetadata(record, out VCamFrameMetadata metadata);
        Thread.MemoryBarrier();
        if (!read || Volatile.Read(ref *(long*)record) != sequence || !HeaderMatches())
        {
            return false;
        }

        snapshot = new ReadSnapshot(this, slot, sequence, metadata);
        return true;
    }

    public void Dispose()
    {
        if (_cleanupComplete)
        {
            return;
        }

        _disposed = true;
        _writeActive = false;
        _activeWrite = default;
        if (_pointerAcquired)
        {
            // A writer retires only a header it still owns, never one a newer session wrote.
            if (_ownsMap && _pointer != null && HeaderMatches())
            {
                Volatile.Write(ref *(uint*)(_pointer + HeaderStateOffset), 0u);
            }

            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            _pointerAcquired = false;
        }

        _pointer = null;
        _view.Dispose();
        _map.Dispose();
        _cleanupComplete = true;
    }

    private void InitializeHeader()
    {
        // Readers stop matching while the header changes; records of the old session are cleared.
        Volatile.Write(ref *(uint*)(_pointer + HeaderStateOffset), 0u);
        Thread.MemoryBarrier();
        new Span<byte>(_pointer, TotalSize).Clear();
        *(uint*)_pointer = Magic;
        *(uint*)(_pointer + HeaderVersionOffset) = Version;
        WriteGuid(_pointer + HeaderSessionOffset, SessionId);
        *(int*)(_pointer + HeaderWidthOffset) = Width;
        *(int*)(_pointer + HeaderHeightOffset) = Height;
        Thread.MemoryBarrier();
        Volatile.Write(ref *(uint*)(_pointer + HeaderStateOffset), StateLive);
    }

    private bool HeaderMatches()
    {
        if (_pointer == null || Volatile.Read(ref *(uint*)(_pointer + HeaderStateOffset)) != StateLive)
        {
            return false;
        }

        Thread.MemoryBarrier();
        return *(uint*)_pointer == Magic &&
            *(uint*)(_pointer + HeaderVersionOffset) == Version &&
            *(int*)(_pointer + HeaderWidthOffset) == Width &&
            *(int*)(_pointer + HeaderHeightOffset) == Height &&
            ReadGuid(_pointer + HeaderSessionOffset) == SessionId;
    }

    private void ValidateWriteToken(WriteToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_writeActive || token != _activeWrite)
        {
            throw new InvalidOperationException("The write token does not match the active frame metadata write.");
        }
    }
}
