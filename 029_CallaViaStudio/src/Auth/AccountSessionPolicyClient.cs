/*
 * Reads and writes an account's idle-logout policy over HTTP and performs the server-side idle
 * logout. GetAsync builds one AccountSessionPolicy from two calls made in order, a profile call
 * for the timeout, product IDs and account identifier, followed by a sessions call for the current
 * session's expiry. Every request turns a non-success status into an exception through
 * EnsureSuccessStatusCode. PrepareIdleLogout captures the bearer token right away, so the logout
 * it returns can still authenticate after the local session is gone.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace CallaVia.Studio.Auth;

/// <summary>
/// Every field may be null; null values mean the server did not supply a usable value.
/// </summary>
public sealed record AccountSessionPolicy(
    int? IdleTimeoutMinutes,
    string?[]? IdleLogoutProductIds,
    DateTimeOffset? SessionExpiresAt,
    string? AccountIdentifier = null);

public interface IAccountSessionPolicyClient
{
    Task<AccountSessionPolicy> GetAsync(System.Threading.CancellationToken cancellationToken = default);
    Task SetIdleTimeoutAsync(
        int? idleTimeoutMinutes,
        string?[]? idleLogoutProductIds,
        System.Threading.CancellationToken cancellationToken = default);
    Task PerformIdleLogoutAsync(System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Default version that captures nothing: the returned delegate sends through whatever
    /// authorization the client applies when it is invoked.
    /// </summary>
    Func<System.Threading.CancellationToken, Task> PrepareIdleLogout()
    {
        return PerformIdleLogoutAsync;
    }
}

public sealed class AccountSessionPolicyClient : IAccountSessionPolicyClient
{
    private readonly IAccessTokenProvider? _accessTokenProvider;
    private readonly HttpClient _httpClient;

    public AccountSessionPolicyClient(HttpClient httpClient, IAccessTokenProvider? accessTokenProvider = null)
    {
        _accessTokenProvider = accessTokenProvider;
        // Request paths are relative, so the HttpClient needs a BaseAddress.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public async Task<AccountSessionPolicy> GetAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        using var profileResponse = await _httpClient.GetAsync("api/v1/me/profile", cancellationToken)
            .ConfigureAwait(false);
        profileResponse.EnsureSuccessStatusCode();
        await using var profileStream =
            await profileResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var profile = await JsonDocument.ParseAsync(profileStream, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // Null when the property is missing, is not a number, or does not fit an Int32; for
        // example 1.5 or 3000000000 both give null.
        var idleTimeout = profile.RootElement.TryGetProperty("idleTimeoutMinutes", out var minutes) &&
            minutes.ValueKind == JsonValueKind.Number &&
            minutes.TryGetInt32(out var value)
                ? (int?)value
                : null;
        var productIds = ReadStringArray(profile.RootElement, "idleLogoutProductIds");
        var accountIdentifier = ReadAccountIdentifier(profile.RootElement);

        using var sessionsResponse = await _httpClient.GetAsync("api/v1/me/sessions", cancellationToken)
            .ConfigureAwait(false);
        sessionsResponse.EnsureSuccessStatusCode();
        await using var sessionsStream =
            await sessionsResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var sessions = await JsonDocument.ParseAsync(sessionsStream, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var sessionExpiresAt = ReadCurrentSessionExpiration(sessions.RootElement);
        return new AccountSessionPolicy(idleTimeout, productIds, sessionExpiresAt, accountIdentifier);
    }

    public async Task SetIdleTimeoutAsync(
        int? idleTimeoutMinutes,
        string?[]? idleLogoutProductIds,
        System.Threading.CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            "api/v1/me/idle-timeout",
            new { idleTimeoutMinutes, idleLogoutProductIds },
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public async Task PerformIdleLogoutAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync(
            "api/v1/me/idle-timeout/logout",
            content: null,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public Func<System.Threading.CancellationToken, Task> PrepareIdleLogout()
    {
        // Read at preparation time rather than at send time, because the caller resets the local
        // session before invoking the delegate.
        var token = _accessTokenProvider?.AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            // Thrown rather than returning a delegate that would send without credentials; the
            // coordinator logs it and skips the server logout.
            throw new InvalidOperationException("Cannot capture the session for idle logout.");
        }

        return cancellationToken => PerformCapturedIdleLogoutAsync(token, cancellationToken);
    }

    private async Task PerformCapturedIdleLogoutAsync(string token, System.Threading.CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/me/idle-timeout/logout");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Marks the request so the bearer handler can tell that its Authorization header was
        // supplied here.
        request.Options.Set(BearerRefreshingHandler.UseCapturedAuthorization, true);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    private static string?[]? ReadStringArray(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (element.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        // Keeps only non-blank strings, so ["a", 3, " ", null] becomes ["a"]; an array with none
        // left gives an empty array rather than null.
        return element.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToArray();
    }

    /// <summary>
    /// Expects an object with a "data" array; anything else gives null.
    /// </summary>
    private static DateTimeOffset? ReadCurrentSessionExpiration(JsonElement root)
    {
        if (!root.TryGetProperty("data", out var sessions) || sessions.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        foreach (var item in sessions.EnumerateArray())
        {
            // The first entry flagged isCurrent true with a parseable expiresAt string wins; a
            // current entry with an unparseable date is skipped and the scan continues.
            if (item.TryGetProperty("isCurrent", out var isCurrent) &&
                isCurrent.ValueKind == JsonValueKind.True &&
                item.TryGetProperty("expiresAt", out var expiresAt) &&
                expiresAt.ValueKind == JsonValueKind.String &&
                expiresAt.TryGetDateTimeOffset(out var value))
            {
                return value;
            }
        }
        return null;
    }

    private static string? ReadAccountIdentifier(JsonElement profile)
    {
        // Tried in this order, so an email beats a username or nickname and the ID is used last;
        // blank strings are passed over.
        foreach (var name in new[] { "email", "preferredUsername", "nickname", "id" })
        {
            if (profile.TryGetProperty(name, out var value) &&
                value.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(value.GetString()))
            {
                return value.GetString();
            }
        }
        return null;
    }
}
