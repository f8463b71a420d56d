namespace CallaVia.Studio.Services.LightControl;

using System.Collections.Immutable;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// Finds Shelly devices on the local IPv4 networks: an mDNS query for the http and shelly services
/// on each interface, then the unauthenticated /shelly identity of every on-link responder.
/// </summary>
public sealed class ShellyDiscoveryService : IShellyDiscoveryService
{
    private static readonly IPEndPoint MulticastGroup = new(IPAddress.Parse("224.0.0.251"), 5353);
    private const int MaximumCandidates = 64;
    private readonly TimeSpan _listen;
    private readonly Func<IReadOnlyList<ShellyDiscoveryNetwork>> _networks;
    private readonly HttpMessageHandler? _handler;

    public ShellyDiscoveryService() : this(TimeSpan.FromSeconds(2), null, null) { }

    internal ShellyDiscoveryService(TimeSpan listen, Func<IReadOnlyList<ShellyDiscoveryNetwork>>? networks, HttpMessageHandler? handler)
    {
        _listen = listen;
        _networks = networks ?? LocalNetworks;
        _handler = handler;
    }

    public async Task<ShellyDiscoveryResult> FindAsync(CancellationToken cancellationToken)
    {
        var networks = _networks();
        var failures = ImmutableArray.CreateBuilder<string>();
        var responders = new HashSet<IPAddress>();
        await Task.WhenAll(networks.Select(async network =>
        {
            try
            {
                foreach (var address in await QueryAsync(network, cancellationToken).ConfigureAwait(false))
                    lock (responders) responders.Add(address);
            }
            catch (Exception exception) when (exception is SocketException or IOException)
            {
                lock (failures) failures.Add($"{network.Address}: {exception.Message}");
            }
        })).ConfigureAwait(false);

        var limited = responders.Count > MaximumCandidates;
        using var client = _handler is null ? new HttpClient() : new HttpClient(_handler, disposeHandler: false);
        client.Timeout = TimeSpan.FromSeconds(3);
        var candidates = await Task.WhenAll(responders.OrderBy(static address => address.ToString(), StringComparer.Ordinal)
            .Take(MaximumCandidates).Select(address => IdentifyAsync(client, address.ToString(), cancellationToken))).ConfigureAwait(false);
        return new ShellyDiscoveryResult([.. candidates.OfType<ShellyDiscoveryCandidate>()], networks.Count, failures.ToImmutable(), limited);
    }

    /// <summary>Addresses on the interface's own subnet that answered the query within the window.</summary>
    private async Task<List<IPAddress>> QueryAsync(ShellyDiscoveryNetwork network, CancellationToken cancellationToken)
    {
        using var socket = new UdpClient(new IPEndPoint(network.Address, 0));
        socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, network.Address.GetAddressBytes());
        var transaction = (ushort)Random.Shared.Next(1, ushort.MaxValue);
        await socket.SendAsync(ShellyDiscoveryDns.CreateQuery(ShellyDiscoveryDns.ShellyService, transaction), MulticastGroup, cancellationToken).ConfigureAwait(false);
        await socket.SendAsync(ShellyDiscoveryDns.CreateQuery(ShellyDiscoveryDns.HttpService, transaction), MulticastGroup, cancellationToken).ConfigureAwait(false);
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(_listen);
        var found = new List<IPAddress>();
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(window.Token).ConfigureAwait(false);
                var sender = received.RemoteEndPoint.Address;
                if (OnLink(network, sender) && ShellyDiscoveryDns.AnswersService(received.Buffer) && !found.Contains(sender))
                    found.Add(sender);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        return found;
    }

    private static async Task<ShellyDiscoveryCandidate?> IdentifyAsync(HttpClient client, string address, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.GetAsync($"http://{address}/shelly", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 65536) return null;
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            return ShellyDiscoveryIdentity.TryRead(body, address, out var candidate) ? candidate : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private static bool OnLink(ShellyDiscoveryNetwork network, IPAddress sender)
    {
        if (sender.IsIPv4MappedToIPv6) sender = sender.MapToIPv4();
        if (sender.AddressFamily != AddressFamily.InterNetwork) return false;
        var local = network.Address.GetAddressBytes();
        var mask = network.Mask.GetAddressBytes();
        var remote = sender.GetAddressBytes();
        for (var index = 0; index < 4; index++)
            if ((local[index] & mask[index]) != (remote[index] & mask[index])) return false;
        return true;
    }

    private static IReadOnlyList<ShellyDiscoveryNetwork> LocalNetworks() =>
        [.. NetworkInterface.GetAllNetworkInterfaces()
            .Where(static adapter => adapter.OperationalStatus == OperationalStatus.Up
                                     && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && adapter.SupportsMulticast)
            .SelectMany(static adapter => adapter.GetIPProperties().UnicastAddresses)
            .Where(static unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork && unicast.IPv4Mask is not null)
            .Select(static unicast => new ShellyDiscoveryNetwork(unicast.Address, unicast.IPv4Mask))];
}
