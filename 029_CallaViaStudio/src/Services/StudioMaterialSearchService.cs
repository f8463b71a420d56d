using System.Collections.Concurrent;
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

public sealed class StudioMaterialSearchService
{
    private static readonly HashSet<string> SupportedExtensions = new(
        new[] { ".vlsp", ".vlss", ".mp4", ".mkv", ".mov", ".ts" }, StringComparer.OrdinalIgnoreCase);
    private const int MaximumResults = 500;
    private const string RejectedTakesFolderName = "Забракованные дубли";
    private readonly ConcurrentDictionary<string, ScenarioNameCacheEntry> _scenarioNames = new(StringComparer.OrdinalIgnoreCase);
    private Task<RecordingLibraryRead>? _libraryReadTask;
    private readonly Lock _libraryReadGate = new();
    private readonly Func<string, FileAttributes> _libraryAttributes = File.GetAttributes;
    private readonly TimeSpan _libraryReadBudget = TimeSpan.FromSeconds(10);
    private readonly TimeProvider _libraryClock = TimeProvider.System;

    public StudioMaterialSearchService() { }

    internal StudioMaterialSearchService(Func<string, FileAttributes> attributes, TimeSpan budget, TimeProvider? clock = null)
    {
        _libraryAttributes = attributes;
        _libraryReadBudget = budget;
        _libraryClock = clock ?? TimeProvider.System;
    }

    public Task<IReadOnlyList<StudioMaterialSearchResult>> SearchAsync(IEnumerable<string> savedPaths, string query, CancellationToken cancellationToken, bool videosOnly = false)
    {
        // A null query becomes an empty one, and an empty query matches every file.
        var normalizedQuery = query?.Trim() ?? string.Empty;
        // Blank paths, paths that cannot be normalized and paths that no longer exist are dropped,
        // and duplicates are removed without regard to case. A null path list searches nothing.
        var normalizedPaths = (savedPaths ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(TryNormalizeRoot)
            .Where(path => path is not null)
            .Select(path => path!)
            .Where(path => Directory.Exists(path) || File.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // UI callers must stay responsive; tests can await this directly.
        return Task.Run(() => SearchCoreAsync(normalizedPaths, normalizedQuery, cancellationToken, videosOnly), cancellationToken);
    }

    private async Task<IReadOnlyList<StudioMaterialSearchResult>> SearchCoreAsync(
        IReadOnlyList<string> savedPaths,
        string query,
        CancellationToken cancellationToken,
        bool videosOnly)
    {
        var results = new List<StudioMaterialSearchResult>();
        var resultPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = savedPaths.Where(Directory.Exists).ToArray();
        foreach (var filePath in savedPaths.Where(File.Exists))
        {
            await AddFileIfMatchingAsync(results, resultPaths, filePath, query, cancellationToken, videosOnly).ConfigureAwait(false);
        }
        // The directories are pushed in reverse so that the first saved folder is popped and
        // walked first. Saved file paths are matched before any folder is walked.
        var pending = new Stack<string>(directories.Reverse());
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // MaximumResults caps the results, but because the cap is checked only between files, the
        // walk stops at exactly 500 results.
        while (pending.Count > 0 && results.Count < MaximumResults)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();
            // Neither a nested saved folder nor a reparse loop can be walked
            // twice. The visited set is bounded by the directory tree itself;
            // MaximumResults bounds the returned payload.
            if (!visited.Add(directory))
                continue;
            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(directory);
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
            {
                continue;
            }
            try
            {
                foreach (var path in entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var isDirectory = Directory.Exists(path);
                    if (!isDirectory)
                        await AddFileIfMatchingAsync(results, resultPaths, path, query, cancellationToken, videosOnly).ConfigureAwait(false);
                    // The limit is checked after each entry so that the walk stops as soon as 500
                    // results are reached, without finishing the current folder.
                    if (results.Count >= MaximumResults)
                        break;
                    // A reparse point can point back into the enclosing tree.
                    // Skip recursively, but do not suppress ordinary files in
                    // the same folder, including portable horizontal/vertical
                    // exports whose filesystem attributes are reparse data.
                    if (isDirectory && !IsReparsePoint(path) && !(videosOnly && Path.GetFileName(path) == RejectedTakesFolderName))
                        pending.Push(path);
                }
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
            {
                continue;
            }
        }
        // The results are sorted by display name only at the end, so which 500 files are kept
        // depends on the walk order and not on the sort.
        return results
            .OrderBy(result => result.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private async Task AddFileIfMatchingAsync(
        ICollection<StudioMaterialSearchResult> results,
        ISet<string> resultPaths,
        string path,
        string query,
        CancellationToken cancellationToken,
        bool videosOnly)
    {
        var extension = Path.GetExtension(path);
        if (videosOnly
            ? !MediaFileFormats.Matches(path, MediaFileFormats.VideoPatterns)
            : !SupportedExtensions.Contains(extension))
            return;
        var name = string.Equals(extension, ".vlss", StringComparison.OrdinalIgnoreCase)
            ? await GetScenarioNameAsync(path, cancellationToken).ConfigureAwait(false)
            : Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        if (name is null)
            return;
        // A file is skipped when its name is empty, when a non-empty query does not appear in the
        // name (current culture, case ignored), or when its path was already added. With an empty
        // query, every supported file matches.
        if (name.Length == 0 ||
            query.Length > 0 &&
            !name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            !resultPaths.Add(path))
            return;
        results.Add(new StudioMaterialSearchResult(name, path, false, IsStudioDocumentExtension(extension)));
    }

    private static bool IsStudioDocumentExtension(string extension) =>
        string.Equals(extension, ".vlsp", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(extension, ".vlss", StringComparison.OrdinalIgnoreCase);

    private async Task<string?> GetScenarioNameAsync(string path, CancellationToken cancellationToken)
    {
        // Cache by path, length and timestamp; a listing must not reopen and parse
        // an unchanged large scenario ZIP on every search keystroke.
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            // Reading Length forces the file to be checked now, so a missing or unreadable file
            // fails here and returns null.
            _ = info.Length;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // The cached name is reused only when both the length and the UTC write time match. An
        // entry holding a null name is also reused, so an unreadable scenario is not parsed again
        // until the file changes.
        if (_scenarioNames.TryGetValue(path, out var cached) &&
            cached.Length == info.Length &&
            cached.LastWriteTimeUtc == info.LastWriteTimeUtc)
        {
            return cached.Name;
        }

        // Search is read-only; here we use a bounded untrusted read.
        string? name = null;
        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                bufferSize: 64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var document = await CallaVia.Studio.Services.Mini.Scenarios.VlScenario.VlScenarioContractValidator
                .ValidateUntrustedAsync(stream, cancellationToken)
                .ConfigureAwait(false);
            name = document.Name;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or CallaVia.Studio.Services.Mini.Scenarios.VlScenario.VlScenarioContractException)
        {
            // A damaged scenario is cached without a name; hostile or unreadable
            // metadata never escapes the background filesystem enumeration.
        }

        // A failed parse is stored here as well, with a null name, and a null name keeps the file
        // out of the results.
        _scenarioNames[path] = new ScenarioNameCacheEntry(info.LastWriteTimeUtc, info.Length, name);
        return name;
    }

    private static string? TryNormalizeRoot(string root)
    {
        try { return Path.GetFullPath(root); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            return null;
        }
    }
    private static bool IsReparsePoint(string path)
    {
        try { return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint); }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            // An attribute read that fails is treated as a reparse point, so an unreadable folder
            // is not descended into.
            return true;
        }
    }

    // The detached I/O operation must not retain the watcher's update object:
    // this call only produces a bounded, immutable library snapshot.
    internal async Task<RecordingLibraryRead> ReadRecordingLibraryAsync(
        string root,
        string[] knownPaths,
        string query,
        CallaVia.Studio.Services.Recording.RecordedTakeOrigins? origins,
        // The caller owns only its watcher observation. Re-read and SMB I/O
        // operations continue independently, protected by the service budget,
        // so a shorter watcher tick cannot create ordered cancellations.
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? preferredSoftSubsPaths = null,
        bool checkKnown = true)
    {
        using var deadline = new CancellationTokenSource(_libraryReadBudget, _libraryClock);
        using var observation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        try
        {
            CancellationTokenSource? operation;
            Task<RecordingLibraryRead> task;
            // Waits for a read already in flight instead of starting a second one, so at most one
            // library read runs at a time. The loop repeats until this call either starts its own
            // operation or is cancelled.
            while (true)
            {
                var token = observation.Token;
                token.ThrowIfCancellationRequested();
                operation = null;
                using (_libraryReadGate.EnterScope())
                {
                    // While a read is active, later callers share it even though their root, query
                    // or known paths may differ from the ones it was started with.
                    if (_libraryReadTask is { IsCompleted: false } active)
                        task = active;
                    else
                    {
                        // A read started here gets a fresh budget of its own and is not linked to
                        // the caller's token. Cancelling the caller therefore never aborts a read
                        // that other callers may be sharing.
                        operation = new CancellationTokenSource(_libraryReadBudget, _libraryClock);
                        var owner = operation;
                        task = Task.Run(() => ReadRecordingLibraryCoreAsync(root, knownPaths, query, origins, owner.Token, preferredSoftSubsPaths, checkKnown));
                        _libraryReadTask = task;
                        _ = task.ContinueWith(completed =>
                        {
                            // No observation thread reads the token's internal
                            // wait handle during a late abort, so completion is
                            // a safe cleanup point for this one operation. The
                            // same gate protects ownership transitions.
                            using (_libraryReadGate.EnterScope())
                                owner.Dispose();
                            if (completed.Exception is { } exception)
                                DiagnosticsLogger.Error("RecordingLibrary", exception);
                        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    }
                }
                if (operation is not null)
                    break;
                // After waiting on another caller's read, the loop goes round again: a new read
                // starts if the finished one was faulted or if its result is still wanted.
                try { await task.WaitAsync(observation.Token).ConfigureAwait(false); }
                catch (Exception) when (task.IsCompleted && !observation.IsCancellationRequested)
                {
                    // A faulted generation triggers the next observation. The
                    // original fault is logged by its private continuation and
                    // must not replace the caller's ordered cancellation.
                }
            }
            // Observation cancellation is not authority to abort SMB I/O. The
            // caller stops updating its display; the bounded operation owns its
            // file handles and observes only the service budget/application.
            try { return await task.WaitAsync(observation.Token).ConfigureAwait(false); }
            finally
            {
                // The finally block cancels the read only when this call started it, it is
                // still running and the caller's own token was not cancelled, so only the budget
                // ends it. The cancel happens under the same gate as the disposal in the
                // continuation, so a disposed source is never cancelled.
                using (_libraryReadGate.EnterScope())
                    if (!task.IsCompleted && !cancellationToken.IsCancellationRequested) operation.Cancel();
            }
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new IOException("Не удалось обновить список записей за отведённое время.", exception);
        }
    }

    private async Task<RecordingLibraryRead> ReadRecordingLibraryCoreAsync(
        string root,
        string[] knownPaths,
        string query,
        CallaVia.Studio.Services.Recording.RecordedTakeOrigins? origins,
        CancellationToken token,
        IReadOnlyDictionary<string, string>? preferredSoftSubsPaths,
        bool checkKnown)
    {
        var removed = new List<string>();
        // Paths are compared ignoring case only on Windows, because other file systems treat names
        // that differ in case as separate files.
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var artifacts = new Dictionary<string, CallaVia.Studio.Services.Recording.RecordedTakeArtifacts>(comparer);
        var knownSet = new HashSet<string>(knownPaths, comparer);
        if (checkKnown)
        {
            foreach (var path in knownSet)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Only missing/undiscoverable files are removed. No file is
                    // locked and no existing take is otherwise rewritten.
                    _ = _libraryAttributes(path);
                    token.ThrowIfCancellationRequested();
                    var preferredSoftSubsPath = preferredSoftSubsPaths?.GetValueOrDefault(path);
                    artifacts[path] = CallaVia.Studio.Services.Recording.RecordedTakeArtifacts.Read(path, preferredSoftSubsPath);
                }
                catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
                {
                    removed.Add(path);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
            }
        }
        token.ThrowIfCancellationRequested();
        var normalized = TryNormalizeRoot(root);
        IReadOnlyList<StudioMaterialSearchResult> search = normalized is null
            ? Array.Empty<StudioMaterialSearchResult>()
            : await SearchCoreAsync([normalized], query.Trim(), token, videosOnly: true).ConfigureAwait(false);

        var added = new List<RecordingLibraryFile>();
        // Studio documents are left out, so only video files are considered as new takes.
        foreach (var result in search.Where(result => !result.CanOpenInStudio))
        {
            token.ThrowIfCancellationRequested();
            if (knownSet.Contains(result.FullPath)) continue;
            try
            {
                var info = new FileInfo(result.FullPath);
                // A file that has disappeared, or that the origins object still reports as active,
                // is not added this time. It can be picked up on a later read.
                if (!info.Exists || origins?.IsActive(result.FullPath) == true) continue;
                var origin = origins is null
                    ? null
                    : await origins.ReadAsync(result.FullPath, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                artifacts[result.FullPath] = CallaVia.Studio.Services.Recording.RecordedTakeArtifacts.Read(result.FullPath, null);
                added.Add(new RecordingLibraryFile(
                    result.FullPath,
                    origin?.RecordedAt.LocalDateTime ?? info.LastWriteTime,
                    origin));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        token.ThrowIfCancellationRequested();
        return new RecordingLibraryRead(
            removed.ToArray(),
            added.ToArray(),
            search.Count >= MaximumResults,
            artifacts);
    }
    private sealed record ScenarioNameCacheEntry(
        DateTime LastWriteTimeUtc,
        long Length,
        string? Name);
}
