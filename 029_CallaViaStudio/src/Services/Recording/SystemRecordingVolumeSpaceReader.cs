/*
 * Maps a path to the root of the drive that contains it and reads that drive's available free
 * space, through one shared instance of IRecordingVolumeSpaceReader.
 */
using System.IO;

namespace CallaVia.Studio.Services.Recording;

internal sealed class SystemRecordingVolumeSpaceReader : IRecordingVolumeSpaceReader
{
    private SystemRecordingVolumeSpaceReader()
    {
    }

    internal static SystemRecordingVolumeSpaceReader Instance { get; } = new();

    public string ResolveVolumeIdentity(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var canonical = Path.GetFullPath(path);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The longest matching root wins. For example, /mnt/data/x matches both "/" and
        // "/mnt/data" and resolves to "/mnt/data".
        var identity = DriveInfo.GetDrives()
            .Where(candidate => IsWithinRoot(canonical, candidate.RootDirectory.FullName, comparison))
            .OrderByDescending(candidate => candidate.RootDirectory.FullName.Length)
            .FirstOrDefault()?.RootDirectory.FullName;
        // A path that no drive root contains throws instead of returning an empty identity.
        if (identity is null) throw new IOException(
            "The recording artifact volume could not be resolved.");
        return identity;
    }

    public long GetAvailableFreeSpace(string volumeIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeIdentity);
        var drive = new DriveInfo(volumeIdentity);
        return drive.AvailableFreeSpace;
    }

    private static bool IsWithinRoot(
        string path,
        string root,
        StringComparison comparison)
    {
        var normalizedRoot = Path.GetFullPath(root);
        // A path equal to the root itself counts as inside it.
        if (string.Equals(path, normalizedRoot, comparison)) return true;
        // The separator is appended so that a root of "/mnt/data" does not match "/mnt/database".
        var rootPrefix = Path.EndsInDirectorySeparator(normalizedRoot)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;
        return path.StartsWith(rootPrefix, comparison);
    }
}
