/*
 * Immutable records carrying cloud project-sync upload data: a prepared result pairs missing
 * objects with their upload sessions, a bootstrap result wraps one prepared result with project,
 * replica and epoch identifiers, and an upload ticket holds a URL, offset, chunk limit and expiry.
 */
using System;
using System.Collections.Generic;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

internal sealed record ProjectSyncCloudUploadSession(
    Guid UploadId,
    Guid CandidateId,
    ProjectSyncCloudObjectRef Object,
    long Offset,
    string State);

/// <summary>
/// Record equality compares the two lists by reference, not by contents, so equal-looking results
/// can compare unequal.
/// </summary>
internal sealed record ProjectSyncCloudPrepared(
    Guid OperationId,
    Guid CandidateId,
    Guid RetentionId,
    DateTimeOffset LeaseExpiresAt,
    string State,
    IReadOnlyList<ProjectSyncCloudObjectRef> MissingObjects,
    IReadOnlyList<ProjectSyncCloudUploadSession> UploadSessions);

internal sealed record ProjectSyncCloudBootstrapResult(
    Guid ProjectId,
    Guid ReplicaId,
    long BindingEpoch,
    ProjectSyncCloudPrepared Prepared);

internal sealed record ProjectSyncCloudCreateResult(
    ProjectSyncCloudStatus Status,
    ProjectSyncCloudBinding Binding);

internal sealed record ProjectSyncCloudCommitResult(
    string Outcome,
    Guid CandidateRevisionId,
    ProjectSyncCloudStatus Status);

internal sealed record ProjectSyncCloudUploadTicket(
    Uri UploadUrl,
    string Ticket,
    long Offset,
    int MaxChunkBytes,
    DateTimeOffset ExpiresAt);
