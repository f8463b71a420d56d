using System.Security.Claims;
using System.Security.Cryptography;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace CallaVia.Studio.Auth;

/// <summary>
/// Validates the identity token's signature against the provider's published keys, and its
/// issuer, audience (this client) and lifetime.
/// </summary>
internal sealed class JwtHandlerIdentityTokenValidator : IIdentityTokenValidator
{
    private readonly JsonWebTokenHandler _handler = new() { MapInboundClaims = false };

    public async Task<IdentityTokenValidationResult> ValidateAsync(
        string identityToken, OidcClientOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        var provider = options.ProviderInformation;
        if (provider?.KeySet?.Keys is not { Count: > 0 } published)
            return new IdentityTokenValidationResult { Error = "The provider published no signing keys." };

        var keys = new List<SecurityKey>();
        foreach (var key in published)
        {
            if (CreateKey(key) is { } securityKey)
                keys.Add(securityKey);
        }
        var parameters = new TokenValidationParameters
        {
            ValidIssuer = provider.IssuerName,
            ValidAudience = options.ClientId,
            IssuerSigningKeys = keys,
            RequireSignedTokens = options.Policy.RequireIdentityTokenSignature,
            ValidateLifetime = true,
            ClockSkew = options.ClockSkew,
            NameClaimType = "name",
            RoleClaimType = "role",
        };
        var result = await _handler.ValidateTokenAsync(identityToken, parameters).ConfigureAwait(false);
        if (!result.IsValid)
            return new IdentityTokenValidationResult { Error = result.Exception?.Message ?? "The identity token is invalid." };
        return new IdentityTokenValidationResult
        {
            User = new ClaimsPrincipal(result.ClaimsIdentity),
            SignatureAlgorithm = (result.SecurityToken as JsonWebToken)?.Alg,
        };
    }

    private static SecurityKey? CreateKey(IdentityModel.Jwk.JsonWebKey key)
    {
        if (string.Equals(key.Use, "enc", StringComparison.Ordinal))
            return null;
        switch (key.Kty)
        {
            case "RSA" when !string.IsNullOrEmpty(key.N) && !string.IsNullOrEmpty(key.E):
                return new RsaSecurityKey(new RSAParameters
                {
                    Modulus = Base64UrlEncoder.DecodeBytes(key.N),
                    Exponent = Base64UrlEncoder.DecodeBytes(key.E),
                }) { KeyId = key.Kid };
            case "EC" when !string.IsNullOrEmpty(key.X) && !string.IsNullOrEmpty(key.Y):
                var curve = key.Crv switch
                {
                    "P-256" => ECCurve.NamedCurves.nistP256,
                    "P-384" => ECCurve.NamedCurves.nistP384,
                    "P-521" => ECCurve.NamedCurves.nistP521,
                    _ => (ECCurve?)null
                };
                if (curve is null)
                    return null;
                return new ECDsaSecurityKey(ECDsa.Create(new ECParameters
                {
                    Curve = curve.Value,
                    Q = new ECPoint { X = Base64UrlEncoder.DecodeBytes(key.X), Y = Base64UrlEncoder.DecodeBytes(key.Y) },
                })) { KeyId = key.Kid };
            default:
                return null;
        }
    }
}
