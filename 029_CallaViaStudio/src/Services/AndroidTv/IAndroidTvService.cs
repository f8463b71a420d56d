/*
 * Defines the Android TV device contract. Pairing returns a session, and CompleteAsync takes a
 * pairing code and returns a string. The service also sets power, resolves a MAC address from a
 * host, and forgets a device by id.
 */
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Services.AndroidTv;

/// <summary>
/// The session is async-disposable, so callers should dispose it once pairing ends.
/// </summary>
public interface IAndroidTvPairingSession : IAsyncDisposable
{
    Task<string> CompleteAsync(string code, CancellationToken cancellationToken);
}

public interface IAndroidTvService
{
    Task<IAndroidTvPairingSession> BeginPairingAsync(AndroidTvDevice device, CancellationToken cancellationToken);

    Task<AndroidTvPowerResult> SetPowerAsync(
        AndroidTvDevice device,
        bool enabled,
        CancellationToken cancellationToken);

    Task<string?> ResolveMacAsync(string host, CancellationToken cancellationToken);
    void Forget(Guid id);
}
