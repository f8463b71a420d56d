/*
 * Lists runtime log files from the recording directory and serves them back as UTF-8 text pages,
 * keeping a small in-memory cache of whole-file copies. Catalog scans sessions and gives each
 * qualifying file a random id bound to its session, name, file snapshot and binding. ReadAsync
 * looks up that id, reads the entire file once, checks that the snapshot did not change, and then
 * slices pages from the cached bytes. Every result carries a stamp of source generation, archive
 * epoch and binding. A generation change, Retire or Dispose drops all ids, zeroes the cached bytes
 * and issues a new epoch, so older stamps and ids stop matching. Only one Catalog or ReadAsync
 * call may run at a time.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed class RuntimeLogArchiveReader : IDisposable
{
    /// <summary>
    /// Total cached bytes across all entries, 16 MiB; with the 8 MiB per-file limit, two full-size
    /// files fit together.
    /// </summary>
    private const long AggregateSnapshotBytes = 16 * 1024 * 1024;
    private const int RetainedSnapshots = 2;
    private const long MaximumFileBytes = 8 * 1024 * 1024;
    /// <summary>
    /// 120 seconds in nanoseconds, counted from when the bytes were captured rather than from last
    /// use.
    /// </summary>
    private const long SnapshotLifetimeNs = 120_000_000_000;
    /// <summary>
    /// Upper bound on file ids kept at once; the least recently used id is dropped once this is
    /// reached.
    /// </summary>
    private const int CatalogIdentities = 64;

    /// <summary>
    /// Writes no byte order mark and throws on invalid bytes, which Page turns into
    /// INVALID_RUNTIME_LOG_UTF8.
    /// </summary>
    private static readonly UTF8Encoding s_utf8 = new(false, true);
    private readonly RuntimeRenderedLogSource _source;
    private readonly Func<RuntimeLogArchiveBinding?> _bindingProvider;
    /// <summary>
    /// Guards _entries, _retainedBytes, _generation and _epoch; _operation is a separate
    /// compare-and-swap flag that keeps Catalog and ReadAsync from overlapping.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private long _generation;
    private string _epoch;
    private int _retainedBytes;
    private int _operation;
    private int _disposed;
    public RuntimeLogArchiveReader(RuntimeRenderedLogSource source, Func<RuntimeLogArchiveBinding?> bindingProvider)
    {
        _source = source;
        _bindingProvider = bindingProvider;
        _generation = _source.Generation;
        // The random epoch keeps stamps issued by another reader instance, or before a Clear, from
        // matching this one.
        _epoch = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// A stamp is valid only while the reader is not disposed, the source still accepts its
    /// generation, the epoch is unchanged and the binding provider returns the same binding object;
    /// this runs without the gate, which is why _epoch is read volatilely.
    /// </summary>
    internal bool IsCurrent(RuntimeLogArchiveStamp stamp)
        => Volatile.Read(ref _disposed) == 0
            && _source.IsCurrent(stamp.Generation)
            && string.Equals(Volatile.Read(ref _epoch), stamp.ArchiveEpoch, StringComparison.Ordinal)
            && ReferenceEquals(_bindingProvider(), stamp.Binding);

    internal RuntimeLogArchiveResult<RuntimeLogArchiveCatalog> Catalog(CancellationToken token)
    {
        Enter(token);
        try
        {
            RuntimeLogArchiveStamp stamp;
            using (_gate.EnterScope())
            {
                // Synchronize may clear all entries before the stamp is taken, so the stamp always
                // describes the post-clear state.
                Synchronize();
                stamp = new(_generation, _epoch, _bindingProvider());
            }
            if (stamp.Binding is null)
                return CatalogResult("uninitialized", [], false, 0, 0, 0, 0, stamp);
            // A read lease on the current recording provides its root; without one, the root is
            // acquired directly and disposed at the end of the scope.
            var pin = stamp.Binding.Current?.TryAcquireReadLease();
            try
            {
                using var acquiredRoot = pin is null ? RecordingDirectoryAuthority.Acquire(stamp.Binding.RootPath, false) : null;
                var root = pin?.Root ?? acquiredRoot!;
                // Directories with more than 128 names are rejected as a whole rather than partly
                // listed.
                if (!root.TryReadNames(128, out var names))
                    return CatalogResult("scan-limit-exceeded", [], true, 0, 0, 0, 0, stamp);
                var rows = new List<RuntimeLogArchiveFile>();
                var inspected = 0;
                var busy = 0;
                // Any name that is neither the store lock nor a 32-digit hex GUID counts as
                // non-canonical.
                var nonCanonical = names.Count(name => name != ".store.lock" && !Guid.TryParseExact(name, "N", out _));
                var unavailable = 0;
                var truncated = false;
                // The pinned live session is listed first so it survives truncation; the remaining
                // sessions follow in ordinal order.
                foreach (var sessionId in names
                    .Where(name => Guid.TryParseExact(name, "N", out _))
                    .OrderBy(name => string.Equals(name, pin?.SessionId, StringComparison.Ordinal) ? 0 : 1)
                    .ThenBy(name => name, StringComparer.Ordinal))
                {
                    token.ThrowIfCancellationRequested();
                    // At most 8 sessions are opened; truncation is flagged only when a ninth
                    // exists, so exactly 8 sessions are not marked truncated.
                    if (inspected == 8)
                    {
                        truncated = true;
                        break;
                    }
                    inspected++;
                    try
                    {
                        using var session = RuntimeLogFileSession.TryOpenArchiveSession(
                            root, sessionId, pin, out var rotatingBusy);
                        // A null session is either busy rotating or not a valid archive session,
                        // and each case goes to a separate counter.
                        if (session is null)
                        {
                            if (rotatingBusy)
                                busy++;
                            else
                                nonCanonical++;
                            continue;
                        }
                        ValidateLease(session);
                        foreach (var fileName in session.Files.Order(StringComparer.Ordinal))
                        {
                            if (fileName == ".lease")
                                continue;
                            token.ThrowIfCancellationRequested();
                            // The 33rd file sets truncated, which also ends the outer session loop
                            // below.
                            if (rows.Count == 32)
                            {
                                truncated = true;
                                break;
                            }
                            try
                            {
                                using var file = session.Authority.OpenRead(fileName);
                                var snapshot = RecordingDirectoryAuthority.ReadOpenedFileSnapshot(file.SafeFileHandle);
                                // Throws UNQUALIFIED_RUNTIME_LOG_FILE for hard-linked or oversized
                                // files; StorageFailure treats that as unavailable rather than
                                // aborting the catalog.
                                ValidateSnapshot(snapshot);
                                using (_gate.EnterScope())
                                {
                                    // The stamp is checked again under the gate because the
                                    // generation or binding may have changed while files were
                                    // opened.
                                    EnsureCurrent(stamp);
                                    ExpireSnapshots();
                                    // An unchanged file keeps its existing id across catalogs; any
                                    // change in snapshot produces a new id, so readers holding the
                                    // old id get STALE_RUNTIME_LOG_FILE.
                                    var entry = _entries.Values.FirstOrDefault(candidate =>
                                        candidate.SessionId == sessionId
                                        && candidate.FileName == fileName
                                        && candidate.Snapshot == snapshot
                                        && ReferenceEquals(candidate.Binding, stamp.Binding));
                                    if (entry is null)
                                    {
                                        // Evicting before adding keeps the map at 64 entries at
                                        // most.
                                        EvictIdentityIfFull();
                                        entry = new(
                                            Guid.NewGuid().ToString("N"),
                                            stamp.Binding,
                                            sessionId,
                                            fileName,
                                            snapshot,
                                            string.Equals(pin?.SessionId, sessionId, StringComparison.Ordinal),
                                            session.CreatedAtUtc);
                                        _entries.Add(entry.Id, entry);
                                    }
                                    entry.LastUsedNs = MonotonicClock.NowNs;
                                    rows.Add(new(entry.Id, fileName, sessionId, entry.CreatedAtUtc,
                                        snapshot.Length, entry.Current, entry.Bytes is not null));
                                }
                            }
                            catch (Exception error) when (StorageFailure(error))
                            {
                                unavailable++;
                            }
                        }
                    }
                    catch (Exception error) when (StorageFailure(error))
                    {
                        unavailable++;
                    }
                    if (truncated)
                        break;
                }
                token.ThrowIfCancellationRequested();
                // Any skipped, busy, odd or failed item turns the status to partial; CatalogResult
                // throws if access changed since the stamp.
                return CatalogResult(
                    truncated || busy != 0 || nonCanonical != 0 || unavailable != 0 ? "partial" : "available",
                    [.. rows],
                    truncated,
                    inspected,
                    busy,
                    nonCanonical,
                    unavailable,
                    stamp);
            }
            finally { pin?.Dispose(); }
        }
        finally { Volatile.Write(ref _operation, 0); }
    }

    internal async Task<RuntimeLogArchiveResult<RuntimeLogArchivePage>> ReadAsync(string fileId,
        long byteOffset, int maximumCharacters, CancellationToken token)
    {
        // Arguments are validated before Enter, so bad queries never take the busy flag.
        if (!Guid.TryParseExact(fileId, "N", out _) || byteOffset < 0
            || maximumCharacters is < 1 or > 32768)
            throw new RuntimeLogArchiveException("INVALID_RUNTIME_LOG_FILE_QUERY");
        Enter(token);
        byte[]? captured = null;
        try
        {
            Entry entry;
            RuntimeLogArchiveStamp stamp;
            using (_gate.EnterScope())
            {
                Synchronize();
                ExpireSnapshots();
                entry = _entries.TryGetValue(fileId, out var found)
                    ? found : throw new RuntimeLogArchiveException("STALE_RUNTIME_LOG_FILE");
                // An offset equal to the length is allowed and yields an empty final page.
                if (byteOffset > entry.Snapshot.Length)
                    throw new RuntimeLogArchiveException("INVALID_RUNTIME_LOG_BYTE_OFFSET");
                stamp = new(_generation, _epoch, entry.Binding);
                EnsureCurrent(stamp);
                // A cache hit is served entirely under the gate without touching the disk.
                if (entry.Bytes is not null)
                    return Page(entry, byteOffset, maximumCharacters, stamp, token);
                // Evicts the least recently used cached copy until the new file fits in 16 MiB and
                // fewer than two copies remain; because every copy is at most 8 MiB, the loop
                // always ends by the time no copies remain.
                while (_retainedBytes + entry.Snapshot.Length > AggregateSnapshotBytes
                    || _entries.Values.Count(candidate => candidate.Bytes is not null)
                        >= RetainedSnapshots)
                    ClearBytes(_entries.Values.Where(candidate => candidate.Bytes is not null)
                        .MinBy(candidate => candidate.LastUsedNs)!);
            }
            // File access happens outside the gate, so the entry is rechecked after the read.
            using var pin = entry.Binding.Current?.TryAcquireReadLease();
            using var acquiredRoot = pin is null
                ? RecordingDirectoryAuthority.Acquire(entry.Binding.RootPath, false) : null;
            using var session = RuntimeLogFileSession.TryOpenArchiveSession(
                pin?.Root ?? acquiredRoot!, entry.SessionId, pin, out var busy)
                ?? throw new RuntimeLogArchiveException(
                    busy ? "RUNTIME_LOG_SESSION_BUSY" : "STALE_RUNTIME_LOG_FILE");
            ValidateLease(session);
            using var file = session.Authority.OpenRead(entry.FileName);
            var handle = file.SafeFileHandle;
            var before = RecordingDirectoryAuthority.ReadOpenedFileSnapshot(handle);
            ValidateSnapshot(before);
            // The file must still match the snapshot the id was issued for, or a catalog refresh
            // is needed.
            if (before != entry.Snapshot)
                throw new RuntimeLogArchiveException("RUNTIME_LOG_FILE_CHANGED");
            // The length was validated at 8 MiB at most, so the checked cast cannot overflow.
            captured = new byte[checked((int)before.Length)];
            await file.ReadExactlyAsync(captured, token).ConfigureAwait(false);
            // A second snapshot after reading detects writes that happened during the read.
            if (RecordingDirectoryAuthority.ReadOpenedFileSnapshot(handle) != before)
                throw new RuntimeLogArchiveException("RUNTIME_LOG_FILE_CHANGED");
            token.ThrowIfCancellationRequested();
            using (_gate.EnterScope())
            {
                EnsureCurrent(stamp);
                // Release, eviction or Clear may have removed the entry while the gate was not
                // held; storing bytes on a detached entry would leave them outside _retainedBytes.
                if (!_entries.TryGetValue(entry.Id, out var current) || !ReferenceEquals(current, entry))
                    throw new RuntimeLogArchiveException("STALE_RUNTIME_LOG_FILE");
                entry.Bytes = captured;
                entry.CapturedNs = entry.LastUsedNs = MonotonicClock.NowNs;
                _retainedBytes += captured.Length;
                // Ownership passes to the entry; clearing the local stops the finally block from
                // zeroing the cached copy.
                captured = null;
                return Page(entry, byteOffset, maximumCharacters, stamp, token);
            }
        }
        finally
        {
            if (captured is not null)
                CryptographicOperations.ZeroMemory(captured);
            Volatile.Write(ref _operation, 0);
        }
    }

    /// <summary>
    /// Returns false for unknown ids; it does not take the operation flag, so it can run while a
    /// read is in flight.
    /// </summary>
    internal bool Release(string fileId)
    {
        using (_gate.EnterScope())
        {
            Synchronize();
            if (!_entries.Remove(fileId, out var entry))
                return false;
            ClearBytes(entry);
            return true;
        }
    }

    internal RuntimeLogArchiveStamp CaptureStamp()
    {
        // The binding is read before the gate, so a stamp can pair a new generation with a binding
        // that is replaced right afterwards; IsCurrent then rejects it.
        var binding = _bindingProvider();
        using (_gate.EnterScope())
        {
            Synchronize();
            return new(_generation, _epoch, binding);
        }
    }

    /// <summary>
    /// Invalidates every id and stamp without disposing, so the reader stays usable.
    /// </summary>
    internal void Retire()
    {
        using (_gate.EnterScope()) Clear();
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            // The flag is set before clearing so IsCurrent fails for any caller that runs after
            // the gate is released.
            Volatile.Write(ref _disposed, 1);
            Clear();
        }
    }

    private void Enter(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Interlocked.CompareExchange(ref _operation, 1, 0) != 0)
            throw new RuntimeLogArchiveException("RUNTIME_LOG_ARCHIVE_BUSY");
        // The busy flag is released before throwing because callers reset it only inside their own
        // try blocks.
        if (Volatile.Read(ref _disposed) != 0 || !_source.ProcessOptIn || !_source.CaptureEnabled)
        {
            Volatile.Write(ref _operation, 0);
            throw new RuntimeLogArchiveException("PRIVATE_RUNTIME_LOG_TEXT_DISABLED");
        }
    }

    private void Synchronize()
    {
        if (Volatile.Read(ref _disposed) != 0 || !_source.ProcessOptIn || !_source.CaptureEnabled)
            throw new RuntimeLogArchiveException("PRIVATE_RUNTIME_LOG_TEXT_DISABLED");
        // A new source generation discards all ids; Clear also adopts that generation and issues a
        // new epoch.
        if (_generation != _source.Generation)
            Clear();
    }

    private void Clear()
    {
        // ClearBytes subtracts each length, so _retainedBytes returns to zero.
        foreach (var entry in _entries.Values)
            ClearBytes(entry);
        _entries.Clear();
        _generation = _source.Generation;
        Volatile.Write(ref _epoch, Guid.NewGuid().ToString("N"));
    }

    private void EnsureCurrent(RuntimeLogArchiveStamp stamp)
    {
        if (!IsCurrent(stamp))
            throw new RuntimeLogArchiveException("RUNTIME_LOG_ARCHIVE_ACCESS_CHANGED");
    }

    private RuntimeLogArchiveResult<RuntimeLogArchiveCatalog> CatalogResult(string status,
        RuntimeLogArchiveFile[] rows, bool truncated, int inspected, int busy,
        int unqualified, int unavailable, RuntimeLogArchiveStamp stamp)
    {
        EnsureCurrent(stamp);
        return new(new(status, rows, truncated, inspected, busy,
            unqualified, unavailable, stamp.ArchiveEpoch), stamp);
    }

    private RuntimeLogArchiveResult<RuntimeLogArchivePage> Page(Entry entry, long offset,
        int maximumCharacters, RuntimeLogArchiveStamp stamp, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var bytes = entry.Bytes!;
        // Offsets must not land on a UTF-8 continuation byte (10xxxxxx); for bytes 61 C3 A9,
        // offset 2 points at A9 and is rejected.
        if (offset > bytes.Length || offset < bytes.Length && (bytes[(int)offset] & 0xc0) == 0x80)
            throw new RuntimeLogArchiveException("INVALID_RUNTIME_LOG_BYTE_OFFSET");
        var start = (int)offset;
        // A leading UTF-8 byte order mark is skipped only for reads that start at zero.
        if (start == 0 && bytes.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }))
            start = 3;
        // A lead byte from F0 to F4 starts a four-byte sequence that decodes to a surrogate pair,
        // which cannot fit in one character, so an empty page is returned at the same offset with
        // a required count of 2.
        if (start < bytes.Length && maximumCharacters == 1)
        {
            var value = bytes[start];
            if (value is >= 0xf0 and <= 0xf4)
                return new(new(entry.Id, "", offset, offset, 0,
                    bytes.Length, entry.CapturedNs, true, 2), stamp);
        }
        // The pooled array may be larger than requested, so decoding is limited to
        // maximumCharacters.
        var chars = ArrayPool<char>.Shared.Rent(maximumCharacters);
        try
        {
            // Decodes whole characters until the output is full; for bytes 61 C3 A9 E2 82 AC with
            // 2 characters, it uses 3 bytes, and the next offset points at E2.
            s_utf8.GetDecoder().Convert(bytes.AsSpan(start), chars.AsSpan(0, maximumCharacters),
                true, out var bytesUsed, out var decodedCharacters, out _);
            token.ThrowIfCancellationRequested();
            entry.LastUsedNs = MonotonicClock.NowNs;
            var text = new string(chars, 0, decodedCharacters);
            return new(new(entry.Id, text, offset, start + bytesUsed,
                decodedCharacters, bytes.Length, entry.CapturedNs,
                start + bytesUsed < bytes.Length, null), stamp);
        }
        catch (DecoderFallbackException)
        {
            throw new RuntimeLogArchiveException("INVALID_RUNTIME_LOG_UTF8");
        }
        finally { ArrayPool<char>.Shared.Return(chars, true); }
    }

    private static void ValidateLease(RuntimeLogFileSession.ArchiveReadSession session)
    {
        // A lease file is accepted only with exactly one hard link.
        if (session.ExclusiveLease is { } lease
            && RecordingDirectoryAuthority.ReadOpenedFileSnapshot(lease.SafeFileHandle).Links != 1U)
            throw new RuntimeLogArchiveException("UNQUALIFIED_RUNTIME_LOG_FILE");
    }

    private static void ValidateSnapshot(RetainedFileSnapshot snapshot)
    {
        if (snapshot.Links != 1U || snapshot.Length < 0
            || snapshot.Length > MaximumFileBytes)
            throw new RuntimeLogArchiveException("UNQUALIFIED_RUNTIME_LOG_FILE");
    }

    private void ExpireSnapshots()
    {
        var now = MonotonicClock.NowNs;
        // Expired copies lose their bytes but keep their id, so the next read reloads the file
        // from disk.
        foreach (var entry in _entries.Values)
            if (entry.Bytes is not null
                && now - entry.CapturedNs > SnapshotLifetimeNs)
                ClearBytes(entry);
    }

    private void EvictIdentityIfFull()
    {
        if (_entries.Count < CatalogIdentities)
            return;
        // The least recently used entry is removed even if it holds cached bytes, which are wiped
        // first.
        var entry = _entries.Values.MinBy(entry => entry.LastUsedNs)!;
        ClearBytes(entry);
        _entries.Remove(entry.Id);
    }

    private void ClearBytes(Entry entry)
    {
        if (entry.Bytes is not { } bytes)
            return;
        CryptographicOperations.ZeroMemory(bytes);
        _retainedBytes -= bytes.Length;
        entry.Bytes = null;
    }

    /// <summary>
    /// Failures treated as per-item unavailability are I/O errors, UNQUALIFIED_RUNTIME_LOG_FILE,
    /// access denial and missing platform or native support; everything else propagates to the
    /// caller.
    /// </summary>
    private static bool StorageFailure(Exception error)
        => error is IOException or RuntimeLogArchiveException
            && (error is not RuntimeLogArchiveException runtimeLogArchiveException
                || runtimeLogArchiveException.Code == "UNQUALIFIED_RUNTIME_LOG_FILE")
            || error is UnauthorizedAccessException
                or PlatformNotSupportedException
                or DllNotFoundException
                or EntryPointNotFoundException;

    private sealed class Entry
    {
        public Entry(string id, RuntimeLogArchiveBinding binding, string sessionId, string fileName,
            RetainedFileSnapshot snapshot, bool current, DateTimeOffset createdAtUtc)
        {
            Id = id; Binding = binding; SessionId = sessionId; FileName = fileName;
            Snapshot = snapshot; Current = current; CreatedAtUtc = createdAtUtc;
            // Starts as most recently used so a new entry is not the next one evicted.
            LastUsedNs = MonotonicClock.NowNs;
        }
        internal string Id { get; }
        internal RuntimeLogArchiveBinding Binding { get; }
        internal string SessionId { get; }
        internal string FileName { get; }
        internal RetainedFileSnapshot Snapshot { get; }
        /// <summary>
        /// True when this file's session was the pinned live session at catalog time.
        /// </summary>
        internal bool Current { get; }
        internal DateTimeOffset CreatedAtUtc { get; }
        internal long LastUsedNs { get; set; }
        /// <summary>
        /// Set only when bytes are stored; ExpireSnapshots measures the lifetime from this value.
        /// </summary>
        internal long CapturedNs { get; set; }
        internal byte[]? Bytes { get; set; }
    }
}
