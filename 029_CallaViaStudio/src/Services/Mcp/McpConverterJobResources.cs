/*
 * Holds the resources a converter job owns and releases them in reverse registration order, unless
 * Transfer first hands one over to the caller. Static helpers check output paths and stage an
 * input copy under a 512 MiB budget, verifying that the source file was unchanged by the copy and
 * returning the staged file's SHA-256. Storage contexts are wrapped so that releasing them also
 * deletes their resource directory tree through directory handles. McpConverterOutput rolls back
 * its artifact on dispose unless Publish succeeded.
 */
using System.Security.Cryptography;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Services.Mcp;

internal sealed class McpConverterJobResources : IAsyncDisposable
{
    internal const long MaximumFileBytes = 512L * 1024 * 1024;
    private readonly List<(object Owner, Func<ValueTask> Dispose)> _owners = [];

    /// <summary>
    /// The entry is keyed by the storage itself but disposes through the wrapper, so
    /// Transfer(storage) still finds it and cleanup also removes the directory.
    /// </summary>
    internal ProjectStorageContext OwnStorage(ProjectStorageContext storage)
    {
        var owner = new ConverterStorage(storage);
        _owners.Add((storage, owner.DisposeAsync));
        return storage;
    }

    internal T Own<T>(T owner) where T : IAsyncDisposable
    {
        _owners.Add((owner, owner.DisposeAsync));
        return owner;
    }

    internal T OwnDisposable<T>(T owner) where T : IDisposable
    {
        _owners.Add((owner, () => { owner.Dispose(); return ValueTask.CompletedTask; }));
        return owner;
    }

    /// <summary>
    /// Only the first entry matching by reference is removed; a resource registered twice stays
    /// owned once.
    /// </summary>
    internal void Transfer(object owner)
    {
        int index = _owners.FindIndex(entry => ReferenceEquals(entry.Owner, owner));
        if (index < 0) throw new InvalidOperationException("The resource is not owned by this job.");
        _owners.RemoveAt(index);
    }

    internal static string ValidatePath(string path, string format)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 4096 || !Path.IsPathFullyQualified(path) || path.Any(char.IsControl) || path.IndexOf('\0') >= 0)
            throw new ArgumentException("Use a bounded absolute local file path.", nameof(path));
        // The extension check uses the supported form returned by the policy, and that form is
        // what callers receive.
        string full = RecordingOutputPathPolicy.EnsureSupported(path);
        if (!Path.GetExtension(full).Equals("." + format, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The file extension must match the declared converter format.", nameof(path));
        return full;
    }

    internal static async Task<string> CopyInputAsync(string input, string destination, CancellationToken token)
    {
        using RecordingDirectoryAuthority parent = RecordingDirectoryAuthority.Acquire(Path.GetDirectoryName(input));
        using FileStream source = parent.OpenRead(Path.GetFileName(input));
        RetainedFileSnapshot before = RecordingDirectoryAuthority.ReadOpenedFileSnapshot(source.SafeFileHandle);
        // Rejects empty files, files over the budget and files with more than one hard link before
        // anything is written.
        if (before.Links != 1 || before.Length is <= 0 or > MaximumFileBytes) throw new InvalidDataException("The input must be a nonempty single-link regular file within the 512 MiB job budget.");
        // CreateNew makes the copy fail rather than overwrite an existing destination.
        await using (FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.Asynchronous | FileOptions.SequentialScan))
            await CopyBoundedAsync(source, output, before.Length, token).ConfigureAwait(false);
        // The snapshot taken through the same open handle is compared afterwards, so a file that
        // grew, shrank or changed identity mid-copy fails the job.
        if (before != RecordingDirectoryAuthority.ReadOpenedFileSnapshot(source.SafeFileHandle)) throw new IOException("The input identity or contents changed during snapshotting.");
        using FileStream staged = File.OpenRead(destination);
        // The hash is taken from the staged copy, not the source, and is returned as uppercase
        // hex.
        return Convert.ToHexString(await SHA256.HashDataAsync(staged, token).ConfigureAwait(false));
    }

    internal static async Task CopyBoundedAsync(Stream input, Stream output, long expectedLength, CancellationToken token)
    {
        if (expectedLength <= 0 || expectedLength > MaximumFileBytes) throw new InvalidDataException("Converter artifact exceeds the job byte budget.");
        var buffer = new byte[1 << 16];
        long copied = 0;
        // With expectedLength 1000, a read that brings the total to 1024 throws before that chunk
        // is written, so output never exceeds the declared length.
        for (int bytes; (bytes = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0;)
        {
            copied += bytes;
            if (copied > expectedLength) throw new IOException("Converter file changed during transfer.");
            await output.WriteAsync(buffer.AsMemory(0, bytes), token).ConfigureAwait(false);
        }
        // A source that ends early is caught here.
        if (copied != expectedLength) throw new IOException("Converter file length changed during transfer.");
        await output.FlushAsync(token).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        List<Exception>? failures = null;
        // Walking backwards releases the newest resources first; each success is removed at once.
        for (int index = _owners.Count - 1; index >= 0; index--)
        {
            try { await _owners[index].Dispose().ConfigureAwait(false); _owners.RemoveAt(index); }
            catch (Exception ex) { (failures ??= []).Add(ex); break; }
        }
        if (failures is not null) throw new AggregateException("Converter resources remain owned.", failures);
    }

    private sealed class ConverterStorage(ProjectStorageContext storage) : IAsyncDisposable
    {
        /// <summary>
        /// The root is resolved at construction, while the storage context is still live.
        /// </summary>
        private readonly string _root = Path.GetFullPath(storage.ResourceBasePath);

        public async ValueTask DisposeAsync()
        {
            // The context is released before its directory is deleted, and an already-missing
            // directory counts as done.
            await storage.DisposeAsync().ConfigureAwait(false);
            if (!Directory.Exists(_root)) return;
            using var parent = RecordingDirectoryAuthority.Acquire(Path.GetDirectoryName(_root) ?? throw new IOException("Converter storage has no parent."));
            using var root = parent.OpenChild(Path.GetFileName(_root));
            // One budget of 100,000 entries is shared across the whole recursive walk, not granted
            // per directory.
            int remaining = 100_000;
            EmptyDirectory(root, 0, ref remaining);
            parent.DeleteChildDirectory(Path.GetFileName(_root), root);
            if (Directory.Exists(_root)) throw new IOException("Converter storage cleanup is incomplete.");
        }

        private static void EmptyDirectory(RecordingDirectoryAuthority directory, int depth, ref int remaining)
        {
            // Depth beyond 32 levels, or a listing the authority cannot return within the limit,
            // aborts cleanup.
            if (depth > 32 || !directory.TryReadNames(100_000, out string[] names)) throw new IOException("Converter storage cleanup exceeded its bounded inventory.");
            foreach (string name in names)
            {
                if (--remaining < 0) throw new IOException("Converter storage entry budget exceeded.");
                RecordingDirectoryAuthority? child = null;
                // Any entry that cannot be opened as a directory is treated as a file and
                // unlinked.
                try { child = directory.OpenChild(name); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Unlinking through the owning handle removes a link without following its target.
                    try { directory.DeleteRegularFile(name); }
                    catch (Exception deleteEx) { throw new AggregateException("Owned entry could not be retired without following links.", ex, deleteEx); }
                }
                if (child is null) continue;
                // Children are emptied before the directory itself is deleted through its parent
                // handle.
                using (child) { EmptyDirectory(child, depth + 1, ref remaining); directory.DeleteChildDirectory(name, child); }
            }
        }
    }
}

internal sealed class McpConverterOutput : IDisposable
{
    private readonly RetainedOutputArtifact _artifact;
    private bool _published;
    public McpConverterOutput(string path) => _artifact = RetainedOutputArtifact.CreateNew(path);
    internal Stream Stream => _artifact.Stream;
    /// <summary>
    /// The flag is set only after Publish returns, so a failed publish is still rolled back on
    /// dispose.
    /// </summary>
    internal void Publish() { _artifact.Publish(); _published = true; }
    public void Dispose() { if (!_published) _artifact.Rollback(); _artifact.Dispose(); }
}
