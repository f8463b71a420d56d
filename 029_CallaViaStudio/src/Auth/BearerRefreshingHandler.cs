using System.Net;
using System.Net.Http.Headers;

namespace CallaVia.Studio.Auth;

/// <summary>
/// Adds the account's bearer token to requests for one origin and, on a 401, refreshes the token
/// and sends the request once more. Requests to any other origin go out without the token.
/// </summary>
public sealed class BearerRefreshingHandler : DelegatingHandler
{
    /// <summary>Set on a request that already carries the exact Authorization header to send.</summary>
    public static readonly HttpRequestOptionsKey<bool> UseCapturedAuthorization = new("CallaVia.UseCapturedAuthorization");

    private readonly IAccessTokenProvider _tokens;
    private readonly Uri _origin;

    public BearerRefreshingHandler(IAccessTokenProvider tokens, Uri origin)
        : this(tokens, origin, new HttpClientHandler())
    {
    }

    public BearerRefreshingHandler(IAccessTokenProvider tokens, Uri origin, HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        ArgumentNullException.ThrowIfNull(origin);
        _origin = new Uri(origin.GetLeftPart(UriPartial.Authority));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Options.TryGetValue(UseCapturedAuthorization, out var captured) && captured ||
            request.RequestUri is null || !IsSameOrigin(request.RequestUri))
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var token = _tokens.AccessToken;
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized || !CanResend(request))
            return response;

        var refreshed = await _tokens.RefreshAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(refreshed) || refreshed == token)
            return response;
        response.Dispose();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshed);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private bool IsSameOrigin(Uri uri)
        => uri.IsAbsoluteUri && Uri.Compare(uri, _origin, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    // A streamed body cannot be read twice; only requests without one, or with a buffered one, are resent.
    private static bool CanResend(HttpRequestMessage request)
        => request.Content is null or ByteArrayContent or StringContent or FormUrlEncodedContent;
}
