/*
 * Immutable snapshot types that describe project sync state for display, plus event args that
 * carry one snapshot to listeners. The main projection requires capabilities, replaces a missing
 * retry with a shared "none" value, and computes its flags (linked, needs conflict resolution,
 * warn on close) from the stored fields on each read. The conflict projection checks its arguments
 * before storing them: both slots must be present with different slot ids, and the conflict id,
 * version and head snapshot id must be set. The problem and retry projections store their values
 * exactly as passed.
 */
using System;

namespace CallaVia.Studio.Services.ProjectSync.Runtime;

// CallaVia.Studio project synchronization runtime module.
public sealed class ProjectSyncRuntimeProjectionChangedEventArgs : EventArgs
{
    public ProjectSyncRuntimeProjectionChangedEventArgs(ProjectSyncRuntimeProjection projection)
    {
        // A null projection throws here, so handlers can read Projection without a null check.
        Projection = projection
            ?? throw new ArgumentNullException(nameof(projection));
    }

    public ProjectSyncRuntimeProjection Projection { get; }
}

public sealed record ProjectSyncRuntimeProjection
{
    public ProjectSyncRuntimeProjection(
        long sequence,
        ProjectSyncUiState state,
        ProjectSyncRuntimeCapabilities capabilities,
        Guid? projectId = null,
        Guid? replicaId = null,
        long? bindingEpoch = null,
        bool hasLocalPending = false,
        long? latestLocalContentVersion = null,
        ProjectSyncHeadProjection? authoritativeHead = null,
        ProjectSyncConflictProjection? conflict = null,
        ProjectSyncProblemProjection? problem = null,
        ProjectSyncRetryProjection? retry = null,
        ProjectSyncLocalArtifact? retainedLocalArtifact = null,
        ProjectSyncProgressStage? progressStage = null,
        int? progressPercent = null,
        long? accessVersion = null,
        bool isReadOnly = false)
    {
        Sequence = sequence;
        State = state;
        // Capabilities is the only reference argument that must be non-null; every other optional
        // value may stay null.
        Capabilities = capabilities
            ?? throw new ArgumentNullException(nameof(capabilities));
        ProjectId = projectId;
        ReplicaId = replicaId;
        BindingEpoch = bindingEpoch;
        HasLocalPending = hasLocalPending;
        LatestLocalContentVersion = latestLocalContentVersion;
        AuthoritativeHead = authoritativeHead;
        Conflict = conflict;
        Problem = problem;
        // Retry is never null: with no argument it becomes the shared None instance (null code,
        // not retryable, kind None), so callers can read Retry.Kind directly.
        Retry = retry ?? ProjectSyncRetryProjection.None;
        RetainedLocalArtifact = retainedLocalArtifact;
        ProgressStage = progressStage;
        ProgressPercent = progressPercent;
        AccessVersion = accessVersion;
        IsReadOnly = isReadOnly;
    }

    public long? AccessVersion { get; }

    public bool IsReadOnly { get; }

    public long Sequence { get; }

    public ProjectSyncUiState State { get; }

    public ProjectSyncRuntimeCapabilities Capabilities { get; }

    public Guid? ProjectId { get; }

    public Guid? ReplicaId { get; }

    public long? BindingEpoch { get; }

    public bool HasLocalPending { get; }

    public long? LatestLocalContentVersion { get; }

    public ProjectSyncHeadProjection? AuthoritativeHead { get; }

    public ProjectSyncConflictProjection? Conflict { get; }

    public ProjectSyncProblemProjection? Problem { get; }

    public ProjectSyncRetryProjection Retry { get; }

    public ProjectSyncLocalArtifact? RetainedLocalArtifact { get; }

    public ProjectSyncProgressStage? ProgressStage { get; }

    public int? ProgressPercent { get; }

    /// <summary>
    /// Both conditions must hold. A snapshot with a ProjectId but State Detached gives false, and
    /// so does one with a non-Detached state but no ProjectId.
    /// </summary>
    public bool IsLinked => ProjectId is not null && State != ProjectSyncUiState.Detached;

    /// <summary>
    /// This looks only at the Conflict object, not at State. State Conflict with a null Conflict
    /// gives false.
    /// </summary>
    public bool RequiresConflictResolution => Conflict is not null;

    /// <summary>
    /// Any one condition is enough. HasLocalPending false with State Conflict still gives true, and
    /// HasLocalPending true gives true in any state.
    /// </summary>
    public bool ShouldWarnOnClose =>
        HasLocalPending
        || State is ProjectSyncUiState.UnpushedLocal
            or ProjectSyncUiState.LocalAheadRemote
            or ProjectSyncUiState.Conflict;
}

public sealed record ProjectSyncConflictProjection
{
    public ProjectSyncConflictProjection(
        Guid conflictId,
        string version,
        DateTimeOffset createdAt,
        Guid authoritativeHeadSnapshotId,
        ProjectSyncConflictSlotProjection slotOne,
        ProjectSyncConflictSlotProjection slotTwo)
    {
        // The null checks come before the SlotId comparison, so that comparison never dereferences
        // a null slot.
        ArgumentNullException.ThrowIfNull(slotOne);
        ArgumentNullException.ThrowIfNull(slotTwo);
        // Two slots with the same SlotId throw, and the exception names slotTwo. The checks run in
        // order: slots, conflict id, version, then head id. The first failing check decides which
        // exception is thrown.
        if (slotOne.SlotId == slotTwo.SlotId)
        {
            throw new ArgumentException(
                "Conflict slot identities must be distinct.", nameof(slotTwo));
        }
        if (conflictId == Guid.Empty)
        {
            throw new ArgumentException(
                "Conflict identity cannot be empty.", nameof(conflictId));
        }
        // Null, empty or whitespace-only versions throw here.
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        if (authoritativeHeadSnapshotId == Guid.Empty)
        {
            throw new ArgumentException(
                "Authoritative HEAD identity cannot be empty.",
                nameof(authoritativeHeadSnapshotId));
        }

        ConflictId = conflictId;
        Version = version;
        CreatedAt = createdAt;
        AuthoritativeHeadSnapshotId = authoritativeHeadSnapshotId;
        SlotOne = slotOne;
        SlotTwo = slotTwo;
    }

    public Guid ConflictId { get; }

    public string Version { get; }

    public DateTimeOffset CreatedAt { get; }

    public Guid AuthoritativeHeadSnapshotId { get; }

    public ProjectSyncConflictSlotProjection SlotOne { get; }

    public ProjectSyncConflictSlotProjection SlotTwo { get; }
}

public sealed record ProjectSyncProblemProjection
{
    /// <summary>
    /// No validation is done: code and title may be null and status may be any integer.
    /// </summary>
    public ProjectSyncProblemProjection(string code, string title, int status)
    {
        Code = code;
        Title = title;
        Status = status;
    }

    public string Code { get; }

    public string Title { get; }

    public int Status { get; }
}

public sealed record ProjectSyncRetryProjection
{
    public ProjectSyncRetryProjection(string? code, bool isRetryable, ProjectSyncRetryKind kind)
    {
        Code = code;
        IsRetryable = isRetryable;
        Kind = kind;
    }

    public string? Code { get; }

    public bool IsRetryable { get; }

    public ProjectSyncRetryKind Kind { get; }

    /// <summary>
    /// A single instance is created once and shared. Record equality compares values, so a new
    /// retry with the same three values compares equal to it.
    /// </summary>
    public static ProjectSyncRetryProjection None { get; } = new(
        code: null,
        isRetryable: false,
        kind: ProjectSyncRetryKind.None);
}
