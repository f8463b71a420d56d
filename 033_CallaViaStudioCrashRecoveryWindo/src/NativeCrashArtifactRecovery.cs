/*
 * Recovers pending dump files for runs the caller confirms as unclean. For each such ID whose
 * pending file exists, a file that starts with the minidump signature is renamed to its final .dmp
 * name, and any other file gets an .invalid suffix. After either rename, the run's status sidecar
 * follows the file and its .ipc file is deleted. Failures in those two sidecar steps show only in
 * the result's diagnostic code. Validation and rename failures throw
 * WindowsNativeCrashHandlerException.
 */
namespace CallaVia.Studio.CrashRecovery.Windows;

public sealed record NativeCrashArtifactRecoveryResult(
    Guid RunId,
    bool IsPublished,
    string DiagnosticCode,
    string PendingPath,
    string? PublishedPath,
    string? InvalidEvidencePath,
    string? StatusPath);

/// <summary>Startup recovery is limited to explicitly confirmed unclean run IDs.</summary>
public static class NativeCrashArtifactRecovery
{
    public static IReadOnlyList<NativeCrashArtifactRecoveryResult> Recover(
        string directoryPath,
        IReadOnlyCollection<Guid> confirmedUncleanRunIds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        ArgumentNullException.ThrowIfNull(confirmedUncleanRunIds);
        // A missing directory yields an empty list instead of an exception.
        if (!Directory.Exists(directoryPath)) return Array.Empty<NativeCrashArtifactRecoveryResult>();
        var results = new List<NativeCrashArtifactRecoveryResult>(confirmedUncleanRunIds.Count);
        // Distinct stops a repeated ID from being handled twice; a second pass would find the
        // pending file already moved anyway.
        foreach (var runId in confirmedUncleanRunIds.Distinct())
        {
            if (runId == Guid.Empty) throw new ArgumentException("Confirmed unclean run IDs must be non-empty.", nameof(confirmedUncleanRunIds));
            var pending = Path.Combine(directoryPath, "native_" + runId.ToString("N") + ".dmp.pending");
            // IDs without a pending file add no entry, so the list can be shorter than the input.
            if (!File.Exists(pending)) continue;
            results.Add(RecoverOne(runId, pending));
        }
        return results;
    }

    private static NativeCrashArtifactRecoveryResult RecoverOne(Guid runId, string pendingPath)
    {
        if (HasMiniDumpSignature(pendingPath))
        {
            // Trims .pending and then sets a .dmp extension, so native_<id>.dmp.pending becomes
            // native_<id>.dmp.
            var published = Path.ChangeExtension(pendingPath[..^".pending".Length], ".dmp");
            // File.Move without overwrite throws IOException when the .dmp already exists, and
            // that becomes a publish failure.
            try { File.Move(pendingPath, published); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new WindowsNativeCrashHandlerException(
                    "native_crash_dump_recovery_publish_failed",
                    "Failed to publish recovered native dump '" + pendingPath + "'.",
                    ex);
            }
            var cleanup = RecoverSidecars(runId, pendingPath, published);
            // StatusPath is set only when the status file actually reached its new location.
            return new(runId, true, cleanup ? "native_crash_dump_recovered" : "native_crash_dump_recovered_with_sidecar_cleanup_failure", pendingPath, published, null, File.Exists(published + ".status.json") ? published + ".status.json" : null);
        }
        // A file without the signature is kept for inspection as native_<id>.dmp.pending.invalid.
        var invalid = pendingPath + ".invalid";
        try { File.Move(pendingPath, invalid); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            throw new WindowsNativeCrashHandlerException(
                "native_crash_dump_invalid_archive_failed",
                "Failed to archive invalid native dump '" + pendingPath + "'.",
                ex);
        }
        var invalidCleanup = RecoverSidecars(runId, pendingPath, invalid);
        return new(runId, false, invalidCleanup ? "native_crash_dump_invalid_or_partial" : "native_crash_dump_invalid_with_sidecar_cleanup_failure", pendingPath, null, invalid, File.Exists(invalid + ".status.json") ? invalid + ".status.json" : null);
    }

    private static bool RecoverSidecars(Guid runId, string pendingPath, string destinationPath)
    {
        var ok = true;
        var oldStatus = pendingPath + ".status.json";
        var newStatus = destinationPath + ".status.json";
        // A failed status move or pipe-file delete only clears ok. One sidecar failure neither
        // stops the other step nor undoes the dump rename.
        try { if (File.Exists(oldStatus)) File.Move(oldStatus, newStatus); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { ok = false; }
        var name = "native_" + runId.ToString("N") + ".ipc";
        var directory = Path.GetDirectoryName(pendingPath) ?? throw new InvalidOperationException("Pending path '" + pendingPath + "' has no parent.");
        var pipe = Path.Combine(directory, name);
        try { if (File.Exists(pipe)) File.Delete(pipe); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { ok = false; }
        return ok;
    }

    private static bool HasMiniDumpSignature(string path)
    {
        try
        {
            // FileShare.Read cannot coexist with a handle still open for writing, so a pending
            // file held by a live owner fails here as a validation error.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            Span<byte> signature = stackalloc byte[4];
            // The file must hold more than the 4 signature bytes, and a short read also counts as
            // no signature. Either case sends the file down the invalid path.
            return stream.Length > signature.Length && stream.Read(signature) == signature.Length && signature.SequenceEqual("MDMP"u8);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            throw new WindowsNativeCrashHandlerException(
                "native_crash_dump_validation_failed",
                "Failed to validate native dump candidate '" + path + "'.",
                ex);
        }
    }
}
