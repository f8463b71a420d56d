/*
 * Resolves an IP address to a string and sends wake requests, returning one list of results.
 */
namespace CallaVia.Studio.Services.WakeOnLan;

public interface IWakeOnLanService {
    Task<string> ResolveAsync(string ipAddress, CancellationToken cancellationToken);
    Task<IReadOnlyList<WakeOnLanResult>> SendAsync(IReadOnlyList<WakeOnLanRequest> targets, CancellationToken cancellationToken);
}
