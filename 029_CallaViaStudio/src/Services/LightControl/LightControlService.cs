using System.Net;
using System.Text.Json;

namespace CallaVia.Studio.Services.LightControl;

/// <summary>
/// Switches Shelly relays over their local HTTP API: the Gen2 RPC first, the Gen1 relay API when
/// the device does not know the RPC path. Stored credentials are answered as Basic or Digest.
/// </summary>
public sealed class LightControlService : ILightControlService
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
    private readonly ShellyCredentialVault _vault;

    public LightControlService() : this(ShellyCredentialVault.Shared) { }
    internal LightControlService(ShellyCredentialVault vault) => _vault = vault;

    public Task<bool> TurnOnAsync(LightDevice device, CancellationToken cancellationToken = default) => SwitchAsync(device, true, cancellationToken);
    public Task<bool> TurnOffAsync(LightDevice device, CancellationToken cancellationToken = default) => SwitchAsync(device, false, cancellationToken);

    public async Task<bool?> GetStateAsync(LightDevice device)
    {
        try
        {
            using var response = await SendAsync(device, "rpc/Switch.GetStatus?id=0", "relay/0", CancellationToken.None).ConfigureAwait(false);
            if (response is not { IsSuccessStatusCode: true }) return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
            foreach (var name in (string[])["output", "ison"])
                if (document.RootElement.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    return value.GetBoolean();
            return null;
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or OperationCanceledException or IOException or System.Security.Cryptography.CryptographicException)
        {
            Engine.Diagnostics.DiagnosticsLogger.Warn("Shelly", "State read failed: " + exception.GetType().Name);
            return null;
        }
    }

    private async Task<bool> SwitchAsync(LightDevice device, bool on, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);
        try
        {
            using var response = await SendAsync(device, "rpc/Switch.Set?id=0&on=" + (on ? "true" : "false"), "relay/0?turn=" + (on ? "on" : "off"), cancellationToken).ConfigureAwait(false);
            return response is { IsSuccessStatusCode: true };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException or System.Security.Cryptography.CryptographicException)
        {
            Engine.Diagnostics.DiagnosticsLogger.Warn("Shelly", "Command failed: " + exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Null when the address is not a Shelly endpoint.
    /// </summary>
    private async Task<HttpResponseMessage?> SendAsync(LightDevice device, string rpcPath, string relayPath, CancellationToken cancellationToken)
    {
        if (!ShellyEndpoint.TryParse(device.IpAddress, out var endpoint)) return null;
        var handler = new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false };
        if (device.CredentialId is Guid credentialId)
        {
            var credential = await _vault.ReadAsync(credentialId, endpoint, cancellationToken).ConfigureAwait(false);
            // A login stored for another address is never sent to this one.
            if (!string.Equals(credential.Origin, endpoint.AbsoluteUri, StringComparison.Ordinal)) return null;
            handler.Credentials = new CredentialCache
            {
                { endpoint, "Basic", new NetworkCredential(credential.UserName, credential.Password) },
                { endpoint, "Digest", new NetworkCredential(credential.UserName, credential.Password) }
            };
        }
        using var client = new HttpClient(handler) { Timeout = RequestTimeout };
        var response = await client.GetAsync(new Uri(endpoint, rpcPath), cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.NotFound) return response;
        response.Dispose();
        return await client.GetAsync(new Uri(endpoint, relayPath), cancellationToken).ConfigureAwait(false);
    }
}
