namespace CallaVia.Studio.Auth;

/// <summary>
/// One organization the signed-in studio account belongs to, as the account service reports it;
/// OwnerId is the cloud owner subject of the organization's home, when the service gives one.
/// </summary>
internal sealed record ProjectSyncOrganizationMembership(string OrganizationId, string OrganizationName, bool IsActive, string? OwnerId);

/// <summary>Thrown when organization memberships need a studio sign-in first.</summary>
internal sealed class ProjectSyncStudioSignInRequiredException() : Exception("Studio sign-in is required.");
