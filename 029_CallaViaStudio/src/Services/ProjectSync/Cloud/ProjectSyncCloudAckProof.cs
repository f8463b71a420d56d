/*
 * Holds the revision id, head generation and root SHA-256 of an acknowledged save. The constructor
 * checks all three, so no instance can carry an empty id, a generation below 1 or a hash that
 * ProjectSyncPersistenceValidation rejects.
 */
using CallaVia.Studio.Services.ProjectSync.Integration;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>The only proof that makes a locally saved revision replaceable by an adopted baseline.</summary>
internal sealed record ProjectSyncCloudAckProof
{
    public ProjectSyncCloudAckProof(Guid revisionId, long headGeneration, string rootSha256)
    {
        if (revisionId == Guid.Empty)
        {
            throw new ArgumentException("Acknowledged revision cannot be empty.", nameof(revisionId));
        }
        // Throws for 0 and negatives, so the smallest accepted generation is 1.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(headGeneration);
        ProjectSyncPersistenceValidation.ValidateSha256(rootSha256, nameof(rootSha256));

        RevisionId = revisionId;
        HeadGeneration = headGeneration;
        RootSha256 = rootSha256;
    }

    public Guid RevisionId { get; }

    public long HeadGeneration { get; }

    public string RootSha256 { get; }
}
