/*
 * Keeps a journal on disk for native save operations, one JSON record per operation in a file
 * named from its GUID, and moves each record through a state machine. The main path is Prepared,
 * Installed, Outboxed, GraphReady, Publishing or AckPending, then Completed, with side exits to
 * FormatRejected, Blocked, Superseded, Resolved and Aborted. Each transition takes the shared
 * lock, loads the current record, checks the states it may leave from, writes the new record back
 * through ProjectSyncAtomicFile.Write and returns it. Repeating a transition that has already been
 * applied usually returns the stored record unchanged. Recover completes or aborts Prepared
 * records after a restart, and TryCollectReferences gathers the artifact ids and paths still
 * referenced by journal files.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

/// <summary>
/// Owns one bounded save operation per file. A prepared entry must be backed
/// by an immutable artifact, and installed publication is separately durable.
/// </summary>
internal sealed class ProjectSyncNativeSaveJournal
{
    /// <summary>
    /// The same serializer options are used for every read and write, so records written by one
    /// method load in every other method.
    /// </summary>
    private readonly JsonSerializerOptions _json = ProjectSyncAtomicFile.CreateJsonOptions();
    /// <summary>
    /// Absolute journal directory. It holds GUID-named ".save.json" records, temporary files that
    /// start with '.' and end in ".tmp", and ".legacy-v1" files set aside by Snapshot.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// The C# lock is reentrant on one thread, so Recover and TryCollectReferences can call Load
    /// and ConfirmInstalled while they already hold it.
    /// </summary>
    private readonly object _sync = new();

    internal ProjectSyncNativeSaveJournal(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Resolving the root once keeps every path built by OwnedPath absolute, even if the
        // working directory changes later.
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
        // This runs after CreateDirectory, so a root that already existed is checked as well. A
        // root that is a link or junction is refused.
        if ((File.GetAttributes(_root) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Save journal root cannot be a reparse point.");
    }
    /// <summary>
    /// Optional hook. When it is null, fault points are skipped.
    /// </summary>
    internal IProjectSyncSaveFaultInjector? SaveFaults { get; init; }

    /// <summary>
    /// Records a save before the staged file replaces the native file. It captures the staging
    /// file's identity now, so ConfirmInstalled and Recover can later tell whether that file really
    /// reached the canonical path. It also stores the immutable artifact's SHA-256 and length. Only
    /// one journal may exist per operation id.
    /// </summary>
    internal ProjectSyncNativeSaveRecord Prepare(
        ProjectSyncDurableSaveCapture capture,
        CommittedProjectArtifact artifact,
        string stagingPath,
        IReadOnlyDictionary<string, string>? opaqueMediaTypes = null)
    {
        lock (_sync)
        {
            ArgumentNullException.ThrowIfNull(capture);
            ArgumentNullException.ThrowIfNull(artifact);
            ArgumentException.ThrowIfNullOrWhiteSpace(stagingPath);
            // OwnedPath throws for Guid.Empty, so an empty id never reaches the disk.
            string path = OwnedPath(capture.OperationId);
            if (File.Exists(path))
                throw new InvalidDataException("Save operation already has a prepared journal.");
            var record = new ProjectSyncNativeSaveRecord(
                capture.OperationId,
                capture.CanonicalPath,
                ProjectSyncNativeFileIdentity.Read(stagingPath),
                artifact,
                capture.Link,
                capture.SaveOrder,
                ProjectSyncNativeSaveState.Prepared,
                opaqueMediaTypes,
                nativeFingerprint: Fingerprint(artifact.ImmutablePath));
            // The fault point is reached before the write, so an injected failure here leaves no
            // journal file behind.
            SaveFaults?.Reach(ProjectSyncSaveFaultPoint.JournalPrepareWrite, path);
            ProjectSyncAtomicFile.Write(path, record, _json);
            return record;
        }
    }

    /// <summary>
    /// Journals a file that is already installed at link.LocalPath. The record starts directly in
    /// Outboxed and skips Prepared and Installed. The installed bytes must equal the immutable
    /// artifact's fingerprint.
    /// </summary>
    internal ProjectSyncNativeSaveRecord RecordExistingSaved(
        Guid operationId,
        ProjectSyncCloudLink link,
        CommittedProjectArtifact artifact,
        IReadOnlyDictionary<string, string> opaqueMediaTypes,
        ProjectSyncJournalSaveOrder? saveOrder = null)
    {
        lock (_sync)
        {
            ArgumentNullException.ThrowIfNull(link);
            ArgumentNullException.ThrowIfNull(artifact);
            string path = OwnedPath(operationId);
            if (File.Exists(path))
                throw new InvalidDataException("Save operation already has a journal.");
            var fingerprint = Fingerprint(artifact.ImmutablePath);
            // The stream stays open with FileShare.Read until the method returns. Other writers
            // are shut out while the file is hashed, its identity is read and the record is
            // written.
            using var file = new FileStream(link.LocalPath,
                FileMode.Open, FileAccess.Read, FileShare.Read);
            string actual = Convert.ToHexStringLower(SHA256.HashData(file));
            // Length and hash must both match. A file of the same length with one changed byte
            // still fails on the hash.
            if (file.Length != fingerprint.Length ||
                !string.Equals(actual, fingerprint.Sha256, StringComparison.Ordinal))
                throw new InvalidDataException("Installed native file changed after its immutable snapshot.");
            var record = new ProjectSyncNativeSaveRecord(
                operationId, link.LocalPath,
                ProjectSyncNativeFileIdentity.Read(link.LocalPath), artifact,
                link, saveOrder, ProjectSyncNativeSaveState.Outboxed,
                opaqueMediaTypes, nativeFingerprint: fingerprint);
            ProjectSyncAtomicFile.Write(path, record, _json);
            return record;
        }
    }

    /// <summary>
    /// Returns the record unchanged when it is already Installed or Outboxed, so a repeat call is
    /// harmless. A Prepared save becomes Installed only when the file now at the canonical path
    /// matches the recorded staging identity.
    /// </summary>
    internal ProjectSyncNativeSaveRecord ConfirmInstalled(Guid operationId)
    {
        lock (_sync)
        {
            var current = Load(operationId);
            if (current.State is ProjectSyncNativeSaveState.Installed
                or ProjectSyncNativeSaveState.Outboxed)
                return current;
            if (current.State != ProjectSyncNativeSaveState.Prepared)
                throw new InvalidDataException("Only a prepared save can become installed.");
            if (!ProjectSyncNativeFileIdentity.Matches(
                current.CanonicalPath, current.StagingIdentity))
                throw new InvalidDataException(
                    "Native replacement did not install the prepared staging file.");
            var installed = current.WithState(ProjectSyncNativeSaveState.Installed);
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), installed, _json);
            return installed;
        }
    }

    /// <summary>
    /// Every state from Outboxed onward is returned unchanged, so late or repeated calls do
    /// nothing. Prepared, Aborted, FormatRejected and Resolved throw, and only Installed moves
    /// forward.
    /// </summary>
    internal ProjectSyncNativeSaveRecord MarkOutboxed(Guid operationId)
    {
        lock (_sync)
        {
            var current = Load(operationId);
            if (current.State == ProjectSyncNativeSaveState.Outboxed ||
                current.State is ProjectSyncNativeSaveState.GraphReady
                    or ProjectSyncNativeSaveState.Publishing
                    or ProjectSyncNativeSaveState.AckPending
                    or ProjectSyncNativeSaveState.ConflictRetained
                    or ProjectSyncNativeSaveState.Completed
                    or ProjectSyncNativeSaveState.Blocked
                    or ProjectSyncNativeSaveState.Superseded)
                return current;
            if (current.State != ProjectSyncNativeSaveState.Installed)
                throw new InvalidDataException("Only an installed save can enter the durable outbox.");
            var outboxed = current.WithState(ProjectSyncNativeSaveState.Outboxed);
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), outboxed, _json);
            return outboxed;
        }
    }

    /// <summary>
    /// Stores the graph checkpoint. A repeat is accepted only with the same root hash; a different
    /// root throws. When no delta is passed, one is planned from the graph with a null base.
    /// </summary>
    internal ProjectSyncNativeSaveRecord MarkGraphReady(
        Guid operationId,
        ProjectSyncGraphArtifact graph,
        ProjectSyncGraphDeltaPlan? delta = null)
    {
        lock (_sync)
        {
            var current = Load(operationId);
            if (current.State == ProjectSyncNativeSaveState.GraphReady)
            {
                if (current.Graph?.RootSha256 != graph.RootSha256)
                    throw new InvalidDataException("Save graph checkpoint cannot be replaced.");
                return current;
            }

            if (current.State != ProjectSyncNativeSaveState.Outboxed)
                throw new InvalidDataException("Only an outboxed save can become graph-ready.");
            var ready = current.WithGraph(graph,
                delta ?? ProjectSyncGraphDeltaPlanner.Create(graph, null));
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), ready, _json);
            return ready;
        }
    }

    /// <summary>
    /// A repeat with the same code returns the stored record. A different code on an already
    /// rejected record throws, because the state is no longer Outboxed. Only an Outboxed record
    /// without a graph can be rejected.
    /// </summary>
    internal ProjectSyncNativeSaveRecord MarkFormatRejected(Guid operationId, string code)
    {
        lock (_sync)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(code);
            var current = Load(operationId);
            if (current.State == ProjectSyncNativeSaveState.FormatRejected &&
                current.BlockedCode == code)
                return current;
            if (current.State != ProjectSyncNativeSaveState.Outboxed || current.Graph is not null)
                throw new InvalidDataException("Only an unprepared outboxed save can be format-rejected.");
            var rejected = current.WithFormatRejected(code);
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), rejected, _json);
            return rejected;
        }
    }

    /// <summary>
    /// Both journals are loaded before anything else, so a missing successor journal throws even on
    /// a repeated call. The successor must be Outboxed or GraphReady and have the same actor,
    /// project, replica, binding epoch and canonical path. Its staged file must also still be the
    /// one on disk.
    /// </summary>
    internal ProjectSyncNativeSaveRecord MarkSuperseded(Guid operationId, Guid successorId)
    {
        lock (_sync)
        {
            var current = Load(operationId);
            var successor = Load(successorId);
            if (current.State == ProjectSyncNativeSaveState.Superseded &&
                current.SupersededBy == successorId)
                return current;
            // The pattern combinators "and not" bind tighter than "||", so each "is not X and not
            // Y" clause is one condition within the chain of ors.
            if (current.State is not ProjectSyncNativeSaveState.Outboxed
                    and not ProjectSyncNativeSaveState.FormatRejected ||
                successor.State is not ProjectSyncNativeSaveState.Outboxed
                    and not ProjectSyncNativeSaveState.GraphReady ||
                current.Link.Actor != successor.Link.Actor ||
                current.Link.ProjectId != successor.Link.ProjectId ||
                current.Link.ReplicaId != successor.Link.ReplicaId ||
                current.Link.BindingEpoch != successor.Link.BindingEpoch ||
                !string.Equals(current.CanonicalPath, successor.CanonicalPath,
                    ProjectSyncPersistenceValidation.PathComparison()) ||
                !ProjectSyncNativeFileIdentity.Matches(
                    successor.CanonicalPath, successor.StagingIdentity))
            {
                throw new InvalidDataException(
                    "A saved operation needs a current installed successor proof.");
            }
            var resolved = current.WithSupersededBy(successorId);
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), resolved, _json);
            return resolved;
        }
    }

    /// <summary>
    /// A Completed record accepts only the same proof again; a different proof throws. Otherwise
    /// the record must be GraphReady, Publishing, AckPending or ConflictRetained, and its graph
    /// root must equal the proof's root. Blocked records are refused.
    /// </summary>
    internal ProjectSyncNativeSaveRecord MarkAcknowledged(
        Guid operationId,
        ProjectSyncCloudAckProof proof)
    {
        lock (_sync)
        {
            ArgumentNullException.ThrowIfNull(proof);
            var current = Load(operationId);
            if (current.State == ProjectSyncNativeSaveState.Completed)
            {
                if (current.Ack != proof)
                    throw new InvalidDataException("Acknowledged save proof cannot be replaced.");
                return current;
            }

            if (current.State is not ProjectSyncNativeSaveState.GraphReady
                                 and not ProjectSyncNativeSaveState.Publishing
                                 and not ProjectSyncNativeSaveState.AckPending
                                 and not ProjectSyncNativeSaveState.ConflictRetained ||
                current.Graph?.RootSha256 != proof.RootSha256)
                throw new InvalidDataException("Cloud ACK does not match the saved graph.");
            var completed = current.WithAck(proof);
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), completed, _json);
            return completed;
        }
    }

    /// <summary>
    /// Stores or updates the cloud publication and sets the state to Publishing or AckPending.
    /// </summary>
    internal ProjectSyncNativeSaveRecord SavePublication(
        Guid operationId,
        ProjectSyncCloudPublication publication,
        ProjectSyncNativeSaveState state)
    {
        lock (_sync)
        {
            ArgumentNullException.ThrowIfNull(publication);
            if (state is not ProjectSyncNativeSaveState.Publishing
                    and not ProjectSyncNativeSaveState.AckPending)
                throw new ArgumentOutOfRangeException(nameof(state));
            var current = Load(operationId);
            // The record must be publishable, or ConflictRetained.
            if (!current.IsPublishable &&
                current.State != ProjectSyncNativeSaveState.ConflictRetained)
                throw new InvalidDataException("Only a graph-ready save can publish.");
            // Once a publication is stored, its prepare, candidate, commit and ack operation ids
            // and its base revision are fixed. Fields outside these five may still change on later
            // calls.
            var existing = current.Publication;
            if (existing is not null && (
                existing.PrepareOperationId != publication.PrepareOperationId ||
                existing.CandidateId != publication.CandidateId ||
                existing.CommitOperationId != publication.CommitOperationId ||
                existing.AckOperationId != publication.AckOperationId ||
                existing.BaseRevisionId != publication.BaseRevisionId))
                throw new InvalidDataException("A durable publication identity cannot be replaced.");
            var updated = current.WithPublication(publication, state);
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), updated, _json);
            return updated;
        }
    }

    /// <summary>
    /// Blocks a publishable save with a reason code. Unlike most transitions, it has no check for a
    /// repeated call with the same code.
    /// </summary>
    internal ProjectSyncNativeSaveRecord MarkBlocked(Guid operationId, string code)
    {
        lock (_sync)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(code);
            var current = Load(operationId);
            if (!current.IsPublishable)
                throw new InvalidDataException("Only a publishable save can be blocked.");
            var blocked = current.WithBlocked(code);
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), blocked, _json);
            return blocked;
        }
    }

    /// <summary>
    /// Only a Blocked record changes. With a publication it returns to Publishing, even if it was
    /// AckPending before; without one it returns to GraphReady.
    /// </summary>
    internal ProjectSyncNativeSaveRecord Unblock(Guid operationId)
    {
        lock (_sync)
        {
            var current = Load(operationId);
            if (current.State != ProjectSyncNativeSaveState.Blocked)
                return current;
            ProjectSyncNativeSaveRecord resumed = current.Publication is { } publication
                ? current.WithPublication(publication, ProjectSyncNativeSaveState.Publishing)
                : current.WithState(ProjectSyncNativeSaveState.GraphReady);
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), resumed, _json);
            return resumed;
        }
    }

    /// <summary>
    /// Replaces a save that reached the graph stage but has no publication outcome. The successor
    /// must be a different operation with the same binding and path, and its staged file must still
    /// be on disk.
    /// </summary>
    internal ProjectSyncNativeSaveRecord SupersedeUnpublished(Guid operationId, Guid successorId)
    {
        lock (_sync)
        {
            var current = Load(operationId);
            var successor = Load(successorId);
            if (current.State == ProjectSyncNativeSaveState.Superseded &&
                current.SupersededBy == successorId)
                return current;
            if (current.State is not ProjectSyncNativeSaveState.GraphReady
                    and not ProjectSyncNativeSaveState.Publishing
                    and not ProjectSyncNativeSaveState.Blocked ||
                current.Publication?.Outcome is not null ||
                successor.State is not ProjectSyncNativeSaveState.Outboxed
                    and not ProjectSyncNativeSaveState.GraphReady ||
                !current.Link.SameBinding(successor.Link) ||
                !string.Equals(current.CanonicalPath, successor.CanonicalPath,
                    ProjectSyncPersistenceValidation.PathComparison()) ||
                successor.OperationId == current.OperationId ||
                !ProjectSyncNativeFileIdentity.Matches(
                    successor.CanonicalPath, successor.StagingIdentity))
                throw new InvalidDataException(
                    "Only an uncommitted save can be superseded by a later saved version.");
            var superseded = current.WithSupersededBy(successorId);
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), superseded, _json);
            return superseded;
        }
    }

    /// <summary>
    /// Removing a publication is a no-op when none is stored. Otherwise it is allowed only while
    /// there is no outcome and the state is Publishing or Blocked.
    /// </summary>
    internal ProjectSyncNativeSaveRecord ResetPublication(Guid operationId)
    {
        lock (_sync)
        {
            var current = Load(operationId);
            if (current.Publication is null)
                return current;
            if (current.Publication.Outcome is not null ||
                current.State is not ProjectSyncNativeSaveState.Publishing
                    and not ProjectSyncNativeSaveState.Blocked)
                throw new InvalidDataException("A committed publication cannot be reset.");
            var reset = current.WithoutPublication();
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), reset, _json);
            return reset;
        }
    }

    /// <summary>
    /// Retires any save that started but was not acknowledged, from Outboxed up to
    /// ConflictRetained. A repeat returns the stored record.
    /// </summary>
    internal ProjectSyncNativeSaveRecord MarkResolved(Guid operationId)
    {
        lock (_sync)
        {
            var current = Load(operationId);
            if (current.State == ProjectSyncNativeSaveState.Resolved)
                return current;
            if (current.State is not ProjectSyncNativeSaveState.Outboxed
                    and not ProjectSyncNativeSaveState.FormatRejected
                    and not ProjectSyncNativeSaveState.GraphReady
                    and not ProjectSyncNativeSaveState.Publishing
                    and not ProjectSyncNativeSaveState.AckPending
                    and not ProjectSyncNativeSaveState.ConflictRetained)
                throw new InvalidDataException(
                    "Only an unacknowledged save can be resolved away.");
            var resolved = current.WithState(ProjectSyncNativeSaveState.Resolved);
            ProjectSyncAtomicFile.Write(OwnedPath(operationId), resolved, _json);
            return resolved;
        }
    }

    /// <summary>
    /// Returns true when no native file from this operation is installed: there is no journal, the
    /// record is already Aborted, or the record is Prepared and the staged file is not at the
    /// canonical path. In that last case Aborted is written first. It returns false for an
    /// installed Prepared save and for every later state.
    /// </summary>
    internal bool AbortIfUninstalled(Guid operationId)
    {
        lock (_sync)
        {
            string path = OwnedPath(operationId);
            if (!File.Exists(path))
                return true;
            var current = Load(operationId);
            if (current.State == ProjectSyncNativeSaveState.Aborted)
                return true;
            if (current.State != ProjectSyncNativeSaveState.Prepared ||
                ProjectSyncNativeFileIdentity.Matches(
                    current.CanonicalPath, current.StagingIdentity))
                return false;
            var aborted = current.WithState(ProjectSyncNativeSaveState.Aborted);
            ProjectSyncAtomicFile.Write(path, aborted, _json);
            return true;
        }
    }

    /// <summary>
    /// Reads all records through Snapshot, which also sets aside records that cannot be parsed.
    /// Each Prepared record then becomes Installed or Aborted depending on what is on disk. A
    /// record whose step fails is logged and left out of the result.
    /// </summary>
    internal IReadOnlyList<ProjectSyncNativeSaveRecord> Recover()
    {
        lock (_sync)
        {
            var result = new List<ProjectSyncNativeSaveRecord>();
            foreach (var snapshot in Snapshot())
            {
                var record = snapshot;
                string path = OwnedPath(record.OperationId);
                try
                {
                    if (record.State == ProjectSyncNativeSaveState.Prepared)
                    {
                        // ConfirmInstalled checks the identity again under the same reentrant lock
                        // and writes Installed itself. WithState only builds a new record, so
                        // Aborted is written explicitly.
                        record = ProjectSyncNativeFileIdentity.Matches(
                            record.CanonicalPath, record.StagingIdentity)
                            ? ConfirmInstalled(record.OperationId)
                            : record.WithState(ProjectSyncNativeSaveState.Aborted);
                        if (record.State == ProjectSyncNativeSaveState.Aborted)
                            ProjectSyncAtomicFile.Write(path, record, _json);
                    }
                }
                catch (Exception error) when (error is IOException or
                    UnauthorizedAccessException or InvalidDataException or
                    System.ComponentModel.Win32Exception)
                {
                    ProjectSyncDiagnostics.Warn(nameof(ProjectSyncNativeSaveJournal),
                        "recovery_record_failed", record: record, error: error,
                        component: "recover", state: "kept_prepared");
                    // The continue skips result.Add, so a failed record is missing from the
                    // returned list, not returned still Prepared.
                    continue;
                }
                // The pattern "or" binds tighter than "&&", so the warning fires for an Installed
                // or Outboxed record whose artifact file is gone. The record is still returned.
                if (record.State is ProjectSyncNativeSaveState.Installed
                        or ProjectSyncNativeSaveState.Outboxed &&
                    !File.Exists(record.Artifact.ImmutablePath))
                    ProjectSyncDiagnostics.Warn(nameof(ProjectSyncNativeSaveJournal),
                        "recovery_artifact_missing", record: record,
                        component: "recover", state: "save_not_publishable");
                result.Add(record);
            }
            return result;
        }
    }

    /// <summary>
    /// Gathers every artifact id and canonical path that any journal file mentions. On failure it
    /// returns false, and the out collections may hold partial results.
    /// </summary>
    internal bool TryCollectReferences(
        out HashSet<string> artifactIds,
        out List<string> canonicalPaths)
    {
        artifactIds = new HashSet<string>(StringComparer.Ordinal);
        canonicalPaths = new List<string>();
        lock (_sync)
        {
            try
            {
                foreach (string path in Directory.GetFiles(_root, "*", SearchOption.TopDirectoryOnly))
                {
                    string name = Path.GetFileName(path);
                    // Skips temporary files such as ".abc.tmp".
                    if (name.StartsWith('.') && name.EndsWith(".tmp", StringComparison.Ordinal))
                        continue;
                    // Typed records are loaded through Load. Any other file, such as
                    // "x.save.json.legacy-v1", does not end in ".save.json" and is scanned as
                    // generic JSON.
                    if (name.EndsWith(".save.json", StringComparison.Ordinal) &&
                        Guid.TryParseExact(name[..^".save.json".Length], "N", out var operationId))
                    {
                        var record = Load(operationId);
                        artifactIds.Add(record.Artifact.ArtifactId);
                        canonicalPaths.Add(record.CanonicalPath);
                        continue;
                    }
                    // A file that is not JSON throws JsonException, and the whole collection then
                    // returns false.
                    using var document = JsonDocument.Parse(File.ReadAllBytes(path));
                    CollectReferences(document.RootElement, artifactIds, canonicalPaths);
                }
                return true;
            }
            catch (Exception error) when (error is IOException or
                UnauthorizedAccessException or InvalidDataException or JsonException)
            {
                ProjectSyncDiagnostics.Warn(nameof(ProjectSyncNativeSaveJournal),
                    "orphan_cleanup_skipped", component: "recover",
                    state: "journal_unreadable", error: error);
                return false;
            }
        }
    }

    /// <summary>
    /// Walks the JSON tree recursively. Property names match in any letter case, and only string
    /// values are collected. A non-string "artifactId" or "canonicalPath" property is descended
    /// into instead.
    /// </summary>
    private static void CollectReferences(
        JsonElement element,
        HashSet<string> artifactIds,
        List<string> canonicalPaths)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
                CollectReferences(child, artifactIds, canonicalPaths);
            return;
        }
        if (element.ValueKind != JsonValueKind.Object)
            return;
        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.String &&
                property.Name.Equals("artifactId", StringComparison.OrdinalIgnoreCase))
                artifactIds.Add(property.Value.GetString()!);
            else if (property.Value.ValueKind == JsonValueKind.String &&
                     property.Name.Equals("canonicalPath", StringComparison.OrdinalIgnoreCase))
                canonicalPaths.Add(property.Value.GetString()!);
            else
                CollectReferences(property.Value, artifactIds, canonicalPaths);
        }
    }

    /// <summary>
    /// Loads every record. Sorting the file names ordinally gives a stable order by the id's hex
    /// text. A file name that is not a valid "N" GUID throws for the whole snapshot.
    /// </summary>
    internal IReadOnlyList<ProjectSyncNativeSaveRecord> Snapshot()
    {
        lock (_sync)
        {
            string[] files = Directory.GetFiles(_root, "*.save.json", SearchOption.TopDirectoryOnly);
            Array.Sort(files, StringComparer.Ordinal);
            var result = new List<ProjectSyncNativeSaveRecord>(files.Length);
            foreach (string path in files)
            {
                string name = Path.GetFileName(path);
                if (!Guid.TryParseExact(name[..^".save.json".Length], "N", out var operationId))
                    throw new InvalidDataException("Save journal path has an invalid operation identity.");
                try { result.Add(Load(operationId)); }
                catch (JsonException)
                {
                    string legacy = path + ".legacy-v1";
                    if (!File.Exists(legacy))
                        File.Move(path, legacy);
                    DiagnosticsLogger.Warn(nameof(ProjectSyncNativeSaveJournal),
                        $"Legacy save journal {operationId:N} set aside for migration.");
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Refuses a record whose stored id differs from the id in its file name, for example a file
    /// that was copied or renamed.
    /// </summary>
    internal ProjectSyncNativeSaveRecord Load(Guid operationId)
    {
        lock (_sync)
        {
            var record = ProjectSyncAtomicFile.Read<ProjectSyncNativeSaveRecord>(
                OwnedPath(operationId), _json);
            if (record.OperationId != operationId)
                throw new InvalidDataException("Save journal operation identity does not match its path.");
            return record;
        }
    }

    /// <summary>
    /// Hashes the whole file. The length comes from the same open stream, so hash and length
    /// describe the same handle.
    /// </summary>
    private static ProjectSyncFileFingerprint Fingerprint(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        string sha256 = Convert.ToHexStringLower(SHA256.HashData(file));
        return new ProjectSyncFileFingerprint(sha256, file.Length);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each operation maps to exactly one
    /// "&lt;32 hex&gt;.save.json" file in the root.
    /// </summary>
    private string OwnedPath(Guid operationId)
    {
        if (operationId == Guid.Empty)
            throw new ArgumentException("Save operation identity cannot be empty.", nameof(operationId));
        return Path.Combine(_root, operationId.ToString("N") + ".save.json");
    }
}
