/*
 * Carries a cloud publish result: its kind, the native save record, and an optional code and
 * status.
 */
using CallaVia.Studio.Services.ProjectSync.Integration;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

internal sealed record ProjectSyncCloudPublishOutcome(
    ProjectSyncCloudPublishKind Kind,
    ProjectSyncNativeSaveRecord Record,
    string? Code = null,
    ProjectSyncCloudStatus? Status = null);
