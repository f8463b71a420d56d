namespace CallaVia.Studio.Licensing;

/// <summary>
/// Describes one server-signed software license lease as parsed by the client.
/// </summary>
/// <param name="Version">Signed lease schema version.</param>
/// <param name="FingerprintHex">32-byte machine binding encoded as lowercase hexadecimal.</param>
/// <param name="IssuedAt">UTC timestamp when the private server issued the lease.</param>
/// <param name="ExpiresAt">Optional UTC expiration timestamp.</param>
/// <param name="Entitlements">Signed entitlement flags decoded from the bound payload.</param>
/// <param name="LicenseIdHex">16-byte server-side licence identifier encoded as lowercase hexadecimal.</param>
/// <param name="EncodedValue">Original prefixed Base64url-no-padding signed lease text.</param>
public sealed record LicenseLease(
    byte Version,
    string FingerprintHex,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ExpiresAt,
    uint Entitlements,
    string LicenseIdHex,
    string EncodedValue)
{
}
