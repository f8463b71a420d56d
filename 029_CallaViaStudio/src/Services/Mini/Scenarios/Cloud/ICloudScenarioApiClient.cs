/*
 * Immutable records for cloud-held scenarios: full scenarios with raw byte content,
 * name-and-timestamp listings, save payloads with an optional base revision, and sync entries.
 */
using System;

namespace CallaVia.Studio.Services.Mini.Scenarios.Cloud;

internal sealed record CloudScenarioDto(
    Guid ScenarioId,
    string Name,
    byte[] Content,
    DateTime UpdatedAt,
    DateTime? LastSynchronizedAt = null,
    string? Revision = null);

internal sealed record CloudScenarioSummaryDto(
    Guid ScenarioId,
    string Name,
    DateTime UpdatedAt);

internal sealed record SaveCloudScenarioRequest(
    string Name,
    byte[] Content,
    string? BaseRevision);

/// <summary>
/// Pairs a revision string with a local hash; the remote timestamp may be omitted and defaults to
/// null.
/// </summary>
internal sealed record CloudScenarioSyncEntry(
    string Revision,
    string LocalHash,
    DateTime? RemoteUpdatedAt = null);
