/*
 * Moves lease text and fingerprints between the app and drive or chosen directories. Discovery
 * scans each ready drive root, or given directories, for the canonical and alias lease names and
 * quietly skips missing, oversized or unreadable files. Import reads the first match from one
 * directory and throws when it is oversized. Export writes the fingerprint hex into a chosen
 * directory. No lease file larger than 4096 bytes is read.
 */
namespace CallaVia.Studio.Licensing;

public sealed class UsbLicenseTransport
{
    public const string CanonicalLeaseFileName = "callavia-studio.lease";
    public const string AliasLeaseFileName = "studio.lease";
    public const string FingerprintFileName = "fingerprint.txt";
    /// <summary>
    /// Compared with the file length in bytes, not with characters.
    /// </summary>
    private const int MaximumLeaseTextLength = 4096;

    public Task<IReadOnlyList<DiscoveredLicense>> FindOnAllDrivesAsync(
        CancellationToken cancellationToken = default)
        => FindInDirectoriesAsync(EnumerateDriveRoots(), cancellationToken);

    public async Task<IReadOnlyList<DiscoveredLicense>> FindInDirectoriesAsync(
        IEnumerable<string> directories,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(directories);
        List<DiscoveredLicense> discovered = [];

        // Duplicates are removed case-insensitively so a root listed twice is scanned once;
        // cancellation is checked before each directory.
        foreach (string directory in directories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(directory))
            {
                continue;
            }

            // Both names are tried in each directory, so a directory holding both yields two
            // entries, canonical first.
            foreach (string fileName in new[] { CanonicalLeaseFileName, AliasLeaseFileName })
            {
                string path = Path.Combine(directory, fileName);
                // IO and access errors on this file are swallowed and scanning moves on to the
                // next name or directory.
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }

                    var info = new FileInfo(path);
                    // Oversized files are skipped here, whereas import throws for the same case.
                    if (info.Length > MaximumLeaseTextLength)
                    {
                        continue;
                    }

                    string lease = await File
                        .ReadAllTextAsync(path, cancellationToken)
                        .ConfigureAwait(false);
                    discovered.Add(new DiscoveredLicense(path, lease));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        return discovered;
    }

    public async Task<string?> ImportFromDirectoryAsync(
        string directory,
        CancellationToken cancellationToken = default)
    {
        string resolvedDirectory = ValidateDirectory(directory);

        // Returns on the first existing file, so the alias is ignored when the canonical file
        // exists; null when neither exists.
        foreach (string fileName in new[] { CanonicalLeaseFileName, AliasLeaseFileName })
        {
            string leasePath = Path.Combine(resolvedDirectory, fileName);
            // Unlike discovery, IO and access errors here reach the caller.
            if (!File.Exists(leasePath))
            {
                continue;
            }

            var info = new FileInfo(leasePath);
            if (info.Length > MaximumLeaseTextLength)
            {
                throw new InvalidDataException("The USB lease file is too large.");
            }

            return await File
                .ReadAllTextAsync(leasePath, cancellationToken)
                .ConfigureAwait(false);
        }

        return null;
    }

    public async Task ExportFingerprintAsync(
        string directory,
        MachineFingerprint fingerprint,
        CancellationToken cancellationToken = default)
    {
        string resolvedDirectory = ValidateDirectory(directory);
        string path = Path.Combine(resolvedDirectory, FingerprintFileName);
        // Overwrites any existing file with the hex followed by the platform newline.
        await File.WriteAllTextAsync(
                path,
                fingerprint.Hex + Environment.NewLine,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static string ValidateDirectory(string directory)
    {
        // Relative paths resolve against the current working directory.
        string fullPath = Path.GetFullPath(directory);
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException("The selected USB directory does not exist.");
        }

        return fullPath;
    }

    /// <summary>
    /// Yields lazily; a drive whose IsReady throws IOException counts as not ready and is left out.
    /// </summary>
    private static IEnumerable<string> EnumerateDriveRoots()
    {
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            bool ready;
            try
            {
                ready = drive.IsReady;
            }
            catch (IOException)
            {
                ready = false;
            }

            if (ready)
            {
                yield return drive.RootDirectory.FullName;
            }
        }
    }
}

public sealed record DiscoveredLicense(string Path, string Lease);
