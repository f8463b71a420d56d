using System;
using System.IO;

namespace CallaVia.Studio.Services.ProjectSync.Exchange;

/// <summary>
/// Envelope validation exception carrying a stable exchange error code.
/// </summary>
public sealed class ProjectSyncArchiveValidationException : IOException
{
    /// <summary>
    /// Derives from IOException, so callers that already catch I/O failures while reading an
    /// archive also catch rejected envelopes; the inner exception is optional and may be null.
    /// </summary>
    public ProjectSyncArchiveValidationException(
        ProjectSyncArchiveErrorCode code,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    /// <summary>
    /// Branch on this code rather than the message text; the message is for people, the code is the
    /// stable contract.
    /// </summary>
    public ProjectSyncArchiveErrorCode Code { get; }
}

/// <summary>
/// Minimal envelope validation output.
/// </summary>
public sealed record ProjectSyncValidatedSnapshotEnvelope(
    int SchemaVersion,
    string SnapshotId,
    string Generation,
    string Producer,
    ProjectSyncManifestReference Project,
    ProjectSyncManifestReference Resources,
    int OpaqueSchemaVersion,
    int SecurityPolicyVersion);

/// <summary>
/// Accepted exchange archive result after snapshot consistency validation.
/// </summary>
public sealed record ProjectSyncValidatedExchangeArchive(
    ProjectSyncValidatedSnapshotEnvelope Envelope,
    ProjectSyncResourceIndex ResourceIndex);
