/*
 * Holds the value types that local sync code uses to describe a push artifact, the enabled sync
 * capabilities, the cloud HEAD and a conflict slot. Each constructor with a body checks its
 * arguments and throws `ArgumentException` or `ArgumentOutOfRangeException` before it sets any
 * property. Every property is get-only, so an instance keeps the values it was checked with. The
 * capabilities record has no checks and exposes an all-false `None` instance.
 */
namespace CallaVia.Studio.Services.ProjectSync.Runtime;

/// <summary>
/// Native path for a single snapshot push. Replay reads only a previously
/// installed immutable spool whose digest and length still match.
/// </summary>
public sealed record ProjectSyncLocalArtifact
{
    /// <summary>
    /// Accepts a native path alone, or a native path together with a full replay identity. A
    /// partial identity is rejected.
    /// </summary>
    public ProjectSyncLocalArtifact(
        string nativePath,
        long? contentVersion = null,
        Guid? operationId = null,
        string? immutableSpoolFileName = null,
        string? sha256 = null,
        long? length = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nativePath);
        // Null passes this check, so an absent version is allowed; for example 0 is accepted and
        // -1 throws.
        if (contentVersion is < 0) throw new ArgumentOutOfRangeException(nameof(contentVersion));

        // True if the caller supplied any one of the four replay fields.
        var anyReplayIdentity = operationId is not null ||
            immutableSpoolFileName is not null ||
            sha256 is not null ||
            length is not null;
        // A null length makes `length >= 0` false, so a missing length leaves the identity
        // incomplete. An empty Guid or a blank filename does the same.
        var completeReplayIdentity = operationId is not null && operationId != Guid.Empty &&
            !string.IsNullOrWhiteSpace(immutableSpoolFileName) &&
            IsSha256(sha256) &&
            length >= 0;
        // Enforces all-or-nothing: an identity with only some of its fields set throws. The
        // reported parameter is `operationId`, even when the bad field is a different one.
        if (anyReplayIdentity && !completeReplayIdentity)
            throw new ArgumentException("Immutable spool identity must be either absent or complete.", nameof(operationId));
        if (completeReplayIdentity)
        {
            // The `N` format writes the Guid as 32 hex digits with no hyphens, so a 1024-byte
            // snapshot expects `<32 hex>.<64 hex>.1024.spool`. The comparison is ordinal, so the
            // digest's letter case must match exactly in the filename.
            var expectedFileName = $"{operationId:N}.{sha256}.{length}.spool";
            if (!string.Equals(immutableSpoolFileName, expectedFileName, StringComparison.Ordinal))
                throw new ArgumentException("Immutable spool filename does not match its identity.", nameof(immutableSpoolFileName));
        }

        NativePath = nativePath;
        ContentVersion = contentVersion;
        OperationId = operationId;
        ImmutableSpoolFileName = immutableSpoolFileName;
        Sha256 = sha256;
        Length = length;
    }

    public string NativePath { get; }

    /// <summary>Content version when bridge displayed for this edit.</summary>
    public long? ContentVersion { get; }

    /// <summary>WebView operation identity used to install or replay one immutable snapshot.</summary>
    public Guid? OperationId { get; }

    /// <summary>Content-addressed spool filename within the recovery directory.</summary>
    public string? ImmutableSpoolFileName { get; }

    /// <summary>Lowercase SHA-256 for a replay snapshot.</summary>
    public string? Sha256 { get; }

    /// <summary>Exact byte length of that replay snapshot.</summary>
    public long? Length { get; }

    /// <summary>
    /// Requires exactly 64 characters, each a hex digit; `Uri.IsHexDigit` accepts both upper and
    /// lower case. Null fails the property pattern.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}

/// <summary>
/// Exact sync capabilities enabled for the current accepted local state.
/// Cross-path invariants intentionally keep this out of the cold contract.
/// </summary>
public sealed record ProjectSyncRuntimeCapabilities(
    string? ProtocolVersion,
    bool CanLink,
    bool CanPush,
    bool CanPull,
    bool CanAutoSync,
    bool CanAcknowledgeApplied,
    bool CanRefreshConflictSlot,
    bool CanResolveConflict,
    bool CanUnlink = false)
{
    /// <summary>No capability contract is available.</summary>
    public static ProjectSyncRuntimeCapabilities None { get; } = new(
        null, false, false, false, false, false, false, false, false);
}

/// <summary>
/// Local-first native projection of the single cloud authority. Platform and
/// XPlat cloud implementations both project into this exact shape without
/// exposing their transport bodies to the controller.
/// </summary>
public sealed record ProjectSyncHeadProjection
{
    /// <summary>
    /// Validates the identity, revision, digest and length before any property is assigned. The
    /// labels may be null and the source is not checked.
    /// </summary>
    public ProjectSyncHeadProjection(
        Guid snapshotId, long revision, string sha256, long length,
        ProjectSyncOriginKind source, string? deviceLabel, string? actorLabel,
        DateTimeOffset serverTime)
    {
        if (snapshotId == Guid.Empty) throw new ArgumentException("Snapshot identity cannot be empty.", nameof(snapshotId));
        // Revisions start at 1, so 0 throws here.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(revision);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        // Repeats the 64-hex-digit rule inline. It runs after the null-or-whitespace check, so a
        // blank digest reports that error first.
        if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
            throw new ArgumentException("Snapshot digest must be SHA-256.", nameof(sha256));
        // Zero is a valid length, which allows an empty snapshot.
        ArgumentOutOfRangeException.ThrowIfNegative(length);

        SnapshotId = snapshotId;
        Revision = revision;
        Sha256 = sha256;
        Length = length;
        Source = source;
        DeviceLabel = deviceLabel;
        ActorLabel = actorLabel;
        ServerTime = serverTime;
    }

    public Guid SnapshotId { get; }
    public long Revision { get; }
    public string Sha256 { get; }
    public long Length { get; }
    public ProjectSyncOriginKind Source { get; }
    public string? DeviceLabel { get; }
    public string? ActorLabel { get; }
    public DateTimeOffset ServerTime { get; }
}

/// <summary>
/// Single, bounded local view of durable or volatile HEAD conflict material.
/// </summary>
public sealed record ProjectSyncConflictSlotProjection
{
    /// <summary>
    /// Cross-checks the origin kind against the replica id, and the HEAD reference against the
    /// revision.
    /// </summary>
    public ProjectSyncConflictSlotProjection(
        Guid slotId,
        ProjectSyncConflictOriginKind originKind,
        Guid? originReplicaId,
        Guid snapshotId,
        ProjectSyncOriginKind source,
        string? deviceLabel,
        string? actorLabel,
        DateTimeOffset serverTime,
        long length,
        long? revision,
        bool referencesAuthoritativeHead)
    {
        if (slotId == Guid.Empty)
            throw new ArgumentException("Conflict slot identity cannot be empty.", nameof(slotId));
        if (snapshotId == Guid.Empty)
            throw new ArgumentException("Snapshot identity cannot be empty.", nameof(snapshotId));
        // A `ReplicaVolatile` origin must name a replica with a non-empty id. Any origin kind
        // other than the two tested here is not checked.
        if (originKind == ProjectSyncConflictOriginKind.ReplicaVolatile &&
            (originReplicaId is null || originReplicaId == Guid.Empty))
        {
            throw new ArgumentException(
                "Replica conflict origin requires a non-empty replica identity.",
                nameof(originReplicaId));
        }
        // An `AuthoritativeHead` origin must leave the replica id null; even `Guid.Empty` is
        // rejected here.
        if (originKind == ProjectSyncConflictOriginKind.AuthoritativeHead && originReplicaId is not null)
        {
            throw new ArgumentException(
                "Authoritative HEAD conflict origin cannot identify a replica.",
                nameof(originReplicaId));
        }
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        // A null revision passes; 0 or a negative value throws.
        if (revision is <= 0) throw new ArgumentOutOfRangeException(nameof(revision));
        // For example, `referencesAuthoritativeHead` true with revision 5 is accepted, but true
        // with a null revision throws. False with a null revision is also accepted.
        if (referencesAuthoritativeHead && revision is null)
            throw new ArgumentException("A slot referencing authoritative HEAD requires its revision.", nameof(revision));

        SlotId = slotId;
        OriginKind = originKind;
        OriginReplicaId = originReplicaId;
        SnapshotId = snapshotId;
        Source = source;
        DeviceLabel = deviceLabel;
        ActorLabel = actorLabel;
        ServerTime = serverTime;
        Length = length;
        Revision = revision;
        ReferencesAuthoritativeHead = referencesAuthoritativeHead;
    }

    public Guid SlotId { get; }
    public ProjectSyncConflictOriginKind OriginKind { get; }
    public Guid? OriginReplicaId { get; }
    public Guid SnapshotId { get; }
    public ProjectSyncOriginKind Source { get; }
    public string? DeviceLabel { get; }
    public string? ActorLabel { get; }
    public DateTimeOffset ServerTime { get; }
    public long Length { get; }
    /// <summary>
    /// Null only on slots that do not reference authoritative HEAD; otherwise it is at least 1.
    /// </summary>
    public long? Revision { get; }
    public bool ReferencesAuthoritativeHead { get; }
}
