namespace CallaVia.Studio.Core;

/// <summary>
/// Replaces a shared state file through a temporary sibling, so a reader sees either the old or
/// the new bytes, never a partial write.
/// </summary>
public static class AtomicStateFile
{
    public static async Task WriteAsync(
        string path,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken = default)
    {
        string fullPath = Path.GetFullPath(path);
        SharedMachineStateAccess.ValidateStatePath(fullPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        SharedMachineStateAccess.EnsureDirectoryAccess(fullPath);
        // The temporary file sits in the same directory, so the final move is a rename.
        string temporaryPath = $"{fullPath}.{Guid.NewGuid():N}.tmp";
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            await using (var stream = new FileStream(temporaryPath, options))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            SharedMachineStateAccess.EnsureFileAccess(fullPath, temporaryPath);
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        catch
        {
            File.Delete(temporaryPath);
            throw;
        }
    }
}
