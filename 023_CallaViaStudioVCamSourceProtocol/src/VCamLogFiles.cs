using System.Security.AccessControl;

namespace CallaVia.Studio.VCamSource.Protocol;

/// <summary>
/// Opens the shared log, archive and lock files. Every open creates a missing file; create also
/// asks for the right to change the file's ACL on Windows.
/// </summary>
internal static class VCamLogFiles
{
    internal static void EnsureDirectory(string path)
    {
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
    }

    internal static FileStream Open(string path, FileAccess access, FileShare share, bool create)
    {
        if (create && OperatingSystem.IsWindows())
        {
            FileSystemRights rights = FileSystemRights.Read | FileSystemRights.ChangePermissions;
            if ((access & FileAccess.Write) != 0) rights |= FileSystemRights.Write;
            return new FileInfo(path).Create(FileMode.OpenOrCreate, rights, share, 4096, FileOptions.None, null);
        }

        return new FileStream(path, FileMode.OpenOrCreate, access, share);
    }
}

/// <summary>Host-side log and the Frame Server log that the camera source writes.</summary>
public static class VCamLog
{
    private static readonly Lazy<VCamFileLog> HostLog = new(() => new VCamFileLog(VCamProtocol.HostLogFilePath));
    private static readonly Lazy<VCamFileLog> FrameServerLog = new(() => new VCamFileLog(VCamProtocol.LogFilePath));

    public static bool WriteHost(string message) => HostLog.Value.TryWrite(message);

    /// <summary>Lets LOCAL SERVICE append to the Frame Server log; false where that is not possible.</summary>
    public static bool PrepareFrameServerAccess() => FrameServerLog.Value.PrepareServiceAccess();
}
