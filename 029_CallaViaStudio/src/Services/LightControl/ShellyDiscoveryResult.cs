namespace CallaVia.Studio.Services.LightControl;

using System.Collections.Immutable;
using System.Net;

/// <summary>A discovered, unauthenticated Shelly candidate.</summary>
public sealed record ShellyDiscoveryCandidate(
    string Name, string Address, string Mac,
    int Generation, bool RequiresAuthentication);

/// <summary>Discovery outcome with interface count, failures and a limit flag.</summary>
public sealed record ShellyDiscoveryResult(
    ImmutableArray<ShellyDiscoveryCandidate> Candidates, int InterfaceCount,
    ImmutableArray<string> Failures, bool WasLimited);

/// <summary>One IPv4 interface address with its subnet mask.</summary>
internal sealed record ShellyDiscoveryNetwork(IPAddress Address, IPAddress Mask);
