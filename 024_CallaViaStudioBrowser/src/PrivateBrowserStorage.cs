/*
 * Builds and checks a per-user directory tree under local application data, with cache and log
 * folders beneath it, and creates files inside it. On Windows it writes protected ACLs that grant
 * full control only to the current user, LocalSystem and Administrators, and rejects an existing
 * directory whose owner or rules differ. On other platforms it requires directory mode 0700 and
 * creates files as 0600. Every path is made absolute and each ancestor is checked for reparse
 * points or links, both before and after creation. PrepareDefault works out the paths and then
 * secures the root before its two child folders.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Browser;

public static class PrivateBrowserStorage
{
    /// <summary>
    /// Owner read, write and execute only, which is mode 0700; EnsurePrivateDirectory compares for
    /// exact equality, so an existing 0750 directory is rejected.
    /// </summary>
    private const UnixFileMode DirectoryMode =
        UnixFileMode.UserRead |
        UnixFileMode.UserWrite |
        UnixFileMode.UserExecute;
    /// <summary>
    /// Mode 0600, owner read and write, is applied when CreatePrivateFile creates a file on
    /// non-Windows systems.
    /// </summary>
    private const UnixFileMode FileModePermissions =
        UnixFileMode.UserRead |
        UnixFileMode.UserWrite;

    public static PrivateBrowserStoragePaths PrepareDefault()
    {
        var paths = GetDefaultPaths();
        EnsurePrivateDirectory(paths.Namespace);
        EnsurePrivateDirectory(paths.Cache);
        EnsurePrivateDirectory(paths.Logs);
        return paths;
    }

    public static PrivateBrowserStoragePaths GetDefaultPaths()
    {
        var localApp = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        if (string.IsNullOrWhiteSpace(localApp) ||
            !Path.IsPathFullyQualified(localApp))
        {
            throw new IOException(
                "A private per-user application-data directory is required for browser storage.");
        }

        // For example, a local folder of /home/u/.local/share gives a root of
        // /home/u/.local/share/CallaVia/Studio/Browser, with Cef and Logs beneath it.
        var root = Path.Combine(localApp, "CallaVia", "Studio", "Browser");
        return new PrivateBrowserStoragePaths(
            Namespace: root,
            Cache: Path.Combine(root, "Cef"),
            Logs: Path.Combine(root, "Logs"));
    }

    public static void EnsurePrivateDirectory(string path)
    {
        var fullPath = Normalize(path);
        // Validate before creating too: CreateDirectory may follow an existing
        // reparse ancestor and create a target outside the owner's private root.
        EnsureNoReparseAncestors(fullPath);
        // Missing ancestors are created through recursion, so each one gets the same private
        // permissions and checks; an existing parent is checked only for reparse points.
        if (!Directory.Exists(fullPath))
        {
            var parent = Path.GetDirectoryName(fullPath) ??
                throw new IOException(
                    "A browser storage directory cannot be a filesystem root.");
            if (!Directory.Exists(parent))
            {
                EnsurePrivateDirectory(parent);
            }

            // The parent is checked again because the recursive call may have just created it.
            EnsureNoReparseAncestors(parent);
            if (OperatingSystem.IsWindows())
            {
                new DirectoryInfo(fullPath)
                    .Create(CreateDirectorySecurity());
            }
            else
            {
                Directory.CreateDirectory(fullPath, DirectoryMode);
            }
        }

        // After creation, and for directories that already existed, the whole chain is checked
        // again before permissions are tested.
        EnsureNoReparseAncestors(fullPath);
        if (OperatingSystem.IsWindows())
        {
            ValidateDirectorySecurity(fullPath);
            return;
        }

        if (File.GetUnixFileMode(fullPath) != DirectoryMode)
        {
            throw new IOException(
                "Browser storage requires Unix mode 0700.");
        }
    }

    public static void EnsureNoReparseAncestors(string path)
    {
        var fullPath = Normalize(path);
        if (OperatingSystem.IsWindows())
        {
            SharedMachineStateAccess.EnsureNoReparseAncestors(fullPath);
            return;
        }

        // The chain is pushed from the leaf upward, so enumeration starts at the root: for /a/b it
        // visits /, then /a, then /a/b.
        var pending = new Stack<string>();
        for (var item = new DirectoryInfo(fullPath); item is not null; item = item.Parent)
        {
            pending.Push(item.FullName);
        }

        foreach (var item in pending)
        {
            try
            {
                if ((File.GetAttributes(item) &
                     FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException(
                        "A browser storage ancestor must not be a symbolic link.");
                }
            }
            catch (FileNotFoundException) { return; }
            catch (DirectoryNotFoundException) { return; }
        }
    }

    /// <summary>
    /// CreateNew throws if anything already exists at the path, so an existing file is never
    /// opened. FileShare.None gives the caller the only handle.
    /// </summary>
    public static FileStream CreatePrivateFile(string path)
    {
        var fullPath = Normalize(path);
        var parent = Path.GetDirectoryName(fullPath) ??
            throw new IOException("Missing browser file parent.");
        EnsureNoReparseAncestors(parent);
        if (OperatingSystem.IsWindows())
        {
            ValidateDirectorySecurity(parent);
            var security = new FileSecurity();
            // A protected descriptor drops rules inherited from the parent, so only the rules
            // added below apply.
            security.SetAccessRuleProtection(
                isProtected: true,
                preserveInheritance: false);
            using var identity = WindowsIdentity.GetCurrent();
            var user = identity.User ??
                throw new IOException("Missing Windows user SID.");
            security.SetOwner(user);
            foreach (var sid in AllowedSids(user))
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    sid,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
            }
            // ListDirectory and CreateFiles share their values with ReadData and WriteData, so the
            // returned handle can read and write file data.
            return new FileInfo(fullPath).Create(
                FileMode.CreateNew,
                FileSystemRights.ListDirectory |
                    FileSystemRights.CreateFiles |
                    FileSystemRights.AppendData |
                    FileSystemRights.ReadExtendedAttributes |
                    FileSystemRights.WriteExtendedAttributes |
                    FileSystemRights.ReadAttributes |
                    FileSystemRights.WriteAttributes |
                    FileSystemRights.ReadPermissions |
                    FileSystemRights.Synchronize,
                FileShare.None,
                4096,
                FileOptions.None,
                security);
        }

        // UnixCreateMode only takes effect when the file is new, and CreateNew guarantees that it
        // is.
        return new FileStream(fullPath, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
            UnixCreateMode = FileModePermissions
        });
    }

    [SupportedOSPlatform("windows")]
    private static DirectorySecurity CreateDirectorySecurity()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User ??
            throw new IOException("Missing Windows user SID.");
        var security = new DirectorySecurity();
        security.SetOwner(user);
        security.SetAccessRuleProtection(
            isProtected: true,
            preserveInheritance: false);
        foreach (var sid in AllowedSids(user))
        {
            // Container and object inheritance pass these full-control rules to subfolders and
            // files. ValidateDirectorySecurity requires exactly these flags on every rule.
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        return security;
    }

    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier[] AllowedSids(
        SecurityIdentifier user)
    {
        // When the process runs as LocalSystem, the first two entries are the same SID, which is
        // why validation compares against the distinct count.
        return
        [
            user,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
        ];
    }

    [SupportedOSPlatform("windows")]
    private static void ValidateDirectorySecurity(string path)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User ??
            throw new IOException("Missing Windows user SID.");
        var security = new DirectoryInfo(path).GetAccessControl();
        // Rejects an inheritable, unprotected ACL or any owner other than the current user.
        if (!security.AreAccessRulesProtected ||
            !user.Equals(security.GetOwner(typeof(SecurityIdentifier))))
        {
            throw new IOException(
                "Browser storage must have a protected, current-user-owned ACL; " +
                "existing untrusted data is not migrated: " + path);
        }
        var allowed = AllowedSids(user);
        var seen = new HashSet<SecurityIdentifier>();
        foreach (FileSystemAccessRule rule in security.GetAccessRules(
            includeExplicit: true,
            includeInherited: true,
            targetType: typeof(SecurityIdentifier)))
        {
            // Every rule, inherited or explicit, must be an Allow rule for one of the allowed SIDs
            // with full control and these exact flags. Any Deny rule or any other identity makes
            // the method throw.
            if (rule.AccessControlType != AccessControlType.Allow ||
                !allowed.Contains(rule.IdentityReference) ||
                (rule.FileSystemRights & FileSystemRights.FullControl) !=
                    FileSystemRights.FullControl ||
                rule.PropagationFlags !=
                PropagationFlags.None ||
                rule.InheritanceFlags !=
                (InheritanceFlags.ContainerInherit |
                 InheritanceFlags.ObjectInherit))
            {
                throw new IOException(
                    "Browser storage ACL grants unexpected access; " +
                    "directory retained: " + path);
            }
            seen.Add((SecurityIdentifier)rule.IdentityReference);
        }
        // Repeated rules for the same SID count once. If the Administrators rule is missing, for
        // example, the set holds 2 SIDs against 3 allowed, and the method throws.
        if (seen.Count != allowed.Distinct().Count())
        {
            throw new IOException(
                "Browser storage ACL is missing an owner rule: " + path);
        }
    }

    private static string Normalize(string path)
    {
        // Relative paths such as data/x are rejected rather than resolved against the current
        // directory.
        if (string.IsNullOrWhiteSpace(path) ||
            !Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException(
                "Browser storage path must be absolute.",
                nameof(path));
        }

        // Resolves dot segments and drops a trailing separator, so /a/b/../c/ becomes /a/c. This
        // lets the parent and reparse checks see the real chain.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }
}

public sealed record PrivateBrowserStoragePaths(
    string Namespace,
    string Cache,
    string Logs);
