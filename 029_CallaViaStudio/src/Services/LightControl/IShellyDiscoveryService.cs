/*
 * Declares one cancellable, asynchronous call that finds devices and returns a discovery result.
 */
namespace CallaVia.Studio.Services.LightControl;

public interface IShellyDiscoveryService
{
    Task<ShellyDiscoveryResult> FindAsync(CancellationToken cancellationToken);
}
