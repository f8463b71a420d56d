/*
 * Decides whether a failed hub handshake means the server revoked this client's session. The
 * response must be 401, 403 or 404, and a WWW-Authenticate header value must contain the
 * revocation marker, compared case-insensitively.
 */
using System.Net;

namespace CallaVia.Studio.Alice;

internal static class AliceAuthenticationRejection
{
    private const string AuthenticateHeader = "WWW-Authenticate";
    private const string RevokedSessionMarker = "session_revoked";

    internal static bool IsRevokedSession(
        HttpStatusCode statusCode,
        IReadOnlyDictionary<string, IEnumerable<string>>? headers)
    {
        // Any other status, success included, is never treated as revocation, so other connection
        // failures reach the caller's ordinary error handling.
        if (statusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound))
            return false;
        if (headers is null)
            return false;

        foreach (var (name, values) in headers)
        {
            if (!string.Equals(name, AuthenticateHeader, StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var value in values)
            {
                if (value.Contains(
                    RevokedSessionMarker,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
