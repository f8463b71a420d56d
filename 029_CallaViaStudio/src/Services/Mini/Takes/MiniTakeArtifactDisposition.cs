/*
 * Moves a published take's video and audio files into a rejected subdirectory beside the video,
 * and uses a per-take JSON journal in that subdirectory so an interrupted move can be resumed or
 * reversed. DiscardAsync looks the take up in the registry and loads or creates the journal.
 * MoveAndCommit then syncs each item's moved flag with the disk, moves the unmoved files one at a
 * time and persists each flag before the next move. It writes the Committed state, after which
 * CompleteCommitted removes the registry entry and deletes the journal. If an I/O step fails,
 * TryRollback moves files back. RecoverAsync scans the rejected directory without a registry
 * entry: it rolls back in-progress journals, verifies and deletes committed ones, and quarantines
 * malformed ones.
 */
using System.Text.Json;
using System.IO;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services.Mini.Takes;

/// <summary>
/// Conservatively moves one generation-owned Mini bundle into the durable
/// `Забракованные дубли` chamber. A produced take never disappears silently:
/// the same owned set is restored before this component reports rollback, and
/// startup can reconcile the same durable intent to either committed state.
/// External shells may bound only the await. Owned filesystem work may still
/// finish after cancellation, but the next marked attempt reconciles it.
/// </summary>
internal sealed class MiniTakeArtifactDisposition
{
    /// <summary>
    /// Both DiscardAsync and RecoverAsync build the rejected path by joining this name to the
    /// output directory. RecoverAsync looks for journals only there, so changing the name would
    /// leave existing journals unrecovered.
    /// </summary>
    internal const string RejectedDirectoryName = "Забракованные дубли";
    /// <summary>
    /// The take leaves this registry only in CompleteCommitted, after the Committed journal is
    /// written and every moved file is verified.
    /// </summary>
    private readonly MiniPublishedTakeRegistry _registry;
    /// <summary>
    /// Every existence check, attribute read, move and journal write goes through this abstraction.
    /// Path calls here only manipulate strings.
    /// </summary>
    private readonly IMiniTakeDispositionFileSystem _fileSystem;
    /// <summary>
    /// Used only in CreateJournal, to require that the bundle and the rejected directory resolve to
    /// one volume identity.
    /// </summary>
    private readonly IRecordingVolumeSpaceReader _volumeResolver;

    /// <summary>
    /// Wires the system filesystem and volume reader singletons.
    /// </summary>
    internal MiniTakeArtifactDisposition(MiniPublishedTakeRegistry registry)
        : this(registry, SystemMiniTakeDispositionFileSystem.Instance,
               SystemRecordingVolumeSpaceReader.Instance)
    {
    }

    internal MiniTakeArtifactDisposition(MiniPublishedTakeRegistry registry,
        IMiniTakeDispositionFileSystem fileSystem,
        IRecordingVolumeSpaceReader volumeResolver)
    {
        // A null dependency throws at construction rather than on first use.
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(volumeResolver);
        _registry = registry;
        _fileSystem = fileSystem;
        _volumeResolver = volumeResolver;
    }

    /// <summary>
    /// All work runs synchronously, so the returned task is already completed. Argument and
    /// cancellation exceptions are thrown directly, not placed in the task. Results are Committed
    /// or Rejected with PublishedTakeMissing, JournalInvalid, ValidationFailed,
    /// FilesystemMoveFailed, RollbackFailed or RegistryConflict.
    /// </summary>
    internal Task<MiniTakeDispositionResult> DiscardAsync(
        long sessionGeneration, MiniTakeId takeId, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sessionGeneration);
        ArgumentNullException.ThrowIfNull(takeId);
        cancellationToken.ThrowIfCancellationRequested();

        // An unknown generation and take id pair is reported without touching the disk.
        if (!_registry.TryGet(sessionGeneration, takeId, out var entry) || entry is null)
            return Task.FromResult(MiniTakeDispositionResult.Rejected(
                MiniTakeDispositionFailure.PublishedTakeMissing));

        try
        {
            string outputDirectory = Path.GetDirectoryName(entry.Artifacts.VideoPath)
                ?? throw new InvalidDataException("Published video has no parent directory.");
            string rejectedDirectory = Path.GetFullPath(Path.Combine(
                outputDirectory, RejectedDirectoryName));
            // Rejects a missing output directory or one that is a reparse point before anything is
            // created inside it.
            EnsureDirectory(outputDirectory);

            // The check after creation also rejects a rejected-directory name that already existed
            // as a reparse point.
            _fileSystem.CreateDirectory(rejectedDirectory);
            EnsureDirectory(rejectedDirectory);
            // The name depends only on the take id (the "N" format gives 32 hex digits, no
            // hyphens), so a retry for the same take finds the journal left by an earlier attempt.
            string journalPath = Path.Combine(rejectedDirectory,
                $".vls-mini-discard-{takeId.Value:N}.json");

            MiniTakeDispositionJournal journal;
            // An existing journal means an earlier attempt reached this point. It is resumed
            // against the current registry entry instead of being recreated.
            if (_fileSystem.FileExists(journalPath))
            {
                try
                {
                    journal = LoadAndValidateJournal(journalPath, rejectedDirectory, entry);
                }
                catch (Exception ex) when (ex is JsonException or InvalidDataException
                    or ArgumentException or NotSupportedException)
                {
                    // Discard recovery is stricter than startup recovery: it still owns
                    // the live UI operation, so a malformed marker is quarantined and
                    // refused instead of being allowed to hide a partial bundle.
                    DiagnosticsLogger.Error(nameof(MiniTakeArtifactDisposition), ex);
                    QuarantineJournal(journalPath);
                    return Task.FromResult(MiniTakeDispositionResult.Rejected(
                        MiniTakeDispositionFailure.JournalInvalid));
                }
            }
            else
            {
                // The journal reserves the destinations and records each file's length and write
                // time. It is written before the first move, so every later move is covered by a
                // durable record.
                journal = CreateJournal(rejectedDirectory, entry);
                _fileSystem.WriteNewText(journalPath, Serialize(journal));
            }

            // Cancelling here leaves an InProgress journal with its flags as written and no
            // further files moved; a later DiscardAsync or RecoverAsync resolves it.
            cancellationToken.ThrowIfCancellationRequested();
            // A Committed journal from an earlier attempt means the files have already moved. Only
            // registry removal and journal deletion remain.
            if (journal.State == MiniTakeDispositionJournalState.Committed)
                return Task.FromResult(CompleteCommitted(journalPath, entry, journal));

            return Task.FromResult(MoveAndCommit(journalPath, entry, journal));
        }
        catch (OperationCanceledException)
        {
            // Preserve the marked in-flight journal: file moves may still finish
            // in the background and the next marked attempt reconciles them.
            throw;
        }
        catch (JsonException ex)
        {
            // A marker can be parsed but have a non-object or unknown shape. The
            // same fail-closed boundary applies: the take remains registered and
            // recoverable instead of the callback escaping.
            DiagnosticsLogger.Error(nameof(MiniTakeArtifactDisposition), ex);
            return Task.FromResult(MiniTakeDispositionResult.Rejected(
                MiniTakeDispositionFailure.JournalInvalid));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            // Validation and ownership errors fail closed before mutation continues.
            DiagnosticsLogger.Error(nameof(MiniTakeArtifactDisposition), ex);
            return Task.FromResult(MiniTakeDispositionResult.Rejected(
                MiniTakeDispositionFailure.ValidationFailed));
        }
    }

    /// <summary>
    /// Renames the journal to the first unused name: .quarantine-000, then -001 and so on. No
    /// earlier quarantined copy is overwritten. The renamed file no longer sits at the journal
    /// path, so the next DiscardAsync for the take creates a new journal.
    /// </summary>
    private void QuarantineJournal(string journalPath)
    {
        for (int attempt = 0; attempt < int.MaxValue; attempt++)
        {
            string destination = $"{journalPath}.quarantine-{attempt:D3}";
            if (_fileSystem.FileExists(destination) || _fileSystem.DirectoryExists(destination))
                continue;
            _fileSystem.MoveNoOverwrite(journalPath, destination);
            return;
        }
        throw new IOException("No quarantine journal name is available.");
    }

    private MiniTakeDispositionResult MoveAndCommit(string journalPath,
        MiniPublishedTake entry, MiniTakeDispositionJournal journal)
    {
        try
        {
            // After a crash between a move and its flag update, the flags can disagree with the
            // disk. Reconciling first makes the loop below skip files that already moved.
            journal = ReconcileJournal(journalPath, journal);
            for (int index = 0; index < journal.Entries.Length; index++)
            {
                MiniTakeDispositionJournalEntry item = journal.Entries[index];
                if (item.Moved)
                    continue;
                // The source must still have the recorded length and write time. A
                // FileNotFoundException from a missing source is an IOException and leads to
                // rollback. An InvalidDataException for a reparse point is not caught here; it
                // reaches DiscardAsync, which reports ValidationFailed and leaves the journal.
                ValidateSource(item);
                // Destinations were free when CreateJournal reserved them. This rechecks just
                // before each move.
                if (_fileSystem.FileExists(item.Destination) || _fileSystem.DirectoryExists(item.Destination))
                    throw new IOException("Disposition destination was occupied after reservation.");
                _fileSystem.MoveNoOverwrite(item.Source, item.Destination);
                // The move comes first and the flag second. A crash between them leaves the flag
                // false while the file is at the destination, which ReconcileJournal corrects on
                // the next attempt.
                journal = UpdateMoved(journalPath, journal, index, true);
            }

            // Only the final durable marker proves that every audio/video member
            // has moved. A crash before this write can only roll the same journal
            // back; the registry entry remains until rollback is proved.
            journal = journal.Committed();
            _fileSystem.ReplaceText(journalPath, Serialize(journal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No destructive cleanup in the user chamber here: restore every member
            // before the durable entry is removed and never report a rollback loss
            // as success. Until returning Committed below, the published take
            // remains registered and its durable journal still owns rollback/drain.
            DiagnosticsLogger.Error(nameof(MiniTakeArtifactDisposition), ex);
            // True means every file is back at its source, so only the move failed. False means
            // some file could not be restored, and the InProgress journal stays for a later
            // attempt.
            return MiniTakeDispositionResult.Rejected(TryRollback(journalPath, journal)
                ? MiniTakeDispositionFailure.FilesystemMoveFailed
                : MiniTakeDispositionFailure.RollbackFailed);
        }

        // Reached only after the Committed state has been written to the journal.
        return CompleteCommitted(journalPath, entry, journal);
    }

    private MiniTakeDispositionResult CompleteCommitted(string journalPath,
        MiniPublishedTake entry, MiniTakeDispositionJournal journal)
    {
        // Verifies every item again before touching the registry: the source must be gone and the
        // destination must match the recorded identity. On any mismatch, the journal and the
        // registry entry stay as they are.
        foreach (MiniTakeDispositionJournalEntry item in journal.Entries)
        {
            if (_fileSystem.FileExists(item.Source) || !IsExpectedRegularFile(item.Destination, item))
                return MiniTakeDispositionResult.Rejected(
                    MiniTakeDispositionFailure.JournalInvalid);
        }

        bool removed = _registry.TryRemove(
            entry.SessionGeneration, entry.TakeId, entry.EngineId);
        // A concurrent unregister/drain can win between the two durable steps.
        // Re-check by identity instead of treating a race as permission to retain
        // or erase either a legacy or freshly issued take.
        if (!removed && _registry.TryGet(entry.SessionGeneration, entry.TakeId,
                                         out _))
            return MiniTakeDispositionResult.Rejected(
                MiniTakeDispositionFailure.RegistryConflict);
        try
        {
            // The journal is deleted last. If a crash happens before this, the Committed journal
            // remains, and DiscardAsync or RecoverCommitted finishes the work from it.
            _fileSystem.DeleteFile(journalPath);
        }
        catch (Exception cleanupEx) when (cleanupEx is IOException
            or UnauthorizedAccessException)
        {
            // All members are already under the committed rejected directory and
            // the live take has no unregistered residual. A stale live-output
            // marker is accepted by startup recovery as the same committed state.
            DiagnosticsLogger.Warn(nameof(MiniTakeArtifactDisposition),
                "Committed Mini disposition journal cleanup failed: "
                + cleanupEx.GetType().Name);
        }
        return MiniTakeDispositionResult.Committed();
    }

    private MiniTakeDispositionJournal CreateJournal(string rejectedDirectory,
        MiniPublishedTake entry)
    {
        // The order is video first, then audio tracks in registry order. LoadAndValidateJournal
        // compares entries index by index against this same order.
        string[] bundle = [entry.Artifacts.VideoPath,
            ..entry.Artifacts.AudioTrackPaths];

        string volumeIdentity = string.Empty;
        foreach (string source in bundle)
        {
            ValidateRegularFile(source);
            string itemIdentity = _volumeResolver.ResolveVolumeIdentity(source);
            // The first file's identity becomes the reference. Each later file and the rejected
            // directory must match it ordinally, or no journal is created.
            volumeIdentity = volumeIdentity.Length == 0 ? itemIdentity : volumeIdentity;
            if (!string.Equals(volumeIdentity, itemIdentity, StringComparison.Ordinal) ||
                !string.Equals(volumeIdentity,
                    _volumeResolver.ResolveVolumeIdentity(rejectedDirectory),
                    StringComparison.Ordinal))
                throw new InvalidDataException("Disposition requires one local filesystem volume.");
        }

        string videoStem = Path.GetFileNameWithoutExtension(entry.Artifacts.VideoPath);
        // Each attempt applies one suffix to the whole bundle and is accepted only if every
        // destination is free. Attempt 0 keeps the original names and attempt 1 appends "-001", so
        // the files of a bundle share one suffix.
        for (int attempt = 0; attempt < int.MaxValue; attempt++)
        {
            string suffix = attempt == 0 ? string.Empty : $"-{attempt:D3}";
            ImmutableArray<MiniTakeDispositionJournalEntry> candidateItems = [.. bundle
                .Select(source => CreateJournalEntry(source,
                    BuildDestination(rejectedDirectory, source, videoStem, suffix)))];
            if (candidateItems.All(item => !_fileSystem.FileExists(item.Destination) &&
                                           !_fileSystem.DirectoryExists(item.Destination)))
                return new MiniTakeDispositionJournal(
                    1,
                    entry.SessionGeneration,
                    entry.TakeId.Value,
                    entry.EngineId,
                    MiniTakeDispositionJournalState.InProgress,
                    candidateItems);
        }
        throw new IOException("No collision-free rejected bundle name is available.");
    }

    /// <summary>
    /// The identity of an entry is its length and last-write ticks at reservation time. The moved
    /// flag starts false.
    /// </summary>
    private MiniTakeDispositionJournalEntry CreateJournalEntry(string source, string destination)
        => new(source, destination, _fileSystem.GetLength(source),
            _fileSystem.GetLastWriteUtcTicks(source), false);

    /// <summary>
    /// Validates an existing journal against the live registry entry: the same generation, take id
    /// and engine id, one entry per current bundle file in the same order, and every destination
    /// directly inside the rejected directory.
    /// </summary>
    private MiniTakeDispositionJournal LoadAndValidateJournal(string journalPath,
        string rejectedDirectory, MiniPublishedTake entry)
    {
        string json = _fileSystem.ReadAllText(journalPath);
        var journal = JsonSerializer.Deserialize<MiniTakeDispositionJournal>(
            json, JournalJsonOptions) ?? throw new InvalidDataException(
            "Disposition journal is empty.");
        // IsDefaultOrEmpty also catches a journal whose entries array is missing from the JSON and
        // deserialized as a default ImmutableArray.
        if (journal.Version != 1 ||
            journal.SessionGeneration != entry.SessionGeneration ||
            journal.TakeId != entry.TakeId.Value || journal.EngineId != entry.EngineId ||
            !Enum.IsDefined(journal.State) || journal.Entries.IsDefaultOrEmpty)
            throw new InvalidDataException("Disposition journal identity is invalid.");

        string[] expectedSources = [entry.Artifacts.VideoPath,
            ..entry.Artifacts.AudioTrackPaths];
        if (journal.Entries.Length != expectedSources.Length)
            throw new InvalidDataException("Disposition journal bundle cardinality is invalid.");
        for (int index = 0; index < expectedSources.Length; index++)
        {
            MiniTakeDispositionJournalEntry item = journal.Entries[index];
            // A non-positive write time or a negative length cannot come from CreateJournal, so it
            // marks the journal as invalid.
            if (!PathEquals(item.Source, expectedSources[index]) ||
                !PathEquals(Path.GetDirectoryName(item.Destination), rejectedDirectory) ||
                PathEquals(item.Source, item.Destination) || item.ExpectedLength < 0 ||
                item.ExpectedLastWriteUtcTicks <= 0)
                throw new InvalidDataException("Disposition journal paths are outside ownership.");
        }
        return journal;
    }

    /// <summary>
    /// Each item must exist at exactly one of its two paths. For example, a flag of false with the
    /// file only at its destination is rewritten to true. A file at both paths or at neither throws
    /// an IOException, which MoveAndCommit turns into a rollback attempt.
    /// </summary>
    private MiniTakeDispositionJournal ReconcileJournal(string journalPath,
        MiniTakeDispositionJournal journal)
    {
        for (int index = 0; index < journal.Entries.Length; index++)
        {
            MiniTakeDispositionJournalEntry item = journal.Entries[index];
            bool source = _fileSystem.FileExists(item.Source);
            bool destination = _fileSystem.FileExists(item.Destination);
            if (source == destination)
                throw new IOException("Disposition journal cannot reconcile source and destination identity.");
            if (destination != item.Moved)
                journal = UpdateMoved(journalPath, journal, index, destination);
        }
        return journal;
    }

    /// <summary>
    /// Walks the entries in reverse and continues past failures so as many files as possible are
    /// restored. It returns true only if every item ends at its source. A file present at both
    /// paths is left alone rather than overwritten. The journal is not deleted here; each caller
    /// decides that.
    /// </summary>
    private bool TryRollback(string journalPath, MiniTakeDispositionJournal journal)
    {
        bool restored = true;
        for (int index = journal.Entries.Length - 1; index >= 0; index--)
        {
            MiniTakeDispositionJournalEntry item = journal.Entries[index];
            bool sourceExists = _fileSystem.FileExists(item.Source);
            bool destinationExists = _fileSystem.FileExists(item.Destination);
            if (!destinationExists)
            {
                restored &= sourceExists;
                continue;
            }
            if (sourceExists)
            {
                restored = false;
                continue;
            }
            try
            {
                // The identity check keeps a file whose length or write time differs from the
                // journal from being moved back over the source name.
                ValidateArtifactIdentity(item.Destination, item);
                _fileSystem.MoveNoOverwrite(item.Destination, item.Source);
                journal = UpdateMoved(journalPath, journal, index, false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagnosticsLogger.Error(nameof(MiniTakeArtifactDisposition), ex);
                restored = false;
            }
        }
        return restored;
    }

    /// <summary>
    /// Returns a new journal, and callers must continue with the returned value. ToBuilder yields a
    /// builder whose capacity equals its count, which MoveToImmutable requires.
    /// </summary>
    private MiniTakeDispositionJournal UpdateMoved(string journalPath,
        MiniTakeDispositionJournal journal, int index, bool moved)
    {
        var entries = journal.Entries.ToBuilder();
        entries[index] = entries[index].WithMoved(moved);
        MiniTakeDispositionJournal updated = journal.WithEntries(entries.MoveToImmutable());
        // ReplaceText is itself write-to-temp/flush/atomic-replace. Each item is
        // durable before any subsequent source member is moved.
        _fileSystem.ReplaceText(journalPath, Serialize(updated));
        return updated;
    }

    private void ValidateSource(MiniTakeDispositionJournalEntry item)
        => ValidateArtifactIdentity(item.Source, item);

    /// <summary>
    /// Reconciles only marked `.vls-mini-discard-*.json` files in an existing
    /// rejected directory. A healthy take is touched only when one of its durable
    /// disposition markers exists. Recovery never prunes the user's chamber.
    /// </summary>
    internal Task<MiniTakeDispositionResult> RecoverAsync(string outputDirectory,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        cancellationToken.ThrowIfCancellationRequested();
        // Removing a trailing separator lets the comparisons in LoadRecoveryJournal match
        // Path.GetDirectoryName of a source, which has none. For example, "D:\Out\" becomes
        // "D:\Out".
        string normalizedOutput = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(outputDirectory));
        string rejectedDirectory = Path.GetFullPath(Path.Combine(
            normalizedOutput, RejectedDirectoryName));
        if (!_fileSystem.DirectoryExists(rejectedDirectory))
            return Task.FromResult(MiniTakeDispositionResult.Committed());

        try
        {
            EnsureDirectory(normalizedOutput);
            EnsureDirectory(rejectedDirectory);
            string[] journalPaths = _fileSystem.GetFiles(rejectedDirectory,
                ".vls-mini-discard-*.json");
            // Sorting makes the processing order independent of the filesystem's enumeration
            // order.
            Array.Sort(journalPaths, StringComparer.Ordinal);
            foreach (string journalPath in journalPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                MiniTakeDispositionJournal journal;
                try
                {
                    journal = LoadRecoveryJournal(journalPath, normalizedOutput, rejectedDirectory);
                }
                catch (Exception ex) when (ex is JsonException or InvalidDataException
                    or ArgumentException or NotSupportedException)
                {
                    // A malformed marker never grants either pruning or deletion.
                    // Preserve the only forensic copy and report the failure.
                    DiagnosticsLogger.Error(nameof(MiniTakeArtifactDisposition), ex);
                    QuarantineJournal(journalPath);
                    return Task.FromResult(MiniTakeDispositionResult.Rejected(
                        MiniTakeDispositionFailure.JournalInvalid));
                }

                MiniTakeDispositionResult result = journal.State switch
                {
                    MiniTakeDispositionJournalState.InProgress =>
                        RecoverInProgress(journalPath, journal),
                    MiniTakeDispositionJournalState.Committed =>
                        RecoverCommitted(journalPath, journal),
                    _ => throw new InvalidDataException("Disposition journal state is not defined."),
                };
                if (!result.IsCommitted)
                    return Task.FromResult(result);
            }
            return Task.FromResult(MiniTakeDispositionResult.Committed());
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or NotSupportedException)
        {
            DiagnosticsLogger.Error(nameof(MiniTakeArtifactDisposition), ex);
            return Task.FromResult(MiniTakeDispositionResult.Rejected(
                MiniTakeDispositionFailure.ValidationFailed));
        }
    }

    /// <summary>
    /// No registry entry is available at this point, so only the shape is checked: positive
    /// generation and engine id, a non-empty take id, sources directly in the output directory and
    /// destinations directly in the rejected directory. GetFullPath normalizes relative or ".."
    /// segments before the comparison.
    /// </summary>
    private MiniTakeDispositionJournal LoadRecoveryJournal(string journalPath,
        string outputDirectory, string rejectedDirectory)
    {
        if (!PathEquals(Path.GetDirectoryName(journalPath), rejectedDirectory))
            throw new InvalidDataException("Recovery journal is outside ownership.");

        string json = _fileSystem.ReadAllText(journalPath);
        var journal = JsonSerializer.Deserialize<MiniTakeDispositionJournal>(
            json, JournalJsonOptions) ?? throw new InvalidDataException(
            "Disposition journal is empty.");
        if (journal.Version != 1 ||
            journal.SessionGeneration <= 0 || journal.TakeId == Guid.Empty ||
            journal.EngineId <= 0 || !Enum.IsDefined(journal.State) ||
            journal.Entries.IsDefaultOrEmpty)
            throw new InvalidDataException("Recovery journal identity is invalid.");

        foreach (MiniTakeDispositionJournalEntry item in journal.Entries)
        {
            if (!PathEquals(Path.GetDirectoryName(Path.GetFullPath(item.Source)), outputDirectory) ||
                !PathEquals(Path.GetDirectoryName(Path.GetFullPath(item.Destination)), rejectedDirectory) ||
                PathEquals(item.Source, item.Destination) ||
                item.ExpectedLength < 0 || item.ExpectedLastWriteUtcTicks <= 0)
                throw new InvalidDataException("Recovery journal paths are outside ownership.");
        }
        return journal;
    }

    private MiniTakeDispositionResult RecoverInProgress(string journalPath,
        MiniTakeDispositionJournal journal)
    {
        // Checks every item before any file moves. A file at both or neither path, or one with a
        // changed identity, quarantines the journal instead of starting a partial rollback.
        if (!ValidateRecoveryRollbackState(journal))
        {
            QuarantineJournal(journalPath);
            return MiniTakeDispositionResult.Rejected(
                MiniTakeDispositionFailure.JournalInvalid);
        }
        if (!TryRollback(journalPath, journal))
            return MiniTakeDispositionResult.Rejected(
                MiniTakeDispositionFailure.RollbackFailed);
        // Deleted only after every file is back at its source. After RollbackFailed the journal
        // stays for the next attempt.
        _fileSystem.DeleteFile(journalPath);
        return MiniTakeDispositionResult.Committed();
    }

    /// <summary>
    /// Does not touch the registry. It only confirms that every file sits at its destination with
    /// the recorded identity before deleting the marker.
    /// </summary>
    private MiniTakeDispositionResult RecoverCommitted(string journalPath,
        MiniTakeDispositionJournal journal)
    {
        foreach (MiniTakeDispositionJournalEntry item in journal.Entries)
        {
            if (_fileSystem.FileExists(item.Source) ||
                !IsExpectedRegularFile(item.Destination, item))
            {
                QuarantineJournal(journalPath);
                return MiniTakeDispositionResult.Rejected(
                    MiniTakeDispositionFailure.JournalInvalid);
            }
        }
        _fileSystem.DeleteFile(journalPath);
        return MiniTakeDispositionResult.Committed();
    }

    /// <summary>
    /// Checks whichever of the two paths currently holds the file. Unlike ReconcileJournal, it
    /// reports a problem as false instead of throwing.
    /// </summary>
    private bool ValidateRecoveryRollbackState(MiniTakeDispositionJournal journal)
    {
        foreach (MiniTakeDispositionJournalEntry item in journal.Entries)
        {
            bool sourceExists = _fileSystem.FileExists(item.Source);
            bool destinationExists = _fileSystem.FileExists(item.Destination);
            if (sourceExists == destinationExists)
                return false;
            string path = sourceExists ? item.Source : item.Destination;
            if (!IsExpectedRegularFile(path, item))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Turns the validation exceptions into false and logs them, so callers can choose quarantine
    /// or rejection without a try block.
    /// </summary>
    private bool IsExpectedRegularFile(string path,
        MiniTakeDispositionJournalEntry item)
    {
        try
        {
            ValidateArtifactIdentity(path, item);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or NotSupportedException)
        {
            DiagnosticsLogger.Error(nameof(MiniTakeArtifactDisposition), ex);
            return false;
        }
    }

    private void ValidateArtifactIdentity(string path, MiniTakeDispositionJournalEntry item)
    {
        ValidateRegularFile(path);
        // For example, an entry recorded as 1048576 bytes fails if the file now has that length
        // but a different write time.
        if (_fileSystem.GetLength(path) != item.ExpectedLength ||
            _fileSystem.GetLastWriteUtcTicks(path) != item.ExpectedLastWriteUtcTicks)
            throw new IOException("Published artifact identity changed during disposition.");
    }

    private void ValidateRegularFile(string path)
    {
        // Both checks are needed because the abstraction's FileExists alone is not shown to
        // exclude directories. FileNotFoundException is an IOException, so in MoveAndCommit it
        // leads to rollback.
        if (!_fileSystem.FileExists(path) || _fileSystem.DirectoryExists(path))
            throw new FileNotFoundException("Published artifact is unavailable.");
        FileAttributes attributes = _fileSystem.GetAttributes(path);
        // Rejects symbolic links and junctions, so a move acts on the file itself and not on a
        // link target.
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidDataException("Published artifact is not a regular file.");
    }

    private void EnsureDirectory(string path)
    {
        if (!_fileSystem.DirectoryExists(path))
            throw new DirectoryNotFoundException("Disposition directory is unavailable.");
        // A reparse-point directory could redirect moves and journal writes to another location,
        // so it is refused.
        if ((_fileSystem.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Disposition directory cannot be a reparse point.");
    }

    private static string BuildDestination(string rejectedDirectory, string source,
        string videoStem, string suffix)
    {
        // With video "take.mp4" (stem "take") and suffix "-002": "take.mp4" becomes
        // "take-002.mp4", "take.L.wav" becomes "take-002.L.wav", and "room.wav" becomes
        // "room-002.wav". With an empty suffix, every name is unchanged.
        string fileName = Path.GetFileName(source);
        string renamed = fileName.StartsWith(videoStem + ".", PathComparison)
            ? videoStem + suffix + fileName[videoStem.Length..]
            : Path.GetFileNameWithoutExtension(fileName) + suffix + Path.GetExtension(fileName);
        return Path.GetFullPath(Path.Combine(rejectedDirectory, renamed));
    }

    /// <summary>
    /// Writing and reading both use JournalJsonOptions, so every journal is produced and parsed
    /// with one configuration.
    /// </summary>
    private static string Serialize(MiniTakeDispositionJournal journal)
        => JsonSerializer.Serialize(journal, JournalJsonOptions);

    private static bool PathEquals(string? left, string? right)
        => string.Equals(left, right, PathComparison);

    /// <summary>
    /// Windows paths are compared case-insensitively and all other platforms ordinally. The prefix
    /// test in BuildDestination follows the same rule.
    /// </summary>
    private static StringComparison PathComparison
        => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// Journals are written as single-line compact JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JournalJsonOptions = new()
    {
        WriteIndented = false,
    };
}
