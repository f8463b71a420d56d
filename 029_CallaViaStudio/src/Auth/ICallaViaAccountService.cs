namespace CallaVia.Studio.Auth;

/// <summary>The signed-in CallaVia account of this session.</summary>
public interface ICallaViaAccountService
{
    event Action? StateChanged;

    bool IsAuthenticated { get; }

    /// <summary>Changes whenever a session begins or ends.</summary>
    long SessionGeneration { get; }

    Task<bool> EnsureSignedInAsync(bool interactive = false, CancellationToken cancellationToken = default);

    Task<bool> SignInAsync(CancellationToken cancellationToken = default);

    Task SignOutAsync(CancellationToken cancellationToken = default);

    /// <summary>Clears the local session only when it is still <paramref name="expectedGeneration"/>.</summary>
    Task<bool> TryResetLocalSessionAsync(long expectedGeneration);
}
