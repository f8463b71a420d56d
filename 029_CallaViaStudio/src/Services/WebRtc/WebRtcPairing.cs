namespace CallaVia.Studio.Services.WebRtc;

/// <summary>QR body and same-origin device URL for an ephemeral pairing code.</summary>
public sealed record WebRtcPairingSession(string SessionId, DateTimeOffset ExpiresAt, Uri DeviceUrl);

/// <summary>WSS endpoint and subscriber-scoped token for a redeemed pairing code.</summary>
public sealed record WebRtcSubscriberCredentials(Uri Url, string Token)
{
    /// <summary>Session deadline matching <see cref="Token"/>.</summary>
    public CallaVia.Studio.WebRtc.WebRtcSessionDeadline SessionDeadline { get; init; }
}
