/*
 * Declares the purposes of the link dialog and the services behind it: the dialog itself, listing
 * the cloud library and ensuring sign-in.
 */
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Runtime;

namespace CallaVia.Studio.ViewModels.ProjectSync;

internal enum ProjectSyncLinkDialogPurpose { LinkOrPublish, OpenExisting, PublishNew }

internal interface IProjectSyncLinkDialogService { Task<ProjectSyncUnboundSelection> ShowAsync(ProjectSyncLinkDialogRequest request, CancellationToken cancellationToken); }

internal interface IProjectSyncCloudLibrary {
    /// <summary>
    /// Lists the items for a scope and an organization id.
    /// </summary>
    Task<IReadOnlyList<ProjectSyncCloudLibraryItem>> ListAsync(string scope, string organizationId, CancellationToken cancellationToken);
}

internal interface IProjectSyncCloudSession {
    Task<ProjectSyncCloudSignInState> EnsureAsync(CancellationToken cancellationToken);
}
