/*
 * Immutable records for cloud project sync: a chunk offset acknowledgement, a resolved slot with
 * its status, per-project access permissions, and paged library listings.
 */
#nullable enable

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

internal sealed record ProjectSyncCloudChunkAck(long Offset);

internal sealed record ProjectSyncCloudResolveResult(Guid SelectedSlotId, ProjectSyncCloudStatus Status);

internal sealed record ProjectSyncCloudAccessProjection(
    Guid ProjectId,
    long AccessVersion,
    string Role,
    bool CanRead,
    bool CanEdit,
    bool CanExport,
    bool CanOpenInApp,
    bool CanManageAccess,
    bool CanDeleteProject);

/// <summary>
/// Repeats AccessVersion, Role and CanEdit from the access projection, but not its other permission
/// flags.
/// </summary>
internal sealed record ProjectSyncCloudLibraryItem(
    Guid ProjectId,
    string Title,
    ProjectSyncCloudHome Home,
    ProjectSyncCloudHead Head,
    long AccessVersion,
    string Role,
    bool CanEdit,
    DateTimeOffset UpdatedAt);

/// <summary>
/// NextCursor is a nullable Guid, so a page may carry no cursor.
/// </summary>
internal sealed record ProjectSyncCloudLibraryPage(IReadOnlyList<ProjectSyncCloudLibraryItem> Projects, Guid? NextCursor);
