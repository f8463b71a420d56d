/*
 * Keeps each process's CEF profile directories under one private cache root and recovers
 * directories left behind by processes that ended without cleanup. Each profile gets a sibling
 * JSON owner marker recording the process ID, start time and executable path, and the marker is
 * written before the directory is created. At construction, a static scan reads every marker and
 * checks whether its owner still runs. It deletes a profile only when the owner is gone and its
 * whole tree proves link-free within fixed limits. Any other outcome keeps the profile and reports
 * why. Creation and closing share one lock, and after closing no new profiles can be made.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace CallaVia.Studio.Browser;

/// <summary>
/// Owns the private CEF user-data roots for this CallaVia process only; it never enumerates or deletes
/// another process or session. Successful Chromium shutdown is the normal deletion boundary; startup
/// cleanup is only an independently existent-process-checked recovery path for abrupt termination.
/// </summary>
public sealed class EphemeralBrowserProfileStorage
{
    /// <summary>
    /// Caps both the profiles this instance creates and the markers a startup scan inspects.
    /// </summary>
    private const int MaximumProfiles = 4096;
    /// <summary>
    /// A profile at root/session-X has its marker at root/session-X.owner.json, so removing this
    /// suffix from a marker path yields the profile path.
    /// </summary>
    private const string MarkerSuffix = ".owner.json";
    private readonly string _cacheRoot;
    private readonly Owner _owner;
    /// <summary>
    /// Guards _profiles and _closed, so creation, listing and closing see one consistent state.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<string> _profiles = [];
    private bool _closed;

    /// <summary>Creates profile storage.</summary>
    /// <param name="cacheRoot">The absolute private per-user CEF cache root.</param>
    public EphemeralBrowserProfileStorage(string cacheRoot)
    {
        // Every later containment check compares against this normalized, absolute,
        // separator-trimmed form.
        _cacheRoot = NormalizeRoot(cacheRoot);
        PrivateBrowserStorage.EnsurePrivateDirectory(_cacheRoot);
        // Runs before _owner exists and before this instance has created any profile, so the scan
        // only meets markers from other processes.
        StartupCleanup = CleanupAbandonedProfiles(_cacheRoot);
        using var process = Process.GetCurrentProcess();
        // Owner identity is the marker format version (1), PID, start time as a UTC FILETIME, and
        // image path; the cleanup scan needs all three facts to match before it treats a profile
        // as live.
        _owner = new Owner(1, process.Id, process.StartTime.ToUniversalTime().ToFileTimeUtc(),
            Environment.ProcessPath ?? throw new IOException("Missing process image for CEF session ownership."));
    }

    /// <summary>Gets abandoned-profile recovery facts; live or ambiguous sessions are retained.</summary>
    public EphemeralProfileCleanupReport StartupCleanup { get; }

    /// <summary>Gets the private profiles created by this process.</summary>
    public string[] ProfileDirectories { get { lock (_gate) return [.. _profiles]; } }

    /// <summary>Creates one fresh private profile.</summary>
    public string CreateProfileDirectory()
    {
        lock (_gate)
        {
            if (_closed) throw new InvalidOperationException("CEF session storage is closed.");
            if (_profiles.Count >= MaximumProfiles) throw new IOException("CEF ephemeral session limit (4096) reached.");
            // Both the ancestors and the root itself are rechecked on every creation, so a root
            // swapped for a link after construction stops creation.
            PrivateBrowserStorage.EnsureNoReparseAncestors(_cacheRoot);
            RejectReparsePoint(_cacheRoot);
            // The GUID's "N" format is 32 hex digits, which is the exact name shape the cleanup
            // scan requires.
            var profile = Path.Combine(_cacheRoot, "session-" + Guid.NewGuid().ToString("N"));
            ValidateChild(_cacheRoot, profile);
            if (Directory.Exists(profile) || File.Exists(profile)) throw new IOException("Session profile already exists.");
            // The marker is written before the directory. If the process stops abruptly after the
            // directory exists, a marker still points at it, and the scan finds profiles only
            // through markers.
            using (var stream = PrivateBrowserStorage.CreatePrivateFile(profile + MarkerSuffix))
            {
                JsonSerializer.Serialize(stream, _owner);
                // Flush(true) pushes the marker to disk before the profile directory is created.
                stream.Flush(true);
            }
            PrivateBrowserStorage.EnsurePrivateDirectory(profile);
            _profiles.Add(profile);
            return profile;
        }
    }

    /// <summary>Closes ownership after Chromium shutdown so external browser processes can flush safely.</summary>
    public string[] CloseAfterRuntimeShutdown() { lock (_gate) { _closed = true; return [.. _profiles]; } }

    /// <summary>
    /// Cleans owner-marked sessions after independently proving their stored process/start-time/image no
    /// longer match a live process. The cleanup scan is capped at 100,000 total entries across all
    /// abandoned profile trees and 64 levels per tree; ambiguity or a live owner retains that tree.
    /// </summary>
    public static EphemeralProfileCleanupReport CleanupAbandonedProfiles(string cacheRoot)
    {
        var root = NormalizeRoot(cacheRoot);
        var removed = new List<string>();
        var live = new List<string>();
        var retained = new List<EphemeralProfileRetention>();
        // A missing root yields an empty report and is not created here.
        if (!Directory.Exists(root)) return new([], [], []);
        PrivateBrowserStorage.EnsurePrivateDirectory(root);
        RejectReparsePoint(root);
        var markers = 0;
        var remainingEntries = 100000;
        foreach (var marker in Directory.EnumerateFiles(root, "session-*.owner.json", SearchOption.TopDirectoryOnly))
        {
            // The 4097th marker stops the scan and records the root as retained; later markers
            // wait for a future startup.
            if (++markers > MaximumProfiles)
            {
                retained.Add(new(root, "Session marker scan limit (4096) reached."));
                break;
            }
            try
            {
                // The root and the marker are rechecked per marker because the filesystem may
                // change between iterations.
                PrivateBrowserStorage.EnsureNoReparseAncestors(root);
                RejectReparsePoint(root);
                ValidateChild(root, marker);
                RejectReparsePoint(marker);
                var name = Path.GetFileName(marker);
                // The glob guarantees the name is at least the prefix plus suffix, so the slice
                // cannot underflow; the middle must parse as a 32-digit "N" GUID.
                if (!Guid.TryParseExact(name["session-".Length..^MarkerSuffix.Length], "N", out _) ||
                    name.Length != "session-".Length + 32 + MarkerSuffix.Length)
                    throw new IOException("Invalid session marker name.");
                using var stream = new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length > 4096) throw new IOException("Session ownership marker exceeds 4096 bytes.");
                var bytes = new byte[checked((int)stream.Length)];
                stream.ReadExactly(bytes);
                var owner = JsonSerializer.Deserialize<Owner>(bytes);
                if (owner is null) throw new IOException("Missing session ownership.");
                ValidateOwner(owner);
                // Example: root/session-<32 hex>.owner.json gives root/session-<32 hex>.
                var profile = marker[..^MarkerSuffix.Length];
                ValidateChild(root, profile);
                // A live owner keeps its profile and marker; the using declaration still closes
                // the stream on continue.
                if (IsOwnerAlive(owner)) { live.Add(profile); continue; }
                // The directory is removed before the marker. If deletion throws, the marker
                // survives and the next startup retries that profile.
                DeleteOwnedDirectory(root, profile, ref remainingEntries);
                // Releases the read handle so the marker file can be deleted.
                stream.Dispose();
                RejectReparsePoint(marker);
                File.Delete(marker);
                removed.Add(profile);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or JsonException or ArgumentException or InvalidOperationException or Win32Exception)
            {
                // Each listed failure keeps only this marker's profile and lets the scan move on
                // to the next marker.
                retained.Add(new(marker, exception.Message));
                Trace.TraceWarning("CEF session retained: {0}: {1}", marker, exception.Message);
            }
        }
        return new(removed.ToArray(), live.ToArray(), retained.ToArray());
    }

    /// <summary>
    /// Returns false only when the PID is absent or belongs to a process with a different start
    /// time. An image mismatch, an unreadable image, or an exception from reading StartTime on an
    /// exiting process propagates instead, so the caller's filter retains the profile.
    /// </summary>
    private static bool IsOwnerAlive(Owner owner)
    {
        Process? process;
        try { process = Process.GetProcessById(owner.ProcessId); }
        catch (ArgumentException) { return false; }
        using (process)
        {
            if (process.StartTime.ToUniversalTime().ToFileTimeUtc() != owner.CreationFileTimeUtc) return false;
            var image = process.MainModule?.FileName ?? throw new IOException("Cannot verify live CEF session owner image.");
            if (!string.Equals(Path.GetFullPath(image), Path.GetFullPath(owner.Image),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                throw new IOException("Live CEF session owner image differs from its marker.");
            return true;
        }
    }

    private static void ValidateOwner(Owner owner)
    {
        if (owner.Version != 1 || owner.ProcessId <= 0 || owner.CreationFileTimeUtc <= 0 ||
            string.IsNullOrWhiteSpace(owner.Image) || !Path.IsPathFullyQualified(owner.Image))
            throw new IOException("Invalid CEF session owner identity.");
        // FromFileTimeUtc throws ArgumentOutOfRangeException for unrepresentable times; as an
        // ArgumentException it is caught by the scan and the profile is retained.
        _ = DateTime.FromFileTimeUtc(owner.CreationFileTimeUtc);
    }

    private static void DeleteOwnedDirectory(string root, string profile, ref int remainingEntries)
    {
        // A missing profile directory is not an error; the caller still deletes the orphaned
        // marker.
        if (!Directory.Exists(profile))
        {
            if (File.Exists(profile)) throw new IOException("Owned CEF profile is a file.");
            return;
        }
        ValidateChild(root, profile);
        RejectReparsePoint(profile);
        // The whole tree is walked before anything is deleted, so a link found anywhere aborts
        // with nothing removed.
        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((profile, 0));
        while (pending.TryPop(out var current))
        {
            // The profile is depth 0; a directory at depth 65 throws when it is popped.
            if (current.Depth > 64) throw new IOException("CEF profile cleanup depth exceeds 64.");
            foreach (var child in Directory.EnumerateFileSystemEntries(current.Path))
            {
                // The budget is passed by ref and shared across every profile in one scan, so the
                // 100,001st entry seen overall throws.
                if (--remainingEntries < 0) throw new IOException("CEF startup cleanup entry limit (100000 across all profiles) exceeded.");
                var attributes = File.GetAttributes(child);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("CEF profile contains a link; retained: " + child);
                if ((attributes & FileAttributes.Directory) != 0) pending.Push((child, current.Depth + 1));
            }
        }
        // Rechecked just before the recursive delete, since the root or profile could have become
        // a link during the walk.
        RejectReparsePoint(root);
        RejectReparsePoint(profile);
        Directory.Delete(profile, true);
    }

    private static string NormalizeRoot(string cacheRoot)
    {
        if (!Path.IsPathFullyQualified(cacheRoot)) throw new ArgumentException("CEF cache root must be absolute.", nameof(cacheRoot));
        // Example: "C:\cache\" becomes "C:\cache".
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(cacheRoot));
    }

    private static void RejectReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("CEF session path was replaced by a link; retained: " + path);
    }

    /// <summary>
    /// Requires child to be exactly one path segment below parent.
    /// </summary>
    private static void ValidateChild(string parent, string child)
    {
        // Examples with parent C:\cache: C:\cache\session-a gives "session-a" (accepted); C:\other
        // gives "..\other" (has a separator, rejected); C:\cache gives "." (rejected); a path on
        // another drive stays rooted (rejected).
        var relative = Path.GetRelativePath(parent, Path.GetFullPath(child));
        if (Path.IsPathRooted(relative) || relative is "." or ".." ||
            relative.Contains(Path.DirectorySeparatorChar) || relative.Contains(Path.AltDirectorySeparatorChar))
            throw new IOException("CEF session cleanup target is not an immediate owned child: " + child);
    }

    /// <summary>
    /// Serialized as the JSON marker body. A marker that fails to deserialize, or deserializes to
    /// null, is retained.
    /// </summary>
    private sealed record Owner(int Version, int ProcessId, long CreationFileTimeUtc, string Image);
}

/// <summary>Counts of CPU readback maps and the bytes they mapped.</summary>
public readonly record struct CpuReadbackTelemetrySnapshot(long MapCount, long MappedBytes);
