/*
 * Manages Windows access rules and link checks for machine-wide state kept directly under
 * CallaVia\Studio in the common application data folder. The state-path methods act only when
 * IsCanonicalStateFile matches one of three file names there, while EnsureSharedDirectoryAccess
 * works on any directory it is given. Before any access rule changes, EnsureNoReparseAncestors
 * rejects junctions or symbolic links on the path, walking from the root down. Builtin Users
 * receives an allow rule only when no single existing rule already covers the needed rights.
 * OpenExclusiveLock opens the ".lock" sibling with FileShare.None, so each open handle excludes
 * every other one.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace CallaVia.Studio.Core;

/// <summary>
/// Keeps the signed-in user authorized to use the fixed machine licence while least privilege
/// resolves the different ownership of the parent directory and the token file.
/// </summary>
public static class SharedMachineStateAccess
{
    /// <summary>Repairs the shared directory for a later host-token write or directory rename.</summary>
    public static void EnsureSharedDirectoryAccess(string directoryPath)
    {
        if (!OperatingSystem.IsWindows()) return;

        // Ancestors are checked before the directory's own ACL is read, so a linked path fails
        // before any rule is read or written.
        EnsureNoReparseAncestors(directoryPath); var directory = new DirectoryInfo(directoryPath);
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        // ListDirectory, CreateFiles, AppendData and ExecuteFile are the directory names for read,
        // write, append and traverse, so this one set fits both the directory and the files
        // beneath it.
        const FileSystemRights required = FileSystemRights.ListDirectory | FileSystemRights.CreateFiles |
            FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes |
            FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile |
            FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete |
            FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
        // Only a rule that already flows to new children counts. A rule that covers the rights but
        // does not inherit still leads to the full tree walk below.
        if (HasSharedDirectoryRule(directory.GetAccessControl(), users, required))
            return;

        GrantSharedTreeAccess(directory, users, required);
    }

    [SupportedOSPlatform("windows")]
    private static bool HasSharedDirectoryRule(
        DirectorySecurity security,
        SecurityIdentifier users,
        FileSystemRights rights)
    {
        // Both flags must be set, so the rule reaches new subdirectories and new files.
        // PropagationFlags.None keeps it on this directory too and past the first level.
        const InheritanceFlags inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        // Rules are tested one at a time and never merged. A read-only rule next to a write-only
        // rule does not satisfy the check.
        return security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Any(rule => rule.IdentityReference.Equals(users) &&
                rule.AccessControlType == AccessControlType.Allow &&
                (rule.FileSystemRights & rights) == rights &&
                (rule.InheritanceFlags & inheritance) == inheritance &&
                rule.PropagationFlags == PropagationFlags.None);
    }

    [SupportedOSPlatform("windows")]
    private static void GrantSharedTreeAccess(
        DirectoryInfo directory,
        SecurityIdentifier users,
        FileSystemRights rights)
    {
        // This repeats the reparse test for every subdirectory the recursion enters. If it throws
        // partway through, rules already added to earlier entries stay in place.
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("A shared data directory must not be a reparse point.");

        foreach (FileSystemInfo child in directory.EnumerateFileSystemInfos())
        {
            if ((child.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Shared data access cannot follow links.");

            // Children are handled before their parent, so the inheritable rule on a directory is
            // added only after its whole subtree has been visited.
            if (child is DirectoryInfo childDirectory) { GrantSharedTreeAccess(childDirectory, users, rights); continue; }
            if (child is not FileInfo file) continue;

            FileSecurity security = file.GetAccessControl();
            // Inherited rules count here, so a file that already gets the rights from its parent
            // keeps its ACL unchanged.
            if (HasAccessRule(security, users, rights)) continue;
            security.AddAccessRule(new FileSystemAccessRule(users, rights, AccessControlType.Allow));
            file.SetAccessControl(security);
        }

        var directorySecurity = directory.GetAccessControl();
        // The recursive call repeats the check the public entry point made. For subdirectories,
        // this is the first time it runs.
        if (HasSharedDirectoryRule(directorySecurity, users, rights)) return;
        directorySecurity.AddAccessRule(new FileSystemAccessRule(
            users,
            rights,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        directory.SetAccessControl(directorySecurity);
    }

    /// <summary>Validates a state path without granting access to unknown caller files.</summary>
    public static void ValidateStatePath(string statePath)
    {
        // Paths outside the three canonical names are not checked, so caller-chosen locations are
        // never walked.
        if (OperatingSystem.IsWindows() && IsCanonicalStateFile(statePath))
            EnsureNoReparseAncestors(Path.GetDirectoryName(Path.GetFullPath(statePath))!);
    }

    [SupportedOSPlatform("windows")]
    private static bool HasAccessRule(
        FileSystemSecurity security,
        SecurityIdentifier users,
        FileSystemRights rights)
    {
        foreach (FileSystemAccessRule rule in security.GetAccessRules(
            includeExplicit: true,
            includeInherited: true,
            typeof(SecurityIdentifier)))
        {
            // Inherit-only rules are skipped because they apply to children and not to this
            // object. Inheritance flags are otherwise ignored, so a non-inheriting rule is enough
            // here.
            if (!rule.IdentityReference.Equals(users) ||
                rule.AccessControlType != AccessControlType.Allow ||
                (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0)
                continue;
            if ((rule.FileSystemRights & rights) == rights) return true;
        }

        return false;
    }

    public static void EnsureNoReparseAncestors(string directoryPath)
    {
        if (!OperatingSystem.IsWindows()) return;

        // A stack reverses the upward walk. For C:\A\B it pushes C:\A\B, C:\A and C:\, then
        // iterates C:\, C:\A and C:\A\B.
        var missing = new Stack<string>();
        // GetFullPath normalizes names only. Walking DirectoryInfo parents preserves the alias
        // portion of the path and therefore proves every pathname ancestor, including a short
        // alias component that could resolve to another directory.
        for (DirectoryInfo? current = new(Path.GetFullPath(directoryPath)); current is not null; current = current.Parent)
            missing.Push(current.FullName);

        foreach (string path in missing)
        {
            try
            {
                // The first missing component ends the walk, because nothing beneath it can exist
                // yet to be a link. Any component that does exist and is a reparse point throws.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("A shared state directory ancestor must not be a reparse point.");
            }
            catch (FileNotFoundException) { return; }
            catch (DirectoryNotFoundException) { return; }
        }
    }

    /// <summary>
    /// Opens the state lock itself as a direct, non-link byte-range lock file for OS-crash cleanup.
    /// </summary>
    public static FileStream OpenExclusiveLock(string statePath)
    {
        ValidateStatePath(statePath);
        // The lock is a sibling named after the full state path, so tokens.bin is locked through
        // tokens.bin.lock in the same folder.
        string lockPath = Path.GetFullPath(statePath) + ".lock";
        // A link already at the lock name is rejected before opening, so the lock cannot be
        // redirected to another file.
        if (File.Exists(lockPath) && (File.GetAttributes(lockPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The shared state lock must not be a reparse point.");
        if (OperatingSystem.IsWindows() && IsCanonicalStateFile(statePath))
        {
            // This descriptor is applied only when the call creates the file. An existing lock
            // file keeps its current ACL.
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var security = new FileSecurity();
            security.AddAccessRule(new FileSystemAccessRule(
                users,
                FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                    FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                    FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
                    FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                AccessControlType.Allow));
            // The requested access is read, write and attribute rights without Delete. Sharing is
            // FileShare.None, and a buffer size of 1 leaves the stream unbuffered.
            return FileSystemAclExtensions.Create(
                new FileInfo(lockPath),
                FileMode.OpenOrCreate,
                FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                    FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                    FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
                    FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                FileShare.None,
                bufferSize: 1,
                FileOptions.None,
                security);
        }

        // This branch covers non-canonical paths on Windows and every path elsewhere, and opens
        // the file plainly with exclusive sharing.
        var options = new FileStreamOptions
        {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
            BufferSize = 1
        };
        // UnixCreateMode is set only off Windows, where it gives a newly created lock owner-only
        // read and write.
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        return new FileStream(lockPath, options);
    }

    public static void EnsureDirectoryAccess(string statePath)
    {
        // Nothing changes unless this is a canonical path on Windows.
        if (!OperatingSystem.IsWindows() || !IsCanonicalStateFile(statePath)) return;
        ValidateStatePath(statePath);
        var directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(statePath))!);
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The shared state directory must not be a reparse point.");
        DirectorySecurity security = directory.GetAccessControl();
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        // CreateFiles on a directory is the right to add files, so this narrow set lets Users
        // create the lock and state files here without wider directory rights.
        const FileSystemRights required = FileSystemRights.CreateFiles | FileSystemRights.Synchronize;
        if (HasAccessRule(security, users, required)) return;
        // This explicit rule has InheritanceFlags.None, so it applies to the directory alone and
        // not to the files in it.
        security.AddAccessRule(new FileSystemAccessRule(users, required, InheritanceFlags.None, PropagationFlags.None,
            AccessControlType.Allow));
        directory.SetAccessControl(security);
    }

    public static void EnsureFileAccess(string statePath, string actualPath)
    {
        if (!OperatingSystem.IsWindows() || !IsCanonicalStateFile(statePath)) return;
        ValidateStatePath(statePath);
        // Only the directory is compared, so a file with another name beside the canonical file
        // passes, while one in any other folder throws.
        if (!string.Equals(
            Path.GetDirectoryName(Path.GetFullPath(statePath)),
            Path.GetDirectoryName(Path.GetFullPath(actualPath)),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "The shared state file must remain in its data directory.",
                nameof(actualPath));
        }
        var file = new FileInfo(actualPath);
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The shared state file must not be a reparse point.");
        FileSecurity security = file.GetAccessControl();
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        const FileSystemRights required = FileSystemRights.ListDirectory | FileSystemRights.CreateFiles |
            FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes |
            FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile |
            FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete |
            FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
        // The temporary replacement file is briefly coowned while it is being renamed over the
        // canonical name. Even before the rename is durable, the signed-in user must retain rename
        // rights without regranting ownership or weakening another existing user's rights.
        if (HasAccessRule(security, users, required)) return;
        // This rule is added without removing existing rules, so any other account keeps the
        // rights it already has on the file.
        security.AddAccessRule(new FileSystemAccessRule(users, required, AccessControlType.Allow));
        file.SetAccessControl(security);
    }

    private static bool IsCanonicalStateFile(string path)
    {
        // GetFullPath is applied first, so a relative path is resolved against the current
        // directory before the comparison.
        string full = Path.GetFullPath(path);
        // The canonical files live only directly under the machine-wide application data folder in
        // CallaVia\Studio.
        string expectedDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CallaVia", "Studio");
        // Names are compared case-insensitively, but only an exact folder and one of these three
        // names match. A file one level deeper, such as Studio\sub\tokens.bin, is not canonical.
        return string.Equals(Path.GetDirectoryName(full), expectedDirectory, StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(Path.GetFileName(full), "tokens.bin", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(Path.GetFileName(full), "license.lease", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(Path.GetFileName(full), "settings.json", StringComparison.OrdinalIgnoreCase));
    }
}
