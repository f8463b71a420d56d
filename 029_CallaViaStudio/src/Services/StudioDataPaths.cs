using CallaVia.Studio.Core;

namespace CallaVia.Studio.Services;

/// <summary>
/// The per-user data root of the studio and the well-known places under it. A local sync test
/// profile, while its scope is open, moves the root to the profile directory.
/// </summary>
internal static class StudioDataPaths
{
    private static string? s_profileRoot;

    internal static string Root => Volatile.Read(ref s_profileRoot) ?? DefaultRoot;

    internal static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CallaVia", "Studio");

    internal static string LogsDirectory => Path.Combine(Root, "Logs");

    internal static string GetFilePath(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        return Path.Combine(Root, fileName);
    }

    /// <summary>
    /// Copies a file kept in the legacy per-user folder to its current place once, when the current
    /// place has none. A failed copy leaves the legacy file for the next start.
    /// </summary>
    internal static void MigrateLegacyUserFile(string path, string legacyFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(legacyFileName);
        string legacy;
        try { legacy = Path.Combine(LegacyUserStorage.DirectoryPath, legacyFileName); }
        catch (InvalidOperationException) { return; }
        if (File.Exists(path) || !File.Exists(legacy) ||
            string.Equals(Path.GetFullPath(legacy), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.Copy(legacy, path, overwrite: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Engine.Diagnostics.DiagnosticsLogger.Warn(nameof(StudioDataPaths),
                "Legacy file migration failed: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Token storage of the project-sync cloud account. A folder left under the roaming application
    /// data by earlier builds is copied in when the current one does not exist yet.
    /// </summary>
    internal static string GetProjectSyncCloudDirectory(string root, string? legacyApplicationData = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var directory = Path.Combine(root, "ProjectSyncCloud");
        if (legacyApplicationData is null || Directory.Exists(directory))
            return directory;
        var legacy = Path.Combine(legacyApplicationData, "CallaVia", "Studio", "ProjectSyncCloud");
        if (!Directory.Exists(legacy))
            return directory;
        try
        {
            Directory.CreateDirectory(directory);
            foreach (var file in Directory.EnumerateFiles(legacy))
                File.Copy(file, Path.Combine(directory, Path.GetFileName(file)), overwrite: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Engine.Diagnostics.DiagnosticsLogger.Warn(nameof(StudioDataPaths),
                "Project sync token migration failed: " + exception.GetType().Name);
        }
        return directory;
    }

    internal static IDisposable UseProfileRoot(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var previous = Interlocked.Exchange(ref s_profileRoot, Path.GetFullPath(root));
        return new RootScope(previous);
    }

    private sealed class RootScope(string? previous) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Volatile.Write(ref s_profileRoot, previous);
        }
    }
}

/// <summary>Points the studio data root at an enabled local sync test profile while open.</summary>
internal static class LocalSyncTestProfileScope
{
    internal static IDisposable Open(LocalSyncTestProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return profile.Enabled ? StudioDataPaths.UseProfileRoot(profile.DataRoot) : NoScope.Instance;
    }

    private sealed class NoScope : IDisposable
    {
        internal static readonly NoScope Instance = new();

        public void Dispose()
        {
        }
    }
}
