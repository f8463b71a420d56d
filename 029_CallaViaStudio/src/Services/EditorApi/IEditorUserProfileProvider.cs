/*
 * Returns the user's organizations as a read-only list, cancellable through the token.
 */
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.EditorApi;

public interface IEditorUserProfileProvider
{
    Task<IReadOnlyList<UserOrganization>> GetOrganizationsAsync(CancellationToken ct);
}
