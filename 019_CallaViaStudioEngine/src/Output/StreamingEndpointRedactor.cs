using System;
using System.Text;
using CallaVia.Studio.Domain.Output;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Returns an endpoint string safe to place in normal engine diagnostics,
/// operator progress records, UI snapshots, and profile export flows.
/// </summary>
/// <remarks>
/// UserInfo is removed and values of sensitive query parameters are masked.
/// Unparseable endpoints have the query after the first '?' redacted the same way.
/// A caller may optionally redact a known secret anywhere in the endpoint.
/// </remarks>
public static class StreamingEndpointRedactor
{
    /// <summary>
    /// Blank input returns an empty string, so the result is never null.
    /// </summary>
    public static string Redact(string? endpoint, string? knownSecret = null)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return string.Empty;

        var text = endpoint;
        // The known secret is masked first, so it is hidden even in parts that are not a query or
        // user info.
        if (!string.IsNullOrEmpty(knownSecret))
            text = text.Replace(knownSecret, "***", StringComparison.Ordinal);

        // Text that is not an absolute URI only has its query masked; user info in it is left as
        // it is.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
            return RedactQueryFallback(text);

        // UriBuilder re-serializes the URI, so the output can differ in form from the input, e.g.
        // escaping or a trailing slash.
        return new UriBuilder(uri)
        {
            UserName = string.Empty,
            Password = string.Empty,
            Query = RedactQuery(uri.Query)
        }.Uri.AbsoluteUri;
    }

    private static string RedactQueryFallback(string endpoint)
    {
        var queryStart = endpoint.IndexOf('?', StringComparison.Ordinal);
        return queryStart < 0
            ? endpoint
            : endpoint[..(queryStart + 1)] + RedactQuery(endpoint[(queryStart + 1)..]);
    }

    private static string RedactQuery(string query)
    {
        var remaining = query.AsSpan();
        // Uri.Query keeps its leading '?', while the fallback path passes the query without it.
        if (!remaining.IsEmpty && remaining[0] == '?') remaining = remaining[1..];
        if (remaining.IsEmpty) return string.Empty;
        var builder = new StringBuilder(remaining.Length);
        // Splits on '&' and keeps every separator, so empty parts such as "a=1&&b=2" survive
        // unchanged.
        while (true)
        {
            var separator = remaining.IndexOf('&');
            var part = separator < 0 ? remaining : remaining[..separator];
            AppendRedactedQueryPart(builder, part);
            if (separator < 0) break;
            builder.Append('&');
            remaining = remaining[(separator + 1)..];
        }
        return builder.ToString();
    }

    private static void AppendRedactedQueryPart(StringBuilder destination, ReadOnlySpan<char> part)
    {
        // Only the name before the first '=' is checked; a name with no '=' is kept, and a
        // sensitive one gets no mask.
        var valueStart = part.IndexOf('=');
        var name = valueStart < 0 ? part : part[..valueStart];
        if (!StreamingEndpointPersistencePolicy.IsSensitiveQueryName(name.ToString()))
        {
            destination.Append(part);
            return;
        }

        // The sensitive name is kept and its whole value becomes "***", e.g. "key=abc" becomes
        // "key=***".
        destination.Append(name);
        if (valueStart >= 0) destination.Append("=***");
    }
}
