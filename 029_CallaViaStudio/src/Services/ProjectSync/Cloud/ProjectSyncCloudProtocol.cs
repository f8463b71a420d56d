/*
 * Holds the fixed identifiers a desktop replica declares to the cloud: version strings, a contract
 * hash, the root media type, the replica kind and the names of its required capabilities. It also
 * defines two records: the cloud home that owns a project, which is personal with no owner or
 * organization with an owner id, and an object reference made of a hash, a length and a media
 * type.
 */
namespace CallaVia.Studio.Services.ProjectSync.Cloud;

internal static class ProjectSyncCloudProtocol
{
    internal const string ProtocolVersion = "2.0";
    internal const string FormatVersion = "graph-3";
    internal const int SecurityPolicyVersion = 1;
    internal const string ContractHash = "6b06fc5590b10f76dea2545dbfd0afefe1a35c00ab3a90f440bd5ab352b942fc";
    internal const string RootMediaType =
        "application/vnd.callavia.graph+json";
    internal const string ReplicaKind =
        "desktop";
    internal static readonly IReadOnlyList<string> RequiredCapabilities =
    [
        "cloud-authority",
        "independent-access-version",
        "exact-opaque-bytes",
        "immutable-candidate",
        "receipt-recovery",
        "manual-save-artifact",
        "recording-quiescence",
        "cloud-visible-working-retention"
    ];
}

/// <summary>Opaque authority boundary: organization ids are never parsed as roles.</summary>
internal sealed record ProjectSyncCloudHome(string Kind, string? OwnerId)
{
    internal static ProjectSyncCloudHome Personal { get; } = new("personal", null);

    internal static ProjectSyncCloudHome Organization(string ownerId)
    {
        // The owner id goes through the wire validator before the record is built, so this factory
        // never yields an unchecked id; calling the record constructor directly skips that check.
        ProjectSyncCloudWire.ValidateSubjectId(ownerId, nameof(ownerId));
        return new ProjectSyncCloudHome("organization", ownerId);
    }

    internal bool IsPersonal => Kind == "personal";
}

internal sealed record ProjectSyncCloudObjectRef(
    string Sha256,
    long Length,
    string MediaType);
