namespace CallaVia.Studio.Services;

/// <summary>
/// Named data folders under the studio data root. A folder that earlier builds kept elsewhere is
/// copied in once, from the first legacy place that exists, while the current one does not exist.
/// </summary>
internal static class ApplicationDataStorage
{
    internal static string GetDataDirectory(string root, string name, params string[] legacyDirectories)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var directory = Path.Combine(root, name);
        if (Directory.Exists(directory))
            return directory;
        var legacy = legacyDirectories.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate)
            && Directory.Exists(candidate)
            && !string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase));
        if (legacy is null)
            return directory;
        // The copy is staged and published by one rename, so an interrupted copy is retried at
        // the next start instead of leaving a partial folder; the legacy folder stays.
        var staging = directory + ".migrating-" + Guid.NewGuid().ToString("N");
        try
        {
            CopyDirectory(legacy, staging);
            Directory.Move(staging, directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Engine.Diagnostics.DiagnosticsLogger.Warn(nameof(ApplicationDataStorage),
                "Legacy data migration failed: " + exception.GetType().Name);
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
        }
        return directory;
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: false);
        foreach (var child in Directory.EnumerateDirectories(source))
            CopyDirectory(child, Path.Combine(destination, Path.GetFileName(child)));
    }
}
