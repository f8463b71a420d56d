/*
 * Keeps the list of .vlss scenario files that the kiosk UI shows. Paths the operator chose, saved
 * in AppSettings, come first, then top-level .vlss files from the configured scenario and search
 * directories. All paths are made absolute with Path.GetFullPath and de-duplicated with a comparer
 * that ignores case only on Windows. RefreshAsync validates each file's contents to get its
 * display name and availability. AddPaths, ImportAsync, Delete and SetActive change settings and
 * save them; Delete and SetActive accept only paths found by re-running discovery. A separate
 * in-memory active path drives each entry's IsActive flag.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

namespace CallaVia.Studio.Services.Mini.Scenarios.Desktop;

/// <summary>UI catalog state for the bounded scenario pool.</summary>
internal sealed record MiniScenarioCatalogEntry(
    string Path,
    string DisplayName,
    bool IsAvailable,
    bool IsActive,
    DateTimeOffset? LastModifiedAt)
{
    /// <summary>
    /// Uses the current culture's general short date and time. A missing timestamp shows as an
    /// empty string.
    /// </summary>
    public string LastModifiedText => LastModifiedAt?.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
}

/// <summary>
/// Owns the persisted scenario pool. Directory enumeration remains exact-extension and
/// single-level; user-selected files are canonicalized before insertion into settings.
/// </summary>
internal sealed class MiniScenarioCatalog
{
    /// <summary>
    /// Windows paths are matched case-insensitively and other systems' paths exactly, so "A.vlss"
    /// and "a.vlss" are one file only on Windows.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    private readonly AppSettings _settings;
    /// <summary>
    /// Held in memory only and never saved. It is set by SetActive or MarkRuntimeActive and cleared
    /// by Delete; IsActive is computed from it, not from the saved choice.
    /// </summary>
    private string? _runtimeActivePath;

    internal MiniScenarioCatalog(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Files are validated one at a time in candidate order. Cancellation is checked between files
    /// and also rethrown from the metadata read, so a cancelled refresh throws instead of returning
    /// a partial list.
    /// </summary>
    internal async Task<ImmutableArray<MiniScenarioCatalogEntry>> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var entries = ImmutableArray.CreateBuilder<MiniScenarioCatalogEntry>();
        foreach (var candidate in GetCandidatePaths())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = TryCanonicalize(candidate) ?? candidate;
            var (displayName, available, lastModified) = await ReadDisplayMetadataAsync(path, cancellationToken)
                .ConfigureAwait(false);
            entries.Add(new MiniScenarioCatalogEntry(
                path,
                displayName,
                available,
                _runtimeActivePath is not null && PathComparer.Equals(path, _runtimeActivePath),
                lastModified));
        }

        return entries.ToImmutable();
    }

    // Persisted operator selections come first, then the files found in the searched directories.
    private IEnumerable<string> GetCandidatePaths()
    {
        // One set spans both phases, so a file that is both saved and found in a directory appears
        // once, at its saved position.
        var known = new HashSet<string>(PathComparer);
        foreach (var path in _settings.KioskScenarioPaths)
        {
            var canonical = TryCanonicalize(path);
            if (canonical is not null && known.Add(canonical))
            {
                yield return canonical;
            }
        }

        foreach (var directory in GetScenarioDirectories())
        {
            string[] files;
            try
            {
                // A missing directory contributes no files rather than an error.
                files = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.vlss", SearchOption.TopDirectoryOnly) : [];
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // A directory that cannot be listed is skipped, so one bad search path does not
                // hide the others.
                continue;
            }

            // Sorting with the same comparer gives a stable display order within each directory.
            Array.Sort(files, PathComparer);
            foreach (var file in files)
            {
                var canonical = TryCanonicalize(file);
                if (canonical is not null && known.Add(canonical))
                {
                    yield return canonical;
                }
            }
        }
    }

    // Candidate scenarios are discovered exactly one level below these directories.
    private IEnumerable<string> GetScenarioDirectories()
    {
        var known = new HashSet<string>(PathComparer);
        // The shared scenario directory is searched first, then the extra search directories.
        // Duplicates and blank or invalid entries are dropped.
        foreach (var path in new[] { _settings.KioskScenarioDirectory }.Concat(_settings.KioskScenarioSearchDirectories))
        {
            var canonical = TryCanonicalize(path);
            if (canonical is not null && known.Add(canonical))
            {
                yield return canonical;
            }
        }
    }

    /// <summary>Adds validated file selections to the pool; returns the number newly added.</summary>
    internal int AddPaths(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The saved pool is rebuilt canonical and distinct first, so new paths are compared
        // against cleaned entries.
        var pool = new List<string>(_settings.KioskScenarioPaths.Count);
        var known = new HashSet<string>(PathComparer);
        foreach (var path in _settings.KioskScenarioPaths)
        {
            var canonical = TryCanonicalize(path);
            if (canonical is not null && known.Add(canonical))
            {
                pool.Add(canonical);
            }
        }

        var added = 0;
        foreach (var path in paths)
        {
            var canonical = TryCanonicalize(path);
            // Only the extension is checked here; the file need not exist to enter the pool.
            if (canonical is null || !string.Equals(Path.GetExtension(canonical), ".vlss", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (known.Add(canonical))
            {
                pool.Add(canonical);
                added++;
            }
        }

        // Persist duplicate/malformed cleanup iff the user selected something or the pool itself
        // needed canonical/distinct normalization. Otherwise leave settings untouched.
        if (added > 0 || pool.Count != _settings.KioskScenarioPaths.Count)
        {
            _settings.KioskScenarioPaths = pool;
            _settings.Save();
        }
        return added;
    }

    /// <summary>Copies user-selected scenario files into the shared scenario directory and adds
    /// the imported copies. Existing files are never overwritten; no file is enumerated from the
    /// source or destination tree.</summary>
    internal async Task<IReadOnlyList<string>> ImportAsync(IEnumerable<string> sourcePaths, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        // An invalid shared-directory setting stops the import before any file is touched.
        var directory = TryCanonicalize(_settings.KioskScenarioDirectory)
            ?? throw new InvalidOperationException("The shared scenario directory is invalid.");
        Directory.CreateDirectory(directory);
        var imported = new List<string>();
        foreach (var source in sourcePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var canonicalSource = TryCanonicalize(source);
            // Sources that are invalid, missing or not .vlss are skipped without error.
            if (canonicalSource is null || !File.Exists(canonicalSource)
                || !string.Equals(Path.GetExtension(canonicalSource), ".vlss", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var destination = GetUniqueImportPath(directory, Path.GetFileName(canonicalSource));
            // Stage beside the destination and publish with a non-overwriting rename so a cancelled
            // or interrupted copy never leaves a truncated candidate under a .vlss name.
            var staging = destination + ".import-" + Guid.NewGuid().ToString("N");
            try
            {
                await using (var input = new FileStream(canonicalSource, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                await using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
                // If another file has taken the destination since the name was chosen, Move throws
                // instead of replacing it, and the finally block removes the staged copy.
                File.Move(staging, destination, overwrite: false);
                imported.Add(destination);
            }
            finally
            {
                // After a successful Move the staging path no longer exists, so this deletes only
                // copies left by a failed or cancelled step.
                if (File.Exists(staging))
                {
                    File.Delete(staging);
                }
            }
        }

        // The pool is updated once, after the loop; an exception from any file leaves this call
        // before reaching here.
        AddPaths(imported);
        return imported;
    }

    private static string GetUniqueImportPath(string directory, string fileName)
    {
        // The result always ends in lowercase ".vlss". Example: if "deck.vlss" exists, the
        // candidates tried are "deck_2.vlss", then "deck_3.vlss", and so on.
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var candidate = Path.Combine(directory, baseName + ".vlss");
        var suffix = 2;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(directory, $"{baseName}_{suffix}.vlss");
            suffix++;
        }
        return candidate;
    }

    /// <summary>Deletes a cataloged or otherwise pooled scenario file and drops it from the pool
    /// and active selection. Returns false (touching nothing) when the canonical path does not
    /// belong to the candidate pool, so an unvalidated caller string can never reach File.Delete.</summary>
    internal bool Delete(string path)
    {
        var canonical = TryCanonicalize(path);
        if (canonical is null || !BelongsToPool(canonical))
        {
            return false;
        }

        // The new pool is computed before the file is deleted, and settings are changed only after
        // File.Delete returns. If the delete throws, the pool and active selection stay as they
        // were.
        var pool = _settings.KioskScenarioPaths.Where(existing => !PathComparer.Equals(TryCanonicalize(existing), canonical)).ToList();
        // A pooled path whose file is already gone is still removed, since File.Delete does not
        // throw for a missing file.
        File.Delete(canonical);
        _settings.KioskScenarioPaths = pool;
        if (PathComparer.Equals(TryCanonicalize(_settings.ActiveKioskScenarioPath), canonical))
        {
            _settings.ActiveKioskScenarioPath = null;
        }
        if (PathComparer.Equals(_runtimeActivePath, canonical))
        {
            _runtimeActivePath = null;
        }
        _settings.Save();
        return true;
    }

    /// <summary>Persists only a path already in the bounded pool.</summary>
    internal void SetActive(string path)
    {
        // A null or blank path canonicalizes to null and skips the pool check, which clears both
        // the saved and the in-memory active selection.
        var canonical = TryCanonicalize(path);
        if (canonical is not null && !BelongsToPool(canonical))
        {
            throw new InvalidOperationException("The active scenario must belong to the kiosk scenario pool.");
        }

        _settings.ActiveKioskScenarioPath = canonical;
        _runtimeActivePath = canonical;
        _settings.Save();
    }

    /// <summary>
    /// Runs full discovery, including directory listings, on every call.
    /// </summary>
    private bool BelongsToPool(string canonicalPath) => GetCandidatePaths().Any(
        candidate => PathComparer.Equals(candidate, canonicalPath));

    /// <summary>
    /// The saved choice made absolute, or null if blank or invalid; it is not checked against the
    /// pool or the disk.
    /// </summary>
    internal string? PreferredPath => TryCanonicalize(_settings.ActiveKioskScenarioPath);

    /// <summary>Records the actually readable bootstrap winner without overwriting a saved operator choice.</summary>
    internal void MarkRuntimeActive(string path)
    {
        // Only the in-memory active path changes. Nothing is saved, and the path is not checked
        // against the pool.
        var canonical = TryCanonicalize(path)
            ?? throw new ArgumentException("The runtime scenario path is invalid.", nameof(path));
        _runtimeActivePath = canonical;
    }

    private static async Task<(string DisplayName, bool Available, DateTimeOffset? LastModifiedAt)> ReadDisplayMetadataAsync(
        string path,
        CancellationToken cancellationToken)
    {
        var displayName = GetFileDisplayName(path);
        if (!string.Equals(Path.GetExtension(path), ".vlss", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
        {
            return (displayName, false, null);
        }

        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // A file that passes validation shows the scenario name from its contents, not its
            // file name.
            var document = await VlScenarioContractValidator.ValidateUntrustedAsync(stream, cancellationToken).ConfigureAwait(false);
            var modified = File.GetLastWriteTimeUtc(path);
            // The UTC write time becomes a zero-offset DateTimeOffset, then is converted to local
            // time for display.
            return (document.Name, true, new DateTimeOffset(modified).ToLocalTime());
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation stops the refresh rather than marking the file
            // unavailable.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException or VlScenarioContractException)
        {
            // The file is listed as unavailable under its file name, so one broken file does not
            // break the catalog.
            return (displayName, false, null);
        }
    }

    private static string GetFileDisplayName(string path)
    {
        try
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // A file named only ".vlss" has an empty base name, so the full path is shown instead.
            return string.IsNullOrWhiteSpace(name) ? path : name;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            return path;
        }
    }

    /// <summary>
    /// Blank input and paths that Path.GetFullPath rejects give null. Other input is trimmed and
    /// resolved against the current directory, so " scenes/a.vlss " becomes an absolute path.
    /// </summary>
    private static string? TryCanonicalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
