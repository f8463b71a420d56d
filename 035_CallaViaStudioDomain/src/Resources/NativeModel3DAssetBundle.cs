/*
 * Packs a set of model files into an uncompressed ZIP with a JSON manifest, and unpacks such a ZIP
 * into a new temporary directory after checking it. WriteAsync checks the paths, the inventory and
 * the aliases, then stores each file in ordinal path order while CopyAndHashAsync counts and
 * hashes its bytes, and finally appends the manifest with each length and SHA-256. ExtractAsync
 * first parses the raw central directory with ValidateZipDirectoryAsync, then opens the archive,
 * matches every entry against the manifest and re-hashes each member as it writes it to disk.
 * ValidatePath, ValidateInventory and ValidateAliases are shared by both directions, so the writer
 * and the reader apply the same path rules.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CallaVia.Studio.Domain.Resources;

public static class NativeModel3DAssetBundle
{
    /// <summary>
    /// Name of the manifest entry. ValidatePath rejects this name in any letter case as a member
    /// path, so no member can collide with it.
    /// </summary>
    private const string ManifestPath = "_callavia-model3d.json";
    /// <summary>
    /// Cap on member files. An archive may hold one more entry than this, for the manifest.
    /// </summary>
    private const int MaximumFiles = 4096;
    private const int MaximumManifestBytes = 1024 * 1024;
    /// <summary>
    /// Per-member byte cap. MaximumResourceBytes caps the sum over all members.
    /// </summary>
    private const long MaximumFileBytes = 128L * 1024 * 1024;
    private const long MaximumResourceBytes = 512L * 1024 * 1024;
    /// <summary>
    /// No byte order mark, and throws on invalid UTF-16 such as a lone surrogate; Utf8ByteCount
    /// turns that exception into InvalidDataException.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Every entry gets this fixed time. It is the earliest date the ZIP DOS time format can hold,
    /// so the entry timestamps do not depend on the clock.
    /// </summary>
    private static readonly DateTimeOffset EntryTimestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    // Files are stored in ordinal path order. Each member's length and SHA-256
    // are recorded in the manifest, which is written as the last entry.
    public static async Task WriteAsync(
        Stream destination,
        string mainPath,
        IReadOnlyList<NativeModel3DBundleFile> files,
        IReadOnlyList<NativeModel3DResourceAlias> aliases,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(aliases);
        cancellationToken.ThrowIfCancellationRequested();
        // An empty list is rejected because the main path must name one of the files.
        if (destination.CanWrite == false || files.Count is > MaximumFiles or 0)
            throw new InvalidDataException("Invalid native model bundle destination or file count.");

        // Holds exact paths; it later feeds ValidateInventory and ValidateAliases.
        var paths = new HashSet<string>(StringComparer.Ordinal);
        // Compares NFC-normalized paths ignoring case, so "a.bin" and "A.BIN", or two Unicode
        // spellings of one name, count as duplicates that would collide on a case-insensitive file
        // system.
        var ordinalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            ArgumentNullException.ThrowIfNull(file);
            ValidatePath(file.RelativePath);
            if (ordinalPaths.Add(file.RelativePath.Normalize(NormalizationForm.FormC)) == false ||
                paths.Add(file.RelativePath) == false || file.Content is null || file.Content.CanRead == false)
                throw new InvalidDataException("Duplicate bundle path or unreadable content.");
        }

        // The main path must be one of the files, and no file path may also serve as a directory
        // of another path.
        ValidateInventory(mainPath, paths);
        var aliasSnapshot = ValidateAliases(aliases, paths);
        // Sorting makes the entry order independent of the caller's list order; ToArray fixes the
        // snapshot before writing starts.
        var fileSnapshot = files.OrderBy(static file => file.RelativePath, StringComparer.Ordinal).ToArray();
        // leaveOpen keeps the caller's stream usable after the archive is disposed.
        var archive = await ZipArchive.CreateAsync(
            destination, ZipArchiveMode.Create, leaveOpen: true, entryNameEncoding: null,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Disposal writes the central directory. Because await using disposes in reverse order,
        // the manifest entry stream declared later closes first.
        await using var archiveLifetime = archive.ConfigureAwait(false);
        var records = new NativeModel3DBundleRecord[fileSnapshot.Length];
        long total = 0;
        for (var index = 0; index < fileSnapshot.Length; index++)
        {
            var file = fileSnapshot[index];
            // Stored without compression: the reader rejects any entry whose compressed and
            // uncompressed sizes differ or whose method is not stored.
            var entry = archive.CreateEntry(file.RelativePath, CompressionLevel.NoCompression);
            entry.LastWriteTime = EntryTimestamp;
            var target = await entry.OpenAsync(cancellationToken).ConfigureAwait(false);
            // The entry stream is disposed at the end of each iteration, before the next
            // CreateEntry, since a ZipArchive in create mode allows only one open entry.
            await using var targetLifetime = target.ConfigureAwait(false);
            // The limit is the smaller of the per-file cap and the remaining total budget.
            // Example: after 450 MiB are written the limit is min(128, 62) = 62 MiB, so a 70 MiB
            // file throws.
            var (length, hash) = await CopyAndHashAsync(
                file.Content, target, Math.Min(MaximumFileBytes, MaximumResourceBytes - total), cancellationToken)
                .ConfigureAwait(false);
            checked { total += length; }
            records[index] = new NativeModel3DBundleRecord(file.RelativePath, length, hash);
        }

        // Version 1 is the only version ExtractAsync accepts.
        var manifest = new NativeModel3DBundleManifest(1, mainPath, records, aliasSnapshot);
        // Serialize into a bounded in-memory buffer, then emit the manifest as
        // one stored entry.
        using var manifestContent = new BoundedManifestStream();
        // Serialization throws once the JSON would pass 1 MiB, the same limit the reader puts on
        // the manifest entry.
        await JsonSerializer.SerializeAsync(
            manifestContent, manifest, NativeModel3DBundleJsonContext.Default.NativeModel3DBundleManifest,
            cancellationToken).ConfigureAwait(false);
        var manifestEntry = archive.CreateEntry(ManifestPath, CompressionLevel.NoCompression);
        manifestEntry.LastWriteTime = EntryTimestamp;
        var manifestTarget = await manifestEntry.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var manifestLifetime = manifestTarget.ConfigureAwait(false);
        // Rewinds the buffer after serialization so the copy starts at the first byte.
        manifestContent.Position = 0;
        await manifestContent.CopyToAsync(manifestTarget, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// On success the temporary directory stays on disk and its path comes back in the result; on
    /// any failure it is deleted before the exception propagates.
    /// </summary>
    public static async Task<NativeModel3DExtractedBundle> ExtractAsync(Stream source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        // Seeking is required because the footer is read by position. The length allowance is the
        // resource budget plus 16 MiB for headers, directory and manifest.
        if (source.CanRead == false || source.CanSeek == false ||
            source.Length > MaximumResourceBytes + 16L * 1024 * 1024)
            throw new InvalidDataException("Native model bundle stream is unreadable, unbounded or oversized.");
        // Checks the raw directory before ZipArchive parses it; on return the stream is back at
        // position 0.
        await ValidateZipDirectoryAsync(source, cancellationToken).ConfigureAwait(false);
        var archive = await ZipArchive.CreateAsync(
            source, ZipArchiveMode.Read, leaveOpen: true, entryNameEncoding: null,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        await using var archiveLifetime = archive.ConfigureAwait(false);
        // At least the manifest and one member.
        if (archive.Entries.Count is < 2 or > MaximumFiles + 1)
            throw new InvalidDataException("Native model bundle has an invalid entry count.");
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in archive.Entries)
        {
            // The manifest name is exempt here only because ValidatePath rejects it.
            if (string.Equals(raw.FullName, ManifestPath, StringComparison.Ordinal) == false)
                ValidatePath(raw.FullName);
            // The upper 16 bits of the external attributes hold a Unix mode when one was recorded;
            // 0xF000 masks the file type. Only 0 (no mode) or 0x8000 (regular file) pass, so
            // symbolic links and directories are refused. Bit 0x10 is the MS-DOS directory
            // attribute.
            var mode = raw.ExternalAttributes >> 16 & 0xF000;
            if (mode is not (0 or 0x8000) || (raw.ExternalAttributes & 0x10) != 0 ||
                normalized.Add(raw.FullName.Normalize(NormalizationForm.FormC)) == false ||
                entries.TryAdd(raw.FullName, raw) == false)
                throw new InvalidDataException("Native model bundle contains a duplicate or non-regular entry.");
        }

        // Removing the manifest leaves entries holding only members, which is what the count check
        // against manifest.Files needs.
        if (entries.Remove(ManifestPath, out var manifestEntry) == false ||
            manifestEntry.Length is <= 0 or > MaximumManifestBytes)
            throw new InvalidDataException("Native model bundle manifest is missing or oversized.");
        using var memory = new MemoryStream();
        var manifestStream = await manifestEntry.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using (manifestStream.ConfigureAwait(false))
        {
            // Used here as a bounded copy: the hash is discarded, and the limit applies to the
            // bytes actually read rather than the declared length.
            await CopyAndHashAsync(manifestStream, memory, MaximumManifestBytes, cancellationToken)
                .ConfigureAwait(false);
        }

        // GetBuffer avoids a copy; the span is cut to Length because the underlying array may be
        // larger.
        var manifest = JsonSerializer.Deserialize(
                memory.GetBuffer().AsSpan(0, (int)memory.Length),
                NativeModel3DBundleJsonContext.Default.NativeModel3DBundleManifest) ??
            throw new InvalidDataException("Native model bundle manifest is empty.");

        // Equal counts, together with each record matching a distinct entry below, mean every
        // entry is described exactly once.
        if (manifest.Version != 1 || manifest.Files is null || manifest.Aliases is null ||
            manifest.Files.Length != entries.Count)
            throw new InvalidDataException("Native model bundle schema or inventory is invalid.");
        var recordPaths = new HashSet<string>(StringComparer.Ordinal);
        long resourceTotal = 0;
        foreach (var record in manifest.Files)
        {
            if (record is null)
                throw new InvalidDataException("Native model bundle contains a null file record.");
            ValidatePath(record.Path);
            // The recorded length must equal the entry's declared length, and the hash must be 64
            // hex characters, the size of a SHA-256 hex string.
            if (recordPaths.Add(record.Path) == false || entries.TryGetValue(record.Path, out var entry) == false ||
                record.Length is < 0 or > MaximumFileBytes || record.Length != entry.Length || record.Hash is null ||
                record.Hash.Length != 64 || record.Hash.All(char.IsAsciiHexDigit) == false)
                throw new InvalidDataException("Native model bundle member does not match its manifest.");
            // The running total is checked after each record, so the loop stops as soon as the
            // budget is passed.
            checked { resourceTotal += record.Length; }
            if (resourceTotal > MaximumResourceBytes)
                throw new InvalidDataException("Native model bundle exceeds its resource byte budget.");
        }

        ValidateInventory(manifest.MainPath, recordPaths);
        var aliases = ValidateAliases(manifest.Aliases, recordPaths);
        // A new uniquely named directory, so extraction never writes into an existing tree.
        var root = Directory.CreateTempSubdirectory("CallaVia.NativeModel3D.Bundle.").FullName;
        try
        {
            foreach (var record in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // ValidatePath has already excluded backslashes, colons, empty components, "." and
                // "..", so the combined path stays under root.
                var target = Path.Combine(root, record.Path.Replace('/', Path.DirectorySeparatorChar));
                // Never null, because target always lies below root.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Runs after the directories are created, so every directory on the chain, new or
                // existing, is inspected.
                EnsureNoReparsePoints(root, target);
                var entryStream = await entries[record.Path].OpenAsync(cancellationToken).ConfigureAwait(false);
                await using (entryStream.ConfigureAwait(false))
                {
                    // CreateNew throws if the file already exists rather than overwriting it.
                    var output = new FileStream(
                        target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920,
                        FileOptions.SequentialScan | FileOptions.Asynchronous);
                    await using (output.ConfigureAwait(false))
                    {
                        // Passing record.Length as the limit makes surplus bytes throw; a
                        // shortfall is caught by the length comparison below.
                        var (length, hash) = await CopyAndHashAsync(entryStream, output, record.Length, cancellationToken)
                            .ConfigureAwait(false);
                        // The case-insensitive compare is needed because Convert.ToHexString
                        // yields uppercase, while the manifest may hold either case.
                        if (length != record.Length || string.Equals(hash, record.Hash, StringComparison.OrdinalIgnoreCase) == false)
                            throw new InvalidDataException("Native model bundle member content failed integrity verification.");
                    }
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            return new NativeModel3DExtractedBundle(
                root, Path.Combine(root, manifest.MainPath.Replace('/', Path.DirectorySeparatorChar)),
                Array.AsReadOnly(aliases));
        }
        catch (Exception exception)
        {
            // If cleanup also fails, both exceptions travel together; otherwise the original is
            // rethrown with its stack intact.
            try { Directory.Delete(root, recursive: true); }
            catch (Exception cleanup) { throw new AggregateException(exception, cleanup); }
            throw;
        }
    }

    /// <summary>
    /// Enforces paths that work on both Windows and Unix: '/' separators only, relative, bounded
    /// length and depth, and no Windows-reserved characters or device names.
    /// </summary>
    internal static void ValidatePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 1024 ||
            path.Contains('\\') || path.Contains(':') || path.Contains('\0') ||
            string.Equals(path, ManifestPath, StringComparison.OrdinalIgnoreCase) ||
            path.AsSpan().IndexOfAny("<>:\"\\|?*") >= 0)
            throw new InvalidDataException("Native model bundle requires a portable relative path.");
        // A leading or doubled slash yields an empty component, which the loop rejects, so
        // absolute paths fail here.
        var components = path.Split('/');
        if (components.Length > 32)
            throw new InvalidDataException("Native model bundle path exceeds its depth limit.");
        foreach (var component in components)
        {
            // Trailing dots and spaces are rejected because Windows strips them, which would let
            // two different names land on one file.
            if (component.Length is 0 or > 255 || Utf8ByteCount(component) > 255 || component is "." or ".." ||
                component.EndsWith('.') || component.EndsWith(' ') || component.Any(char.IsControl))
                throw new InvalidDataException("Native model bundle contains an unsafe path component.");
            // The part before the first dot is compared, so "con.txt" and "NUL.tar.gz" are both
            // rejected.
            var basename = component.Split('.')[0];
            // COM and LPT names need four characters ending in 1 to 9 or a superscript one, two or
            // three; "COM1" is rejected and "COM0" is allowed.
            if (basename.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
                basename.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
                basename.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
                basename.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
                basename.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) ||
                basename.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase) ||
                basename.Length == 4 && (basename.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                    basename.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
                    basename[3] is >= '1' and <= '9' or '\u00b2' or '\u00b3' or '\u00b9')
                throw new InvalidDataException("Native model bundle path uses a reserved device name.");
        }
    }

    /// <summary>
    /// Besides requiring the main path, rejects any file whose path is also a directory prefix of
    /// another, e.g. "tex" next to "Tex/a.png", comparing NFC forms without regard to case.
    /// </summary>
    private static void ValidateInventory(string mainPath, HashSet<string> paths)
    {
        ValidatePath(mainPath);
        if (paths.Contains(mainPath) == false)
            throw new InvalidDataException("Native model bundle does not contain its main model.");
        var foldedDirectories = new HashSet<string>(
            paths.Select(path => path.Normalize(NormalizationForm.FormC)), StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            for (var slash = path.IndexOf('/'); slash >= 0; slash = path.IndexOf('/', slash + 1))
                if (foldedDirectories.Contains(path[..slash].Normalize(NormalizationForm.FormC)))
                    throw new InvalidDataException("Native model bundle has a file/directory collision.");
        }
    }

    /// <summary>
    /// Alias sources are free strings, not paths: they only need to be non-empty, at most 4096
    /// chars and 16 KiB of UTF-8, free of control characters and unique. Each target must be an
    /// inventory file. A sorted copy is returned, leaving the input list unchanged.
    /// </summary>
    private static NativeModel3DResourceAlias[] ValidateAliases(
        IReadOnlyList<NativeModel3DResourceAlias> aliases, HashSet<string> paths)
    {
        if (aliases.Count > MaximumFiles)
            throw new InvalidDataException("Native model bundle alias inventory exceeds its limit.");
        var sources = new HashSet<string>(StringComparer.Ordinal);
        var result = new NativeModel3DResourceAlias[aliases.Count];
        for (var index = 0; index < aliases.Count; index++)
        {
            var alias = aliases[index];
            if (alias is null || string.IsNullOrEmpty(alias.SourcePath) || alias.SourcePath.Length > MaximumFiles ||
                alias.SourcePath.Any(char.IsControl) || Utf8ByteCount(alias.SourcePath) > 16 * 1024 ||
                sources.Add(alias.SourcePath) == false || paths.Contains(alias.RelativePath) == false)
                throw new InvalidDataException("Native model bundle alias is invalid or points outside its inventory.");
            result[index] = alias;
        }

        // Ordinal sorting by source gives the same alias order whatever the input order.
        Array.Sort(result, (left, right) => StringComparer.Ordinal.Compare(left.SourcePath, right.SourcePath));
        return result;
    }

    /// <summary>
    /// Counts UTF-8 bytes and, through StrictUtf8, turns invalid UTF-16 into InvalidDataException.
    /// </summary>
    private static int Utf8ByteCount(string text)
    {
        try { return StrictUtf8.GetByteCount(text); }
        catch (EncoderFallbackException exception)
        {
            throw new InvalidDataException("Native model bundle contains invalid Unicode.", exception);
        }
    }

    /// <summary>
    /// Reads the end-of-central-directory record as the last 22 bytes, which only works when the
    /// archive comment is empty (offset 20 must be 0). Requires a single disk (offsets 4, 6 and 8
    /// against 10), a bounded directory that ends right before the footer, then walks every 46-byte
    /// header.
    /// </summary>
    private static async Task ValidateZipDirectoryAsync(Stream source, CancellationToken cancellationToken)
    {
        var length = source.Length;
        if (length < 22)
            throw new InvalidDataException("Native model bundle ZIP footer is truncated.");
        var footer = new byte[22];
        source.Position = length - 22;
        await source.ReadExactlyAsync(footer, cancellationToken).ConfigureAwait(false);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(footer.AsSpan(10));
        long size = BinaryPrimitives.ReadUInt32LittleEndian(footer.AsSpan(12));
        long offset = BinaryPrimitives.ReadUInt32LittleEndian(footer.AsSpan(16));
        if (BinaryPrimitives.ReadUInt32LittleEndian(footer) != 0x06054b50 ||
            BinaryPrimitives.ReadUInt16LittleEndian(footer.AsSpan(4)) != 0 ||
            BinaryPrimitives.ReadUInt16LittleEndian(footer.AsSpan(6)) != 0 ||
            BinaryPrimitives.ReadUInt16LittleEndian(footer.AsSpan(8)) != count ||
            count is < 2 or > MaximumFiles + 1 ||
            BinaryPrimitives.ReadUInt16LittleEndian(footer.AsSpan(20)) != 0 ||
            size > (MaximumFiles + 1) * (46L + MaximumFiles) ||
            offset + size != length - 22)
            throw new InvalidDataException("Native model bundle ZIP directory exceeds its bounded format.");
        source.Position = offset;
        var header = new byte[46];
        var actualCount = 0;
        while (source.Position < offset + size)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Counts each header; more headers than the footer states, or fewer than 46 bytes
            // left, fails.
            if (++actualCount > count || offset + size - source.Position < header.Length)
                throw new InvalidDataException("Native model bundle ZIP directory count is inconsistent.");
            await source.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(28));
            var compressed = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20));
            var uncompressed = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(24));
            var localOffset = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(42));
            // Flags may only carry bits 3 and 11 (data descriptor and UTF-8 names), the method
            // must be stored (0), and the extra, comment and disk-start fields must be zero, which
            // also rules out ZIP64 records. Sizes must match and stay under the file cap, and each
            // local header must lie before the directory.
            if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x02014b50 ||
                (BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8)) & ~0x0808) != 0 ||
                BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10)) != 0 ||
                nameLength is < 1 or > MaximumFiles ||
                BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(30)) != 0 ||
                BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(32)) != 0 ||
                BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(34)) != 0 ||
                compressed != uncompressed || uncompressed > MaximumFileBytes || localOffset >= offset ||
                source.Position + nameLength > offset + size)
                throw new InvalidDataException("Native model bundle ZIP member metadata is invalid.");
            // Skipping the name lands on the next header, since extra and comment lengths are
            // zero.
            source.Seek(nameLength, SeekOrigin.Current);
        }

        if (actualCount != count) throw new InvalidDataException("Native model bundle ZIP directory is incomplete.");
        // Rewinds so ZipArchive reads from the start.
        source.Position = 0;
    }

    /// <summary>
    /// Streams input to output in pooled chunks while hashing. The check runs before each write, so
    /// no byte past the limit reaches output. Example: limit 100, length 90, read 20 → throws with
    /// 90 bytes written. Returns the length and an uppercase hex SHA-256.
    /// </summary>
    private static async Task<(long Length, string Hash)> CopyAndHashAsync(
        Stream input, Stream output, long limit, CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(81_920);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            long length = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                if (read > limit - length)
                    throw new InvalidDataException("Native model bundle content exceeds its byte limit.");
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                length += read;
            }

            return (length, Convert.ToHexString(hash.GetHashAndReset()));
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    // Walks the parent chain up to the bundle root so that no directory on the
    // way is a reparse point and the target cannot escape the bundle root.
    internal static void EnsureNoReparsePoints(string root, string path)
    {
        for (var parent = Path.GetDirectoryName(path); parent is not null; parent = Path.GetDirectoryName(parent))
        {
            // The root itself is also checked, because the attribute test runs before the root
            // comparison.
            if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Native model bundle extraction cannot traverse a reparse point.");
            // Ordinal comparison means root must appear in exactly the form used as the prefix of
            // path; reaching the file system root without a match falls through to the throw.
            if (string.Equals(parent, root, StringComparison.Ordinal)) return;
        }

        throw new InvalidDataException("Native model bundle extraction escaped its owned directory.");
    }

    // In-memory buffer that refuses to grow beyond the manifest size limit.
    private sealed class BoundedManifestStream : Stream
    {
        private readonly MemoryStream _content = new();
        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => _content.Length;
        public override long Position { get => _content.Position; set => _content.Position = value; }
        public override void Flush() => _content.Flush();
        public override long Seek(long offset, SeekOrigin origin) => _content.Seek(offset, origin);
        /// <summary>
        /// Length only changes through the bounded Write.
        /// </summary>
        public override void SetLength(long value) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) => _content.Read(buffer, offset, count);

        /// <summary>
        /// Array writes go through the span overload so every write path meets the size check.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // Checked before writing, so the content never exceeds MaximumManifestBytes.
            if (buffer.Length > MaximumManifestBytes - Length)
                throw new InvalidDataException("Native model bundle manifest exceeds its size limit.");
            _content.Write(buffer);
        }

        /// <summary>
        /// The buffer is in memory, so the work completes synchronously.
        /// </summary>
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Write(buffer.Span);
            return ValueTask.CompletedTask;
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _content.Dispose();
            base.Dispose(disposing);
        }
    }
}
