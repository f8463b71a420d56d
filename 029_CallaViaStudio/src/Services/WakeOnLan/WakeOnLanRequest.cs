namespace CallaVia.Studio.Services.WakeOnLan;

/// <summary>
/// One wake target: a blank IP means broadcast only, a blank MAC is resolved from the IP.
/// </summary>
public sealed record WakeOnLanRequest(string IpAddress, string MacAddress);

/// <summary>
/// MacAddress is the MAC the packet was built for, when one was found; Error is a localisation key.
/// </summary>
public sealed record WakeOnLanResult(string? MacAddress, bool Sent, string? Error = null);
