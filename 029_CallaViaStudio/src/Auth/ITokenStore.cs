namespace CallaVia.Studio.Auth;

/// <summary>
/// Durable storage of one <see cref="TokenSet"/>. A load-modify-save sequence runs inside
/// <see cref="AcquireOperationAsync"/>, which excludes other processes using the same store.
/// </summary>
public interface ITokenStore
{
    Task<IAsyncDisposable> AcquireOperationAsync(CancellationToken cancellationToken);

    Task<TokenSet?> LoadAsync();

    Task SaveAsync(TokenSet tokens);

    Task ClearAsync();
}
