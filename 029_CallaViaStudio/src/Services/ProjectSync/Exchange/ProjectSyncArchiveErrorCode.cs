/*
 * Lists project sync archive error codes covering structure, limits, entry paths, missing or
 * duplicate entries, manifest, digest, resource index, version and secret policy.
 */
using CallaVia.Studio.Services.ProjectSync.Integration;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Exchange;

public enum ProjectSyncArchiveErrorCode
{
    InvalidArchive,
    OperationalLimitExceeded,
    InvalidEntryPath,
    DuplicateEntry,
    MissingEntry,
    InvalidManifest,
    DigestMismatch,
    ResourceIndexMismatch,
    UnsupportedVersion,
    SecretPolicyViolation,
}
