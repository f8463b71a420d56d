/*
 * Extracts a seekable ZIP stream into a fresh temporary directory and returns a disposable
 * workspace that owns that directory and lists the model files found in it. Before the library
 * reader sees an archive, NativeModel3DArchiveDirectory parses the end-of-central-directory record
 * and every central directory header itself, rejecting multipart, ZIP64, encrypted and oversized
 * layouts, and then rewinds the stream. Extraction then walks the entries and registers each path
 * to catch clashes from case, Unicode normalization or a file meeting a directory. It copies bytes
 * with its own length and CRC-32 checks and recurses into contained .zip files. Entry counts and
 * byte totals are budgets shared across all nesting levels.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace CallaVia.Studio.Domain.Resources;

/// <summary>An exclusively owned extraction workspace containing a bounded ZIP snapshot.</summary>
public sealed class NativeModel3DArchiveWorkspace : IDisposable
{
    /// <summary>The owned root directory that contains the extracted bundle.</summary>
    public string RootPath { get; }

    /// <summary>Supported model paths, ordered by their extracted representation.</summary>
    public IReadOnlyList<string> Models { get; }

    /// <summary>
    /// Only ExtractAsync constructs this, after extraction has succeeded and with the models
    /// already sorted ordinally.
    /// </summary>
    internal NativeModel3DArchiveWorkspace(string rootPath, string[] models)
    {
        RootPath = rootPath;
        Models = Array.AsReadOnly(models);
    }

    /// <summary>
    /// The gate serializes concurrent Dispose calls so only one deletes the tree. _disposed is set
    /// only after the delete returns, so a delete that throws leaves a later call free to try
    /// again.
    /// </summary>
    private bool _disposed;
    private readonly Lock _disposeGate = new();

    /// <summary>Deletes the owned workspace exactly once.</summary>
    public void Dispose()
    {
        using Lock.Scope _ = _disposeGate.EnterScope();
        if (_disposed)
        {
            return;
        }
        Directory.Delete(RootPath, recursive: true);
        _disposed = true;
    }
}

/// <summary>Safely materializes an immediate bounded stream as an owned model workspace.</summary>
public static class NativeModel3DArchive
{
    /// <summary>Copies a bounded, stored model ZIP into a new platform file-system snapshot.</summary>
    public static async Task<NativeModel3DArchiveWorkspace> ExtractAsync(
        Stream source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        // The stream must be seekable because the footer is read from its end and the position is
        // reset. 528 MiB caps the outer file and is separate from the 512 MiB uncompressed budget
        // enforced per entry.
        if (!source.CanRead || !source.CanSeek || source.Length > 528L * 1024 * 1024)
        {
            throw new InvalidDataException("Model ZIP is unreadable, unbounded or oversized.");
        }

        // Create a new unique owner only after the archive preconditions succeed.
        string root = Directory.CreateTempSubdirectory("CallaVia.NativeModel3D.Archive.").FullName;
        try
        {
            var extraction = new Extraction(root);
            // Starts at the top level with no path prefix and depth 0; nested archives recurse
            // from inside this call.
            await extraction.ExtractAsync(source, string.Empty, 0, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // An archive holding only textures or other non-model files is rejected here, after
            // extraction, and the catch below removes what was written.
            if (extraction.Models.Count == 0)
            {
                throw new InvalidDataException("Model ZIP does not contain a supported model.");
            }
            // Ordinal sorting makes the model list independent of the order of entries in the
            // archive.
            return new NativeModel3DArchiveWorkspace(
                root,
                extraction.Models.Order(StringComparer.Ordinal).ToArray());
        }
        catch (Exception first)
        {
            // Any failure, including cancellation, deletes the whole temporary tree. If that
            // deletion also fails, both exceptions are thrown together; otherwise the original
            // exception is rethrown unchanged.
            try { Directory.Delete(root, recursive: true); }
            catch (Exception cleanup) { throw new AggregateException(first, cleanup); }
            throw;
        }
    }

    /// <summary>
    /// Holds the state shared by every recursive call of one extraction: the path registry, one
    /// reusable 80 KiB copy buffer, the running uncompressed byte total and the entry count.
    /// </summary>
    private sealed class Extraction(string root)
    {
        /// <summary>
        /// Keys are NFC-normalized and compared case-insensitively. The value keeps the first
        /// spelling seen, whether the path is a directory, and whether it appeared as an explicit
        /// entry rather than only as a parent.
        /// </summary>
        private readonly Dictionary<string, (string Sample, bool Directory, bool Exact)> _paths = new(StringComparer.OrdinalIgnoreCase);
        private readonly byte[] _buffer = new byte[81920];
        private long _total;
        private int _entries;
        internal List<string> Models { get; } = [];

        internal async Task ExtractAsync(
            Stream source,
            string prefix,
            int depth,
            CancellationToken cancellationToken)
        {
            // Depth 0 is the outer archive, so at most two levels of nested ZIPs are opened and a
            // third level throws.
            if (depth > 2)
            {
                throw new InvalidDataException("Model ZIP nesting exceeds its depth limit.");
            }

            // Directory checks run against the remaining entry allowance; for example, after 4000
            // entries only 96 remain for a nested archive.
            await NativeModel3DArchiveDirectory
                .ValidateAsync(source, 4096 - _entries, cancellationToken)
                .ConfigureAwait(false);
            using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
            // Repeats the count check against the library's parsed view, then charges these
            // entries to the shared budget.
            if (archive.Entries.Count == 0 || archive.Entries.Count > 4096 - _entries)
            {
                throw new InvalidDataException("Model ZIP has an invalid entry count.");
            }
            _entries += archive.Entries.Count;
            var nested = new List<string>();
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Backslashes are treated as separators so Windows-style names fall under the same
                // collision and path rules. A trailing slash marks a directory entry and is
                // stripped before validation.
                string relative = entry.FullName.Replace('\\', '/');
                bool directory = relative.EndsWith('/');
                if (directory)
                {
                    relative = relative[..^1];
                }
                // The name is validated both alone and with the nesting prefix, so a nested name
                // is also checked in its final location.
                NativeModel3DAssetBundle.ValidatePath(relative);
                relative = prefix + relative;
                NativeModel3DAssetBundle.ValidatePath(relative);
                RegisterPath(relative, directory);
                // The upper 16 bits of the external attributes hold a Unix mode, where 0x4000 and
                // 0x8000 are the directory and regular-file type bits and 0 means no mode was
                // recorded. Files must also not carry the MS-DOS directory attribute 0x10, and
                // directory entries must be empty.
                int type = (entry.ExternalAttributes >> 16) & 0xf000;
                if (directory
                    ? (type != 0 && type != 0x4000) || entry.Length != 0 || entry.Crc32 != 0
                    : (type != 0 && type != 0x8000) || (entry.ExternalAttributes & 0x10) != 0)
                {
                    throw new InvalidDataException("Model ZIP contains a non-regular entry.");
                }
                // Declared uncompressed length is charged before anything is written: 128 MiB per
                // entry and 512 MiB over all levels. The budget is written as a subtraction so the
                // sum cannot overflow.
                if (entry.Length > 128L * 1024 * 1024
                    || entry.Length > 512L * 1024 * 1024 - _total)
                {
                    throw new InvalidDataException("Model ZIP exceeds its resource byte budget.");
                }
                _total += entry.Length;
                string target = GetPath(relative);
                if (directory)
                {
                    Directory.CreateDirectory(target);
                    NativeModel3DAssetBundle.EnsureNoReparsePoints(root, Path.Combine(target, "probe"));
                    continue;
                }
                // Parent directories may be absent when the archive lists no explicit directory
                // entries, so they are created here before the reparse-point check.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                NativeModel3DAssetBundle.EnsureNoReparsePoints(root, target);
                await CopyEntryAsync(entry, target, cancellationToken).ConfigureAwait(false);
                // Model and nested-ZIP detection use the prefixed path, so a model inside a nested
                // archive is reported as, for example, "pack.zip.contents/car.glb".
                if (NativeModel3DArchive.IsModel(relative))
                {
                    Models.Add(relative);
                }
                // Nested archives are only collected here and are opened after the loop, once
                // every file at this level has been written.
                if (relative.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    nested.Add(relative);
                }
            }

            foreach (string archivePath in nested)
            {
                // A nested archive extracts beside itself into "<name>.contents". The ContainsKey
                // test rejects the case where an outer entry already claimed that name, such as
                // "a.zip.contents/x" in the outer ZIP.
                string nestedPrefix = archivePath + ".contents";
                NativeModel3DAssetBundle.ValidatePath(nestedPrefix);
                if (_paths.ContainsKey(nestedPrefix.Normalize(NormalizationForm.FormC)))
                {
                    throw new InvalidDataException("Nested model ZIP conflicts with an existing directory.");
                }
                RegisterPath(nestedPrefix, directory: true);
                // Reads back the file that was just written and CRC-verified, which gives the
                // directory validator the seekable stream it needs.
                await using var input = new FileStream(
                    GetPath(archivePath),
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    81920,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                await ExtractAsync(input, nestedPrefix + "/", depth + 1, cancellationToken).ConfigureAwait(false);
            }
        }

        private string GetPath(string relative) =>
            Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// Walks each slash-separated prefix, so "a/b/c.obj" registers "a", "a/b" and then
        /// "a/b/c.obj". A file never matches an existing key, and an existing file never becomes a
        /// parent. Spellings differing only by case or normalization clash ("A/x" after "a/y"), and
        /// an explicit entry may not repeat. An explicit directory entry after an implied one
        /// ("d/x" then "d/") only marks it exact.
        /// </summary>
        private void RegisterPath(string path, bool directory)
        {
            int separator = path.IndexOf('/');
            while (true)
            {
                bool leaf = separator < 0;
                string sample = leaf ? path : path[..separator];
                string key = sample.Normalize(NormalizationForm.FormC);
                bool requiredDirectory = !leaf || directory;
                if (_paths.TryGetValue(key, out var previous))
                {
                    if (!previous.Directory || !requiredDirectory
                        || !string.Equals(previous.Sample, sample, StringComparison.Ordinal)
                        || (leaf && previous.Exact))
                    {
                        throw new InvalidDataException("Model ZIP contains colliding paths.");
                    }
                    if (leaf)
                    {
                        _paths[key] = (sample, true, true);
                    }
                }
                else
                {
                    _paths.Add(key, (sample, requiredDirectory, leaf));
                }
                if (leaf)
                {
                    break;
                }
                separator = path.IndexOf('/', separator + 1);
            }
        }

        private async Task CopyEntryAsync(
            ZipArchiveEntry entry,
            string target,
            CancellationToken cancellationToken)
        {
            await using Stream input = entry.Open();
            // CreateNew fails if the target already exists, so two entries can never write to the
            // same file.
            await using var output = new FileStream(
                target,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                81920,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            long copied = 0;
            uint crc = 0xffffffff;
            while (true)
            {
                int read = await input.ReadAsync(_buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                // Each read is checked against the declared length as it arrives, so a member that
                // inflates beyond its header fails before the excess is written.
                if (read > entry.Length - copied)
                {
                    throw new InvalidDataException("Model ZIP member exceeds its declared length.");
                }
                for (int value = 0; value < read; value++)
                {
                    crc = (crc >> 8) ^ NativeModel3DArchive.CrcTable[(byte)(crc ^ _buffer[value])];
                }
                await output.WriteAsync(_buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                copied += read;
            }
            // The CRC is inverted at the end, matching its 0xFFFFFFFF start. A stream that ends
            // short of the declared length is also caught here.
            if (copied != entry.Length || ~crc != entry.Crc32)
            {
                throw new InvalidDataException("Model ZIP member failed length or CRC verification.");
            }
        }
    }

    /// <summary>
    /// The extension match ignores case, so "CAR.GLB" counts as a model; a path with no extension
    /// yields "" and does not.
    /// </summary>
    private static bool IsModel(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".glb" or ".obj" or ".fbx" or ".dae" or ".3ds" or ".stl" or ".ply" or ".gltf" => true,
        _ => false
    };

    private static readonly uint[] CrcTable = CreateCrcTable();

    /// <summary>
    /// Builds the reflected CRC-32 lookup table used by ZIP, from the polynomial 0xEDB88320, one
    /// entry per byte value.
    /// </summary>
    private static uint[] CreateCrcTable()
    {
        var table = new uint[256];
        for (uint index = 0; index < table.Length; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value >> 1) ^ ((value & 1) == 0 ? 0u : 0xedb88320u);
            }
            table[index] = value;
        }
        return table;
    }
}

/// <summary>
/// Checks the raw ZIP directory structure against the limits the extractor accepts, and leaves the
/// stream at position 0 for the library reader.
/// </summary>
internal static class NativeModel3DArchiveDirectory
{
    internal static async Task ValidateAsync(
        Stream source,
        int maximumEntries,
        CancellationToken cancellationToken)
    {
        if (source.Length < 22)
        {
            throw new InvalidDataException("Model ZIP footer is truncated.");
        }

        // The footer is 22 bytes plus a comment of up to 65535 bytes, so only that tail is read.
        // For a 100-byte file the whole file is read and the scan starts at index 78.
        byte[] tail = new byte[(int)Math.Min(source.Length, 22 + ushort.MaxValue)];
        source.Position = source.Length - tail.Length;
        await source.ReadExactlyAsync(tail, cancellationToken).ConfigureAwait(false);
        int footer = tail.Length - 22;
        // Scans backward for the end-of-central-directory signature. The match must carry a
        // comment length ending exactly at end of file, so signature bytes inside a comment or in
        // trailing data are rejected.
        while (footer >= 0
            && BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(footer)) != 0x06054b50)
        {
            footer--;
        }
        if (footer < 0
            || footer + 22 + BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(footer + 20))
                != tail.Length)
        {
            throw new InvalidDataException("Model ZIP footer is missing or ambiguous.");
        }
        Memory<byte> record = tail.AsMemory(footer, 22);
        int count = BinaryPrimitives.ReadUInt16LittleEndian(record.Span[10..]);
        long size = BinaryPrimitives.ReadUInt32LittleEndian(record.Span[12..]);
        long offset = BinaryPrimitives.ReadUInt32LittleEndian(record.Span[16..]);
        // Fields 4 and 6 are disk numbers and field 8 is this disk's entry count; nonzero disks or
        // mismatched counts mean a multipart archive. The size cap of 12334 bytes per entry equals
        // a 46-byte header plus the 4096-byte limits on name, extra and comment below. The
        // directory must end exactly where the footer starts.
        if (BinaryPrimitives.ReadUInt16LittleEndian(record.Span[4..]) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(record.Span[6..]) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(record.Span[8..]) != count
            || count < 1 || count > maximumEntries
            || size > maximumEntries * 12334L
            || offset + size != source.Length - tail.Length + footer)
        {
            throw new InvalidDataException("Model ZIP directory is oversized, multipart or ZIP64.");
        }

        source.Position = offset;
        byte[] header = new byte[46];
        byte[] extra = new byte[4096];
        for (int index = 0; index < count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each header read is bounded by the declared directory size, so a count larger than
            // the real records fails here instead of reading into the footer.
            if (offset + size - source.Position < header.Length)
            {
                throw new InvalidDataException("Model ZIP directory is truncated.");
            }
            await source.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            int flags = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8));
            int method = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10));
            int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(28));
            int extraLength = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(30));
            int commentLength = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(32));
            long compressedSize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20));
            long length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(24));
            long local = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(42));
            // Only flag bits 1 to 3 and 11 are allowed, so encryption (bit 0) is rejected. The
            // method must be stored (0) or deflate (8), and stored entries must have equal sizes
            // with no compression options. Offset 34 is the starting disk. Each 30-byte local
            // header plus its data must lie before the directory.
            if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x02014b50
                || (flags & ~0x80E) != 0
                || method is not (0 or 8)
                || (method == 0 && (flags & 6) != 0)
                || nameLength is 0 or > 4096
                || extraLength > extra.Length
                || commentLength > 4096
                || BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(34)) != 0
                || length > 128L * 1024 * 1024
                || local + 30 + compressedSize > offset
                || (method == 0 && compressedSize != length)
                || source.Position + nameLength + extraLength + commentLength > offset + size)
            {
                throw new InvalidDataException("Model ZIP member metadata is invalid or unsupported.");
            }
            await source.ReadExactlyAsync(extra.AsMemory(0, nameLength), cancellationToken).ConfigureAwait(false);
            // Names must decode as strict UTF-8 even when the UTF-8 flag is clear; the throwing
            // encoding is what turns invalid bytes into this exception.
            try { StrictUtf8.GetCharCount(extra.AsSpan(0, nameLength)); }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException("Model ZIP member name is not valid UTF-8.", exception);
            }
            await source.ReadExactlyAsync(extra.AsMemory(0, extraLength), cancellationToken).ConfigureAwait(false);
            int extraOffset = 0;
            // Walks extra-field records made of a 2-byte id and a 2-byte length. Id 1 is the ZIP64
            // extended information field, and a record running past the block is rejected.
            while (extraOffset < extraLength)
            {
                if (extraLength - extraOffset < 4)
                {
                    throw new InvalidDataException("Model ZIP extra field is truncated.");
                }
                ushort field = BinaryPrimitives.ReadUInt16LittleEndian(extra.AsSpan(extraOffset));
                int fieldLength = BinaryPrimitives.ReadUInt16LittleEndian(extra.AsSpan(extraOffset + 2));
                if (field == 1 || fieldLength > extraLength - extraOffset - 4)
                {
                    throw new InvalidDataException("Model ZIP extra field is ZIP64 or invalid.");
                }
                extraOffset += 4 + fieldLength;
            }
            source.Seek(commentLength, SeekOrigin.Current);
        }
        // Leftover bytes mean the directory holds more records than its count states.
        if (source.Position != offset + size)
        {
            throw new InvalidDataException("Model ZIP directory count does not match its contents.");
        }
        // Rewinds so ZipArchive reads from the start.
        source.Position = 0;
    }

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}
