using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace CallaVia.Studio.Services.WakeOnLan;

/// <summary>
/// Finds the MAC of a host on the local network: one ping fills the neighbour cache, which is then
/// read from /proc/net/arp on Linux or from `arp -a` elsewhere. Null when the host has no entry.
/// </summary>
internal static class WakeOnLanMacResolver
{
    internal static async Task<string?> ResolveAsync(string ipAddress, CancellationToken cancellationToken)
    {
        if (!IPAddress.TryParse(ipAddress, out var address)) return null;
        try
        {
            using var ping = new Ping();
            await ping.SendPingAsync(address, TimeSpan.FromSeconds(1), cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is PingException or InvalidOperationException or NotSupportedException)
        {
            // An unanswered ping may still have left an ARP entry behind.
        }
        string table;
        if (OperatingSystem.IsLinux() && File.Exists("/proc/net/arp"))
            table = await File.ReadAllTextAsync("/proc/net/arp", cancellationToken).ConfigureAwait(false);
        else
        {
            var start = new ProcessStartInfo("arp", ["-a", address.ToString()]) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var process = Process.Start(start);
            if (process is null) return null;
            table = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        return Find(table, address.ToString());
    }

    internal static string? Find(string table, string ipAddress)
    {
        foreach (var line in table.Split('\n'))
        {
            var fields = line.Split([' ', '\t', '(', ')'], StringSplitOptions.RemoveEmptyEntries);
            if (!fields.Contains(ipAddress, StringComparer.Ordinal)) continue;
            foreach (var field in fields)
                if (Regex.IsMatch(field, "^([0-9A-Fa-f]{1,2}[:-]){5}[0-9A-Fa-f]{1,2}$") && WakeOnLanPacket.TryParseMac(Pad(field), out var mac))
                    return WakeOnLanPacket.Format(mac);
        }
        return null;
    }

    // macOS prints "0:1a:2b:…" without leading zeros.
    private static string Pad(string field) => string.Join(':', field.Split(':', '-').Select(part => part.PadLeft(2, '0')));
}
