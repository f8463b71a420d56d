/*
 * Holds one actor's binding of a local project path to a cloud project replica as an immutable
 * record, and rejects unknown JSON members when it is read back. The constructor checks every
 * field and normalizes the path, so each instance, whether built in code or deserialized, already
 * meets the rules below. WithBaseline makes copies that keep the binding but carry a new baseline.
 * SameBinding compares the identity fields, and ValidateSet checks a whole list for null or
 * duplicate entries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ProjectSyncCloudLink
{
    [JsonConstructor]
    public ProjectSyncCloudLink(
        ProjectSyncActorIdentity actor,
        string homeKind,
        string? homeOwnerId,
        Guid projectId,
        Guid replicaId,
        long bindingEpoch,
        Guid clientReplicaKey,
        long authorityEpoch,
        string localPath,
        ProjectSyncCloudBaseline baseline,
        Guid? pendingAckOperationId = null,
        ProjectSyncFileFingerprint? nativeFingerprint = null)
    {
        Actor = actor ?? throw new ArgumentNullException(nameof(actor));
        // A personal home must have a null owner, and an organization home needs an owner that
        // passes subject-id validation; any other kind string throws.
        if (homeKind == "personal")
        {
            if (homeOwnerId is not null) throw new ArgumentException("Personal Home has no owner identity.", nameof(homeOwnerId));
        }
        else if (homeKind == "organization")
            ProjectSyncCloudWire.ValidateSubjectId(homeOwnerId, nameof(homeOwnerId));
        else
            throw new ArgumentOutOfRangeException(nameof(homeKind));
        // The exception names projectId even when replicaId or clientReplicaKey is the empty one.
        if (projectId == Guid.Empty || replicaId == Guid.Empty || clientReplicaKey == Guid.Empty)
            throw new ArgumentException("Cloud link identities cannot be empty.", nameof(projectId));
        // The binding epoch must be at least 1, while the authority epoch may start at 0.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bindingEpoch);
        ArgumentOutOfRangeException.ThrowIfNegative(authorityEpoch);
        HomeKind = homeKind;
        HomeOwnerId = homeOwnerId;
        ProjectId = projectId;
        ReplicaId = replicaId;
        BindingEpoch = bindingEpoch;
        ClientReplicaKey = clientReplicaKey;
        AuthorityEpoch = authorityEpoch;
        LocalPath = ProjectSyncPersistenceValidation.NormalizeLocalPath(localPath);
        Baseline = baseline ?? throw new ArgumentNullException(nameof(baseline));
        // Null means no ACK is pending, so only Guid.Empty is rejected here.
        if (pendingAckOperationId == Guid.Empty) throw new ArgumentException("Pending ACK identity cannot be empty.", nameof(pendingAckOperationId));
        PendingAckOperationId = pendingAckOperationId;
        NativeFingerprint = nativeFingerprint;
    }

    public ProjectSyncActorIdentity Actor { get; }
    public string HomeKind { get; }
    public string? HomeOwnerId { get; }
    public Guid ProjectId { get; }
    public Guid ReplicaId { get; }
    public long BindingEpoch { get; }
    public Guid ClientReplicaKey { get; }
    public long AuthorityEpoch { get; }
    public string LocalPath { get; }
    public ProjectSyncCloudBaseline Baseline { get; }
    public Guid? PendingAckOperationId { get; }
    public ProjectSyncFileFingerprint? NativeFingerprint { get; }

    /// <summary>
    /// Derived from HomeKind and not serialized; the null-forgiving owner is sound because the
    /// constructor demands an owner for any non-personal kind.
    /// </summary>
    [JsonIgnore]
    internal ProjectSyncCloudHome Home => HomeKind == "personal"
        ? ProjectSyncCloudHome.Personal : ProjectSyncCloudHome.Organization(HomeOwnerId!);

    /// <summary>
    /// Leaving pendingAckOperationId out clears it. The fingerprint passed in wins; if none is
    /// given, the old one is kept only when the new baseline compares equal to the current one, and
    /// is otherwise dropped.
    /// </summary>
    internal ProjectSyncCloudLink WithBaseline(
        ProjectSyncCloudBaseline baseline,
        Guid? pendingAckOperationId = null,
        ProjectSyncFileFingerprint? nativeFingerprint = null) =>
        new(Actor, HomeKind, HomeOwnerId, ProjectId, ReplicaId, BindingEpoch, ClientReplicaKey,
            AuthorityEpoch, LocalPath, baseline, pendingAckOperationId,
            nativeFingerprint ?? (baseline == Baseline ? NativeFingerprint : null));

    /// <summary>
    /// Home, path, baseline, pending ACK and fingerprint are left out, so two links with different
    /// baselines can still share a binding.
    /// </summary>
    internal bool SameBinding(ProjectSyncCloudLink other) =>
        other is not null && Actor == other.Actor && ProjectId == other.ProjectId
        && ReplicaId == other.ReplicaId && BindingEpoch == other.BindingEpoch
        && AuthorityEpoch == other.AuthorityEpoch && ClientReplicaKey == other.ClientReplicaKey;

    /// <summary>
    /// Throws JsonException on a null entry, on a repeated actor and replica pair, or on a repeated
    /// issuer, subject and path key. The path key uses "\0" separators and ignores case on Windows,
    /// so "C:\A" and "c:\a" for the same actor collide there but not elsewhere.
    /// </summary>
    internal static void ValidateSet(IReadOnlyList<ProjectSyncCloudLink> links)
    {
        var ids = new HashSet<(ProjectSyncActorIdentity Actor, Guid ReplicaId)>();
        var paths = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var link in links)
        {
            if (link is null) throw new JsonException("Cloud link entries cannot be null.");
            if (!ids.Add((link.Actor, link.ReplicaId))
                || !paths.Add(link.Actor.Issuer + "\0" + link.Actor.Subject + "\0" + link.LocalPath))
                throw new JsonException("Duplicate Cloud link identity.");
        }
    }
}
