using System.Text.Json;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// A cloud-sync access token obtained from the primary sign-in; it has no refresh token.
/// </summary>
internal sealed record ProjectSyncExchangedToken(string AccessToken, DateTimeOffset ExpiresAt);

/// <summary>
/// Trades the primary Studio access token for a cloud-sync token at the authority's token endpoint
/// (OAuth 2.0 token exchange, RFC 8693). The endpoint comes from the authority's discovery document
/// and must lie on the authority's own origin.
/// </summary>
internal sealed class ProjectSyncPrimaryExchangeClient(HttpClient http, Uri authority, string clientId)
{
    private const string Audience = "callavia-cloud";
    private const string Scope = "project_sync.read project_sync.write";

    /// <summary>
    /// Null when the authority refuses the exchange; transport failures propagate.
    /// </summary>
    internal async Task<ProjectSyncExchangedToken?> ExchangeAsync(string primaryAccessToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryAccessToken);
        Uri tokenEndpoint = await TokenEndpointAsync(cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:token-exchange",
                ["client_id"] = clientId,
                ["subject_token"] = primaryAccessToken,
                ["subject_token_type"] = "urn:ietf:params:oauth:token-type:access_token",
                ["requested_token_type"] = "urn:ietf:params:oauth:token-type:access_token",
                ["audience"] = Audience,
                ["scope"] = Scope
            })
        };
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
        var root = document.RootElement;
        if (!root.TryGetProperty("access_token", out var token) || token.ValueKind != JsonValueKind.String
            || !root.TryGetProperty("expires_in", out var expiresIn) || !expiresIn.TryGetInt64(out long seconds) || seconds <= 0)
            return null;
        return new ProjectSyncExchangedToken(token.GetString()!, DateTimeOffset.UtcNow.AddSeconds(seconds));
    }

    private async Task<Uri> TokenEndpointAsync(CancellationToken cancellationToken)
    {
        var discovery = new Uri(authority, ".well-known/openid-configuration");
        using var response = await http.GetAsync(discovery, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
        if (!document.RootElement.TryGetProperty("token_endpoint", out var value) || value.ValueKind != JsonValueKind.String
            || !Uri.TryCreate(value.GetString(), UriKind.Absolute, out var endpoint)
            || Uri.Compare(endpoint, authority, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            throw new InvalidDataException("The authority's token endpoint is missing or lies on another origin.");
        return endpoint;
    }
}
