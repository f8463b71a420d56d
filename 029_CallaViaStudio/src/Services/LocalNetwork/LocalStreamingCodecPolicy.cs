using System.Net;
using CallaVia.Studio.Engine;

namespace CallaVia.Studio.Services.LocalNetwork;

/// <summary>The local media server takes RTMP without AV1: a stream to its publish port must not use AV1.</summary>
internal static class LocalStreamingCodecPolicy
{
    internal static bool ShouldRejectAv1(StreamingSettings settings, int? localPublishPort)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.Codec != VideoCodec.Av1 || localPublishPort is not { } port) return false;
        if (!Uri.TryCreate(settings.RtmpUrl, UriKind.Absolute, out var url) || url.Port != port) return false;
        return url.IsLoopback
            || (IPAddress.TryParse(url.Host.Trim('[', ']'), out var address) && IsLocalAddress(address));
    }

    private static bool IsLocalAddress(IPAddress address)
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Any(unicast => unicast.Address.Equals(address));
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            return false;
        }
    }
}
