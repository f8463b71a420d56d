using System.Diagnostics.CodeAnalysis;

namespace CallaVia.Studio.Services.LightControl;

/// <summary>
/// Login for one Shelly origin, as the vault stores it.
/// </summary>
internal sealed record ShellyCredential(string Origin, string UserName, string Password)
{
    public int Version { get; init; } = 1;
}

/// <summary>
/// Turns a device address ("192.168.1.20", "shelly.local:8080") into its canonical http origin.
/// </summary>
internal static class ShellyEndpoint
{
    internal static bool TryParse(string? text, [NotNullWhen(true)] out Uri? endpoint)
    {
        endpoint = null;
        text = text?.Trim();
        if (string.IsNullOrEmpty(text) || text.Length > 256) return false;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttp
            || !string.IsNullOrEmpty(parsed.UserInfo) || parsed.AbsolutePath != "/" || parsed.Query.Length > 0
            || parsed.Fragment.Length > 0 || parsed.HostNameType is UriHostNameType.Unknown or UriHostNameType.IPv6)
            return false;
        endpoint = new Uri(parsed.GetLeftPart(UriPartial.Authority) + "/");
        return true;
    }
}
