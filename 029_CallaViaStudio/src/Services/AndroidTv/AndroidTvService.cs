using System.Net;
using BelreLio.Protocol;
using CallaVia.Studio.Services.WakeOnLan;

namespace CallaVia.Studio.Services.AndroidTv;

/// <summary>
/// Powers TVs on by Wake-on-LAN and through the paired remote session (016), and off through the
/// remote session only.
/// </summary>
public sealed class AndroidTvService(AndroidTvCredentialStore credentials) : IAndroidTvService
{
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(3);

    public async Task<IAndroidTvPairingSession> BeginPairingAsync(AndroidTvDevice device, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);
        var certificate = credentials.GetOrCreate(device.Id);
        try
        {
            var client = await PairingClient.BeginAsync(device.Host, certificate, Environment.MachineName, cancellationToken: cancellationToken).ConfigureAwait(false);
            return new PairingSession(client, certificate);
        }
        catch
        {
            certificate.Dispose();
            throw;
        }
    }

    /// <summary>The TV shows its code while this session is open; the certificate lives as long.</summary>
    private sealed class PairingSession(PairingClient client, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate) : IAndroidTvPairingSession
    {
        public Task<string> CompleteAsync(string code, CancellationToken cancellationToken) => client.CompleteAsync(code, cancellationToken);

        public async ValueTask DisposeAsync()
        {
            await client.DisposeAsync().ConfigureAwait(false);
            certificate.Dispose();
        }
    }

    public async Task<AndroidTvPowerResult> SetPowerAsync(AndroidTvDevice device, bool enabled, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);
        bool woken = false;
        if (enabled && WakeOnLanPacket.TryParseMac(device.MacAddress, out var mac))
        {
            IPAddress? target = IPAddress.TryParse(device.Host, out var address) ? address : null;
            await WakeOnLanService.SendPacketAsync(target, WakeOnLanPacket.Create(mac), 9, cancellationToken).ConfigureAwait(false);
            woken = true;
        }
        if (string.IsNullOrEmpty(device.ServerFingerprint) || string.IsNullOrWhiteSpace(device.Host))
            return woken ? new AndroidTvPowerResult(true, "Atv_WakeSent") : new AndroidTvPowerResult(false, enabled ? "Atv_WakeUnavailable" : "Atv_NotPaired");
        try
        {
            using var certificate = credentials.GetOrCreate(device.Id);
            await using var client = new RemoteClient(device.Host, certificate, device.ServerFingerprint);
            await client.ConnectAsync(StateTimeout, cancellationToken).ConfigureAwait(false);
            await client.WaitForInitialStateAsync(StateTimeout, cancellationToken).ConfigureAwait(false);
            // The power key toggles, so it is sent only when the TV reports the other state.
            if (client.Snapshot().IsOn != enabled)
                await client.SendKeyAsync(BelreLio.Protocol.Remote.RemoteKeyCode.KeycodePower, cancellationToken: cancellationToken).ConfigureAwait(false);
            return new AndroidTvPowerResult(true, enabled ? "Atv_PowerOnSent" : "Atv_PowerOffSent");
        }
        catch (Exception exception) when (woken && exception is not OperationCanceledException)
        {
            Engine.Diagnostics.DiagnosticsLogger.Error("AndroidTV", exception);
            return new AndroidTvPowerResult(true, "Atv_WakeSent");
        }
    }

    public async Task<string?> ResolveMacAsync(string host, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;
        var addresses = IPAddress.TryParse(host.Trim(), out var parsed) ? [parsed]
            : await Dns.GetHostAddressesAsync(host.Trim(), System.Net.Sockets.AddressFamily.InterNetwork, cancellationToken).ConfigureAwait(false);
        foreach (var address in addresses)
            if (await WakeOnLanMacResolver.ResolveAsync(address.ToString(), cancellationToken).ConfigureAwait(false) is { } mac)
                return mac;
        return null;
    }

    public void Forget(Guid id) => credentials.Forget(id);
}
