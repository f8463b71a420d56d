namespace CallaVia.Studio.Services.ProjectSync.Integration;

using System.Text.Json.Serialization;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Workspace;

/// <summary>
/// Exact durable intent for one native save.  "Saving" is never a
/// confirmed-revision state; only a later cloud acknowledgement proof resolves
/// that binding.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ProjectSyncNativeSaveRecord
{
    /// <summary>
    /// Schema-1 journals have no declared media map.  Their value is consumed
    /// only by remote latest restore and is never an inference for a locally
    /// created file.
    /// </summary>
    [JsonConstructor]
    public ProjectSyncNativeSaveRecord(
        Guid operationId,
        string canonicalPath,
        string stagingIdentity,
        CommittedProjectArtifact artifact,
        ProjectSyncCloudLink link,
        ProjectSyncJournalSaveOrder saveOrder,
        ProjectSyncNativeSaveState state,
        IReadOnlyDictionary<string, string>? opaqueMediaTypes = null,
        ProjectSyncGraphArtifact? graph = null,
        Guid? supersededBy = null,
        ProjectSyncCloudAckProof? ack = null,
        ProjectSyncGraphDeltaPlan? delta = null,
        ProjectSyncCloudPublication? publication = null,
        string? blockedCode = null,
        ProjectSyncFileFingerprint? nativeFingerprint = null)
    {
        // An empty GUID would match every save that lacks an id, so it is rejected before any
        // state checks.
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException(
                "Save operation identity cannot be empty.",
                nameof(operationId));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(
            canonicalPath,
            nameof(canonicalPath));
        ArgumentException.ThrowIfNullOrWhiteSpace(
            stagingIdentity,
            nameof(stagingIdentity));
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(link);
        // This stops cast or deserialized numbers outside the enum. Without it, an unknown state
        // would pass every check below.
        if (!Enum.IsDefined(state))
        {
            throw new ArgumentOutOfRangeException(nameof(state));
        }
        // These four states each follow the graph checkpoint. A record in any of them with no
        // graph could not be replayed, so it is rejected when built or loaded.
        if (state is ProjectSyncNativeSaveState.GraphReady
            or ProjectSyncNativeSaveState.SessionPrepared
            or ProjectSyncNativeSaveState.CommitPrepared
            or ProjectSyncNativeSaveState.Publishing)
        {
            if (graph is null)
            {
                throw new InvalidDataException(
                    "A graph-ready save requires a durable graph checkpoint.");
            }
        }
        // The `or` belongs to the pattern, so this reads as (CommitPrepared or Publishing) and no
        // publication. GraphReady and SessionPrepared may still lack a publication.
        if (state is ProjectSyncNativeSaveState.CommitPrepared
            or ProjectSyncNativeSaveState.Publishing
            && publication is null)
        {
            throw new InvalidDataException(
                "A publishing save requires its durable publication checkpoint.");
        }
        // Only a publication whose outcome is exactly "conflict_retained" is accepted. A null
        // publication fails because its outcome compares as null.
        if (state == ProjectSyncNativeSaveState.ConflictRetained
            && publication?.Outcome != "conflict_retained")
        {
            throw new InvalidDataException(
                "A retained conflict requires a conflict commit outcome.");
        }
        if ((state is ProjectSyncNativeSaveState.FormatRejected
            or ProjectSyncNativeSaveState.Blocked)
            && string.IsNullOrWhiteSpace(blockedCode))
        {
            throw new InvalidDataException(
                "A rejected or blocked save requires its problem code.");
        }
        // A save cannot replace itself. A null successor or its own id would leave Superseded with
        // nothing to follow.
        if (state == ProjectSyncNativeSaveState.Superseded
            && (supersededBy == operationId || supersededBy is null))
        {
            throw new InvalidDataException(
                "A superseded save requires a distinct successor.");
        }
        if (state == ProjectSyncNativeSaveState.Completed
            && ack is null)
        {
            throw new InvalidDataException(
                "A completed save requires an acknowledged revision.");
        }

        // The path is normalized before it is compared with the link, so two spellings of the same
        // file still bind. A mismatch fails the whole record instead of tying this save to another
        // project's cloud link.
        CanonicalPath = ProjectSyncPersistenceValidation.NormalizeLocalPath(
            canonicalPath);
        if (!string.Equals(
            CanonicalPath,
            link.LocalPath,
            ProjectSyncPersistenceValidation.PathComparison()))
        {
            throw new InvalidDataException(
                "Save journal binding does not match its native path.");
        }
        OperationId = operationId;
        StagingIdentity = stagingIdentity;
        Artifact = artifact;
        Link = link;
        SaveOrder = saveOrder;
        State = state;
        // The map is copied with ordinal keys, so later changes to the caller's dictionary cannot
        // reach the record, and lookups are case-sensitive whatever comparer the source used.
        OpaqueMediaTypes = opaqueMediaTypes is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(
                opaqueMediaTypes,
                StringComparer.Ordinal);
        Graph = graph;
        Delta = delta;
        SupersededBy = supersededBy;
        Ack = ack;
        Publication = publication;
        // The code is kept only for FormatRejected and Blocked. Any other target state drops it,
        // so moving out of Blocked clears a stale problem code on its own.
        BlockedCode = state is ProjectSyncNativeSaveState.FormatRejected
            or ProjectSyncNativeSaveState.Blocked
            ? blockedCode : null;
        NativeFingerprint = nativeFingerprint;
    }

    /// <summary>Client-generated save operation identity.</summary>
    public Guid OperationId { get; }

    public string CanonicalPath { get; }

    /// <summary>Identity owned by native project staging, never a user label.</summary>
    public string StagingIdentity { get; }

    public CommittedProjectArtifact Artifact { get; }
    public ProjectSyncCloudLink Link { get; }

    /// <summary>
    /// Monotonic successful-save sequence from which the contiguous,
    /// submitted-save uploaded-state floor is derived.
    /// </summary>
    public ProjectSyncJournalSaveOrder SaveOrder { get; }

    public ProjectSyncNativeSaveState State { get; }

    /// <summary>
    /// Embedded and closed-webroot content types used for every PUT.  The map
    /// is authority for this save and is never inferred during replay.
    /// </summary>
    public IReadOnlyDictionary<string, string> OpaqueMediaTypes { get; }

    /// <summary>
    /// Versioned authoritative-empty or deterministic same-document diagnostic
    /// dependency snapshot.  Absent from schema-1.
    /// </summary>
    public ProjectSyncGraphArtifact? Graph { get; }

    /// <summary>
    /// Immutable gate and section set derived from the last proven ancestor and
    /// exact target.  Absent from schema-1.
    /// </summary>
    public ProjectSyncGraphDeltaPlan? Delta { get; }

    /// <summary>Immutable newer operation that deterministically replaced this one.</summary>
    public Guid? SupersededBy { get; }

    /// <summary>Server-finalized revision proof.  Only watcher state consumes it.</summary>
    public ProjectSyncCloudAckProof? Ack { get; }

    /// <summary>
    /// Preacquired nonterminal cloud object.  Its absence on Publishing forces
    /// a create-only reverify and cannot be repaired by a lexical blob scan.
    /// </summary>
    public ProjectSyncCloudPublication? Publication { get; }

    public string? BlockedCode { get; }

    /// <summary>
    /// Safe-to-complete content boundary observed when the save was first
    /// prepared.  Later publication checkpoints never change this identity.
    /// Media-availability transitions do not stale it; native bytes, path,
    /// identity, volume, state, storage-lease, or controller topology changes
    /// do.  Null is schema-1 compatibility only.
    /// </summary>
    public ProjectSyncFileFingerprint? NativeFingerprint { get; }

    /// <summary>
    /// Blocked counts as publishable, so a blocked save can retry publishing without first going
    /// back to GraphReady.
    /// </summary>
    [JsonIgnore]
    internal bool IsPublishable =>
        State is ProjectSyncNativeSaveState.GraphReady
        or ProjectSyncNativeSaveState.Publishing
        or ProjectSyncNativeSaveState.Blocked;

    /// <summary>
    /// This changes the state only, so the constructor checks whether the kept data still fits it.
    /// For example, moving to Publishing with no publication throws.
    /// </summary>
    internal ProjectSyncNativeSaveRecord WithState(
        ProjectSyncNativeSaveState state) =>
        new(
            OperationId, CanonicalPath, StagingIdentity, Artifact, Link,
            SaveOrder, state, OpaqueMediaTypes, Graph, SupersededBy, Ack, Delta,
            Publication, BlockedCode, NativeFingerprint);

    /// <summary>
    /// A new graph starts a fresh attempt. The successor, ack, publication and problem code are
    /// cleared, and the state goes back to GraphReady.
    /// </summary>
    internal ProjectSyncNativeSaveRecord WithGraph(
        ProjectSyncGraphArtifact graph,
        ProjectSyncGraphDeltaPlan delta)
    {
        ArgumentNullException.ThrowIfNull(graph);
        return new(
            OperationId, CanonicalPath, StagingIdentity, Artifact, Link,
            SaveOrder, ProjectSyncNativeSaveState.GraphReady,
            OpaqueMediaTypes, graph, null, null, delta, null, null, NativeFingerprint);
    }

    /// <summary>
    /// The caller's state is kept as given. Blocked or FormatRejected still needs a non-blank code
    /// here, or the constructor throws.
    /// </summary>
    internal ProjectSyncNativeSaveRecord WithPublication(
        ProjectSyncCloudPublication publication,
        ProjectSyncNativeSaveState state,
        string? blockedCode = null)
    {
        ArgumentNullException.ThrowIfNull(publication);
        return new(
            OperationId, CanonicalPath, StagingIdentity, Artifact, Link,
            SaveOrder, state, OpaqueMediaTypes, Graph, SupersededBy, Ack,
            Delta, publication, blockedCode, NativeFingerprint);
    }

    /// <summary>
    /// Dropping the publication also drops the problem code, and the state falls back to
    /// GraphReady. This is the one state that has a graph but needs no publication.
    /// </summary>
    internal ProjectSyncNativeSaveRecord WithoutPublication() =>
        new(
            OperationId, CanonicalPath, StagingIdentity, Artifact, Link,
            SaveOrder, ProjectSyncNativeSaveState.GraphReady,
            OpaqueMediaTypes, Graph, SupersededBy, Ack, Delta, null, null,
            NativeFingerprint);

    /// <summary>
    /// The current publication is kept, so a blocked save can resume with the same cloud object.
    /// </summary>
    internal ProjectSyncNativeSaveRecord WithBlocked(string code) =>
        new(
            OperationId, CanonicalPath, StagingIdentity, Artifact, Link,
            SaveOrder, ProjectSyncNativeSaveState.Blocked,
            OpaqueMediaTypes, Graph, SupersededBy, Ack, Delta,
            Publication, code, NativeFingerprint);

    internal ProjectSyncNativeSaveRecord WithFormatRejected(string code) =>
        new(
            OperationId, CanonicalPath, StagingIdentity, Artifact, Link,
            SaveOrder, ProjectSyncNativeSaveState.FormatRejected,
            OpaqueMediaTypes, Graph, SupersededBy, Ack, Delta,
            Publication, code, NativeFingerprint);

    /// <summary>
    /// Ack, delta, publication and problem code are cleared. Only the graph and the successor
    /// remain on the replaced save.
    /// </summary>
    internal ProjectSyncNativeSaveRecord WithSupersededBy(
        Guid operationId) =>
        new(
            OperationId, CanonicalPath, StagingIdentity, Artifact, Link,
            SaveOrder, ProjectSyncNativeSaveState.Superseded,
            OpaqueMediaTypes, Graph, operationId, null, null, null, null,
            NativeFingerprint);

    /// <summary>
    /// The publication and delta stay with the acknowledged revision, and any earlier problem code
    /// is dropped by the state change.
    /// </summary>
    internal ProjectSyncNativeSaveRecord WithAck(
        ProjectSyncCloudAckProof ack) =>
        new(
            OperationId, CanonicalPath, StagingIdentity, Artifact, Link,
            SaveOrder, ProjectSyncNativeSaveState.Completed,
            OpaqueMediaTypes, Graph, SupersededBy, ack, Delta, Publication,
            null, NativeFingerprint);
}
