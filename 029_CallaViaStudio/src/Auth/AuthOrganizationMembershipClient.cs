using System.Net;
using System.Text.Json;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Auth;

/// <summary>
/// Reads the studio account's organizations (users/me) as project-sync memberships. An
/// unauthorized answer asks for a sign-in once; still unauthorized, sign-in is required. The read
/// runs under presentation write admission, so it ends with the presentation that asked for it.
/// </summary>
internal sealed class AuthOrganizationMembershipClient : IProjectSyncOrganizationSource
{
    private readonly HttpClient _http;
    private readonly IPresentationWriteAdmission _admission;
    private readonly Func<CancellationToken, Task<bool>> _signIn;

    public AuthOrganizationMembershipClient(
        HttpClient http,
        IPresentationWriteAdmission admission,
        Func<CancellationToken, Task<bool>> signIn)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _admission = admission ?? throw new ArgumentNullException(nameof(admission));
        _signIn = signIn ?? throw new ArgumentNullException(nameof(signIn));
    }

    public async Task<IReadOnlyList<ProjectSyncOrganizationMembership>> GetMembershipsAsync(CancellationToken cancellationToken)
    {
        using var admission = _admission.TryEnter(out var admissionToken)
            ?? throw new OperationCanceledException("Presentation write admission is closed.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, admissionToken);
        var token = linked.Token;

        var response = await _http.GetAsync("api/v1/users/me", token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            if (!await _signIn(token).ConfigureAwait(false))
                throw new ProjectSyncStudioSignInRequiredException();
            response = await _http.GetAsync("api/v1/users/me", token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                response.Dispose();
                throw new ProjectSyncStudioSignInRequiredException();
            }
        }

        using (response)
        {
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token).ConfigureAwait(false);
            return ReadMemberships(document.RootElement);
        }
    }

    /// <summary>
    /// An organization without an id is skipped; a blocked one is inactive; the owner subject is
    /// taken only when the service reports it.
    /// </summary>
    internal static IReadOnlyList<ProjectSyncOrganizationMembership> ReadMemberships(JsonElement profile)
    {
        if (profile.ValueKind != JsonValueKind.Object
            || !TryGetProperty(profile, "organizations", out var organizations)
            || organizations.ValueKind != JsonValueKind.Array)
            return [];
        var memberships = new List<ProjectSyncOrganizationMembership>();
        foreach (var organization in organizations.EnumerateArray())
        {
            if (organization.ValueKind != JsonValueKind.Object
                || GetString(organization, "id") is not { Length: > 0 } id)
                continue;
            bool blocked = TryGetProperty(organization, "isBlocked", out var flag) && flag.ValueKind == JsonValueKind.True;
            memberships.Add(new ProjectSyncOrganizationMembership(
                id,
                GetString(organization, "name") ?? id,
                !blocked,
                GetString(organization, "ownerId")));
        }
        return memberships;
    }

    private static string? GetString(JsonElement element, string name)
        => TryGetProperty(element, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
}
