/*
 * Authenticates requests by comparing the Authorization header's bearer token against the
 * configured expected token, and issues a fixed "mcp-local" identity on a match. A missing header
 * yields no result, while a wrong prefix or token fails.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Encodings.Web;

namespace CallaVia.Studio.Mcp;

public sealed class McpBearerOptions : AuthenticationSchemeOptions
{
    public string ExpectedToken { get; set; } = string.Empty;
}

public sealed class McpBearerHandler : AuthenticationHandler<McpBearerOptions>
{
    public McpBearerHandler(IOptionsMonitor<McpBearerOptions> options, ILoggerFactory logger, UrlEncoder encoder) : base(options, logger, encoder) { }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Returning NoResult instead of Fail leaves the request unauthenticated by this scheme
        // rather than rejected.
        if (!Request.Headers.TryGetValue(Microsoft.Net.Http.Headers.HeaderNames.Authorization, out var raw) || raw.Count == 0)
            return Task.FromResult(AuthenticateResult.NoResult());
        var value = raw.ToString();
        // The prefix check is case-sensitive and needs exactly one space, so "bearer abc" fails.
        if (!value.StartsWith("Bearer ", StringComparison.Ordinal)) return Task.FromResult(AuthenticateResult.Fail("Missing Bearer prefix"));
        var presented = value["Bearer ".Length..];
        if (!ConstantTimeEquals(presented, Options.ExpectedToken)) return Task.FromResult(AuthenticateResult.Fail("Invalid token"));
        var identity = new ClaimsIdentity("McpBearer");
        identity.AddClaim(new Claim(ClaimTypes.Name, "mcp-local"));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }

    /// <summary>
    /// Once lengths match, every character is XOR-compared so timing does not reveal where strings
    /// differ; length mismatch still returns early.
    /// </summary>
    private static bool ConstantTimeEquals(string a, string b)
    {
        if (a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }
}
