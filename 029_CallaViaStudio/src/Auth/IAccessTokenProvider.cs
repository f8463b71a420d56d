/*
 * Exposes the current access token, an async refresh returning a token, and a silent login
 * reporting success.
 */
namespace CallaVia.Studio.Auth;

public interface IAccessTokenProvider
{
    string AccessToken { get; }

    Task<string> RefreshAsync(CancellationToken cancellationToken = default);

    Task<bool> TrySilentLoginAsync();
}
