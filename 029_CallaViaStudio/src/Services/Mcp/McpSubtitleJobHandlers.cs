/*
 * Registers two MCP application jobs, subtitle generation and soft-subtitle attachment, which
 * share one runner. The runner strictly parses the JSON parameters and checks that the inputs are
 * non-empty absolute files. It then creates a uniquely named child directory under the requested
 * output directory and lets the subtitle coordinator write into it. Afterwards only the output
 * file and its metadata sidecar are kept: disposing the owned directory deletes every other file,
 * or the whole directory if nothing was preserved.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Services.Subtitles;

namespace CallaVia.Studio.Services.Mcp;

internal static class McpSubtitleJobHandlers
{
    /// <summary>
    /// Web defaults use camelCase names, and disallowing unmapped members rejects any parameter the
    /// parameter type does not declare.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal static IEnumerable<McpApplicationJobHandler> Create(
        SubtitleJobCoordinator coordinator)
    {
        yield return new McpApplicationJobHandler(
            "subtitles.generate",
            false,
            (context, json, token) => RunAsync(
                coordinator, SubtitleJobOperation.GenerateSubtitles, context, json, token));
        yield return new McpApplicationJobHandler(
            "subtitles.attach",
            false,
            (context, json, token) => RunAsync(
                coordinator, SubtitleJobOperation.AttachSoftSubs, context, json, token));
    }

    private static async Task<object> RunAsync(
        SubtitleJobCoordinator coordinator,
        SubtitleJobOperation operation,
        McpApplicationJobContext context,
        string json,
        CancellationToken token)
    {
        // MaxDepth 4 limits nesting. The root's property names are scanned before deserializing,
        // so a repeated name is rejected here instead of being resolved by the deserializer.
        using var parsed = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in parsed.RootElement.EnumerateObject())
            if (!names.Add(property.Name))
                throw new ArgumentException("Duplicate subtitle job parameter.");
        var arguments = JsonSerializer.Deserialize<McpSubtitleJobParameters>(parsed.RootElement, Options)
            ?? throw new ArgumentException("Subtitle job parameters are required.");
        var video = RequireFile(arguments.VideoPath);
        // The subtitle path is optional; when given, it goes through the same checks as the video.
        var subtitles = arguments.SubtitlePath is null ? null : RequireFile(arguments.SubtitlePath);
        if (!Path.IsPathFullyQualified(arguments.OutputDirectory))
            throw new ArgumentException("The output directory must be an existing absolute local directory.");
        token.ThrowIfCancellationRequested();
        var parent = RecordingDirectoryAuthority.Acquire(
            Path.GetFullPath(arguments.OutputDirectory), false);
        // A fresh GUID in "N" form gives a unique child name, so the job writes only into a
        // directory it created itself.
        var name = "callavia-subtitles-" + Guid.NewGuid().ToString("N");
        var owner = new OwnedDirectory(parent, name);
        try
        {
            // Create marks the directory as created before opening it, so if opening fails,
            // disposal still cleans it up.
            owner.Create();
            context.Progress.Report((0, 1));
            var output = await context.InvokeTaskAsync(
                () => coordinator.RunOwnedFileJobAsync(operation, video, owner.DirectoryPath, subtitles, token),
                token).ConfigureAwait(false);
            var result = new
            {
                action = operation == SubtitleJobOperation.GenerateSubtitles ? "generateSrt" : "attachSoftSubs",
                file = output,
                outputDirectory = owner.DirectoryPath,
                destructive = operation == SubtitleJobOperation.GenerateSubtitles,
                overwroteExistingFiles = false,
                conflictingFilesDetected = false
            };
            // The sidecar path depends on the operation. Both files are checked and recorded as
            // the only files disposal keeps.
            owner.PreserveOutput(
                output,
                operation == SubtitleJobOperation.GenerateSubtitles
                    ? SubtitleArtifactMetadataStore.GetMetadataPath(output)
                    : SubtitleMuxArtifactMetadataStore.GetMetadataPath(output));
            // The workflow result is the commit evidence; owned sidecars are
            // validated artifacts rather than independently published files.
            context.RecordCommitted(result);
            context.Progress.Report((1, 1));
            // Disposal runs inside the try, so a cleanup failure on the success path also reaches
            // the catch below, which disposes again and reports both failures.
            await owner.DisposeAsync().ConfigureAwait(false);
            return result;
        }
        catch (Exception failure)
        {
            try { await owner.DisposeAsync().ConfigureAwait(false); }
            catch (Exception cleanupFailure)
            {
                // A retained cleanup failure must not blind the caller to a
                // committed operation. Preserve the committed journal and the
                // owned-root reconciliation contract instead.
                throw new McpApplicationJobCleanupException(
                    new AggregateException(failure, cleanupFailure),
                    owner);
            }
            // When cleanup succeeds, the original failure propagates unchanged.
            throw;
        }
    }
    /// <summary>
    /// Owns the job's child directory and also takes the parent authority: DisposeAsync disposes
    /// both.
    /// </summary>
    private sealed class OwnedDirectory(RecordingDirectoryAuthority parent, string name)
        : IAsyncDisposable
    {
        private RecordingDirectoryAuthority? _child;
        private bool _created;
        /// <summary>
        /// Stays null until PreserveOutput succeeds; null means nothing was published, so disposal
        /// removes the whole directory.
        /// </summary>
        private HashSet<string>? _publishedFiles;
        private bool _disposed;
        internal string DirectoryPath => _child?.DirectoryPath
            ?? throw new InvalidOperationException("The output directory was not acquired.");
        internal void Create()
        {
            parent.CreateChildDirectory(name);
            _created = true;
            _child = parent.OpenChild(name);
        }
        internal void PreserveOutput(string output, string metadata)
        {
            // Paths compare case-insensitively on Windows and ordinally elsewhere.
            var scope = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var publishedNames = new HashSet<string>(
                OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            foreach (var artifact in new[] { output, metadata })
            {
                // Each artifact must be absolute and sit directly in the owned directory; a file
                // in a subdirectory or anywhere else fails.
                if (!Path.IsPathFullyQualified(artifact) ||
                    !string.Equals(
                        Path.GetDirectoryName(Path.GetFullPath(artifact)), DirectoryPath, scope))
                    throw new IOException("The subtitle service published outside its owned output directory.");
                // Opening through the child authority requires the file to be there, and a
                // zero-length artifact is rejected.
                using var file = _child!.OpenRead(Path.GetFileName(artifact));
                if (file.Length == 0)
                    throw new IOException("The published subtitle artifact is empty.");
                publishedNames.Add(Path.GetFileName(artifact));
            }
            // Assigned only after both artifacts pass, so a failed check leaves nothing marked as
            // kept.
            _publishedFiles = publishedNames;
        }
        public ValueTask DisposeAsync()
        {
            // A repeat call after a completed disposal does nothing.
            if (_disposed) return default;
            if (_created)
            {
                // Reopens the child when Create threw after the directory was created.
                _child ??= parent.OpenChild(name);
                // The inventory is read with a bound of 16 names; if the read fails, disposal
                // throws before deleting anything.
                if (!_child.TryReadNames(16, out var names))
                    throw new IOException("Subtitle output cleanup exceeded its bounded file inventory.");

                // Example: with the output and its sidecar published, any other file in the
                // directory is deleted. With nothing published, every file is deleted and then the
                // directory itself.
                foreach (var file in names)
                    if (_publishedFiles?.Contains(file) != true)
                        _child.DeleteRegularFile(file, null);
                if (_publishedFiles is null)
                    parent.DeleteChildDirectory(name, _child);
            }
            _child?.Dispose();
            // The parent authority is disposed as well, whether or not a child was ever created.
            parent.Dispose();
            _disposed = true;
            return default;
        }
    }
    private static string RequireFile(string? path)
    {
        // Blank, over-long (more than 32,768 characters) or relative paths are rejected before the
        // path is normalized.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 32_768 || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("Subtitle input must be an existing absolute local file.");
        var full = Path.GetFullPath(path);
        // Opening through a directory authority requires the file to exist. An empty file fails
        // with InvalidDataException rather than ArgumentException.
        using (var directory = RecordingDirectoryAuthority.Acquire(
            Path.GetDirectoryName(full), false))
        using (var stream = directory.OpenRead(Path.GetFileName(full)))
        {
            if (stream.Length == 0)
                throw new InvalidDataException("Subtitle input is empty.");
        }
        return full;
    }
}
