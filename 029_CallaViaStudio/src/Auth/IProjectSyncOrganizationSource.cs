/*
 * Fetches, asynchronously and cancellably, the read-only list of organization memberships used by
 * project sync.
 */
using CallaVia.Studio.ViewModels.ProjectSync;

namespace CallaVia.Studio.Auth;

interface IProjectSyncOrganizationSource
{
    Task<IReadOnlyList<ProjectSyncOrganizationMembership>>
        GetMembershipsAsync(CancellationToken cancellationToken);
}
