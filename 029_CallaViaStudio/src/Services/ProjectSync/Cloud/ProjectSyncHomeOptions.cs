using CallaVia.Studio.Auth;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>A home the link dialog offers for publishing: personal, or an organization by owner.</summary>
internal sealed record ProjectSyncHomeOption(ProjectSyncCloudHome Home, string OrganizationName);

/// <summary>An existing cloud project the link dialog offers, with its home and role as shown.</summary>
internal sealed record ProjectSyncLinkProjectOption(
    Guid ProjectId,
    string Title,
    ProjectSyncCloudHome Home,
    string HomeLabel,
    string RoleLabel,
    bool CanEdit,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Which homes a signed-in user may publish to: always the personal home, then each active
/// organization whose owner id is a valid subject, once, in name order.
/// </summary>
internal static class ProjectSyncHomePolicy
{
    internal static IReadOnlyList<ProjectSyncHomeOption> GetHomes(IReadOnlyList<ProjectSyncOrganizationMembership> memberships)
    {
        ArgumentNullException.ThrowIfNull(memberships);
        var homes = new List<ProjectSyncHomeOption> { new(ProjectSyncCloudHome.Personal, string.Empty) };
        homes.AddRange(memberships.Where(IsAvailableOrganization)
            .DistinctBy(static membership => membership.OwnerId, StringComparer.Ordinal)
            .OrderBy(static membership => membership.OrganizationName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(static membership => membership.OwnerId, StringComparer.Ordinal)
            .Select(static membership => new ProjectSyncHomeOption(ProjectSyncCloudHome.Organization(membership.OwnerId!), membership.OrganizationName)));
        return homes;
    }

    internal static bool IsAvailableOrganization(ProjectSyncOrganizationMembership membership)
    {
        if (membership is not { IsActive: true, OwnerId: { } ownerId }) return false;
        try
        {
            ProjectSyncCloudWire.ValidateSubjectId(ownerId, nameof(membership));
            return true;
        }
        catch (ArgumentException) { return false; }
    }
}
