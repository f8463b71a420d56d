/*
 * Reads and edits Windows file ACLs so service accounts and app-container processes can use files
 * this program shares. The log-writer methods work together: HasLogWriterDeny blocks any change
 * when a deny rule touches the writer rights, HasLogWriterAccess looks for one LocalService allow
 * rule holding all of them, and GrantLogWriterAccess adds that rule and then rechecks. The
 * path-based methods add allow rules for LocalService, NetworkService and
 * AllApplicationPackagesSid, and they report every failure as false instead of throwing.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace CallaVia.Studio.VCamSource.Protocol;

/// <summary>
/// Helper for setting Windows file ACLs so service accounts (LocalService or NetworkService)
/// and app containers can open the shared files.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class FileAclHelper
{
    private static readonly SecurityIdentifier LocalServiceSid =
        new(WellKnownSidType.LocalServiceSid, null);
    private static readonly SecurityIdentifier NetworkServiceSid =
        new(WellKnownSidType.NetworkServiceSid, null);
    private static readonly SecurityIdentifier AllApplicationPackagesSid =
        new("S-1-15-2-1");
    /// <summary>
    /// For files, ListDirectory and CreateFiles share the bit values of ReadData and WriteData, so
    /// this mask lets the service read, write and append data but gives no Delete and no permission
    /// changes.
    /// </summary>
    private const FileSystemRights LogWriterRights =
        FileSystemRights.ListDirectory | FileSystemRights.CreateFiles |
        FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes |
        FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions |
        FileSystemRights.Synchronize;

    /// <summary>
    /// Counts explicit and inherited rules for every identity, not only LocalService; a single
    /// overlapping bit is enough to return true.
    /// </summary>
    private static bool HasLogWriterDeny(FileSecurity acl) => acl
        .GetAccessRules(true, true, typeof(SecurityIdentifier))
        .Cast<FileSystemAccessRule>()
        .Any(rule => rule.AccessControlType == AccessControlType.Deny &&
                     (rule.FileSystemRights & LogWriterRights) != 0);

    internal static bool HasLogWriterAccess(FileStream file)
    {
        FileSecurity acl = file.GetAccessControl();
        if (HasLogWriterDeny(acl)) return false;
        // Rights split across several rules do not count: one allow rule for LocalService must
        // hold every bit of LogWriterRights.
        return acl.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Any(rule => rule.AccessControlType == AccessControlType.Allow &&
                         rule.IdentityReference == LocalServiceSid &&
                         (rule.FileSystemRights & LogWriterRights) == LogWriterRights);
    }

    internal static bool GrantLogWriterAccess(FileStream file)
    {
        try
        {
            FileSecurity acl = file.GetAccessControl();
            // Preserve any explicit denial.
            if (HasLogWriterDeny(acl)) return false;
            // AddAccessRule changes only the in-memory FileSecurity; nothing reaches the file
            // until SetAccessControl runs, and the re-read afterwards confirms the rule took
            // effect.
            acl.AddAccessRule(new FileSystemAccessRule(
                LocalServiceSid, LogWriterRights, AccessControlType.Allow));
            file.SetAccessControl(acl);
            return HasLogWriterAccess(file);
        }
        catch (Exception ex)
        {
            // Failures, including those from SetAccessControl, are traced and returned as false,
            // which makes PrepareServiceAccess stop.
            System.Diagnostics.Trace.TraceWarning($"VCam service log ACL update failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Grant read (and execute/query-attributes) access to the file for LOCAL SERVICE,
    /// NETWORK SERVICE and all application packages.
    /// </summary>
    public static bool GrantReadAccess(string filePath)
    {
        // Returns false without touching the file on non-Windows hosts; an exception from reading
        // or writing the ACL also becomes false, with nothing logged.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var fi = new FileInfo(filePath);
            // Each rule below is FileSystemRights.Read plus ExecuteFile and Synchronize, because
            // ListDirectory is ReadData for files. VerifyServiceCanRead tests for that Read set.
            var security = fi.GetAccessControl();

            // Grant LOCAL SERVICE read access
            security.AddAccessRule(new FileSystemAccessRule(
                LocalServiceSid,
                FileSystemRights.ListDirectory
                | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.ExecuteFile
                | FileSystemRights.ReadAttributes
                | FileSystemRights.ReadPermissions
                | FileSystemRights.Synchronize,
                AccessControlType.Allow));

            // Grant NETWORK SERVICE read access
            security.AddAccessRule(new FileSystemAccessRule(
                NetworkServiceSid,
                FileSystemRights.ListDirectory
                | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.ExecuteFile
                | FileSystemRights.ReadAttributes
                | FileSystemRights.ReadPermissions
                | FileSystemRights.Synchronize,
                AccessControlType.Allow));

            // Grant "All Application Packages" (AAC) read access for AppContainer processes.
            security.AddAccessRule(new FileSystemAccessRule(
                AllApplicationPackagesSid,
                FileSystemRights.ListDirectory
                | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.ExecuteFile
                | FileSystemRights.ReadAttributes
                | FileSystemRights.ReadPermissions
                | FileSystemRights.Synchronize,
                AccessControlType.Allow));

            fi.SetAccessControl(security);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Has the same shape as GrantReadAccess, but the LocalService rule adds write data through
    /// CreateFiles, AppendData, attribute and extended-attribute writes, and Delete.
    /// </summary>
    public static bool GrantReadWriteAccess(string filePath)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var fi = new FileInfo(filePath);
            var security = fi.GetAccessControl();

            // LOCAL SERVICE gets read-write access; NETWORK SERVICE and AAC stay read/execute-only.
            security.AddAccessRule(new FileSystemAccessRule(
                LocalServiceSid,
                FileSystemRights.ListDirectory
                | FileSystemRights.CreateFiles
                | FileSystemRights.AppendData
                | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.WriteExtendedAttributes
                | FileSystemRights.ExecuteFile
                | FileSystemRights.ReadAttributes
                | FileSystemRights.WriteAttributes
                | FileSystemRights.Delete
                | FileSystemRights.ReadPermissions
                | FileSystemRights.Synchronize,
                AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(
                NetworkServiceSid,
                FileSystemRights.ListDirectory
                | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.ExecuteFile
                | FileSystemRights.ReadAttributes
                | FileSystemRights.ReadPermissions
                | FileSystemRights.Synchronize,
                AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(
                AllApplicationPackagesSid,
                FileSystemRights.ListDirectory
                | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.ExecuteFile
                | FileSystemRights.ReadAttributes
                | FileSystemRights.ReadPermissions
                | FileSystemRights.Synchronize,
                AccessControlType.Allow));

            // All three rules go out in one call. Unlike GrantLogWriterAccess, success is reported
            // without re-reading the ACL.
            fi.SetAccessControl(security);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Verify LOCAL SERVICE still has an allowing ACE with read rights.
    /// </summary>
    public static bool VerifyServiceCanRead(string filePath)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // Inherited rules count too, because GetAccessRules is asked for both explicit and
            // inherited entries.
            FileSecurity sec = new FileInfo(filePath).GetAccessControl();
            foreach (FileSystemAccessRule ace in sec.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (ace.AccessControlType != AccessControlType.Allow) continue;
                if (ace.IdentityReference is not SecurityIdentifier sid) continue;
                if (sid != LocalServiceSid) continue;
                // FileSystemRights.Read is ReadData, ReadExtendedAttributes, ReadAttributes and
                // ReadPermissions together. The LocalService rule added by either grant method
                // holds all four, so it passes this test.
                if ((ace.FileSystemRights & FileSystemRights.Read) == FileSystemRights.Read)
                    return true;
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
