/*
 * Decides whether a streaming endpoint may be stored outside the secret store, and builds the form
 * that may be. ContainsSensitiveData flags an endpoint that has user info, a path other than "/",
 * a fragment, or any query name outside the allow-list. GetPersistenceEndpoint keeps only the
 * scheme and authority, then re-appends only allowed query parameters. Both query walks share
 * IsSensitiveQueryName for their decision.
 */
using System;
using System.Collections.Frozen;

namespace CallaVia.Studio.Domain.Output;

/// <summary>
/// Общая политика длительного хранения стриминговых адресов.
/// Sidecar и прокальный JSON могут переживать пересоздание контейнера, поэтому
/// содержат только транспортное имя ingest без credentials, query и secret-token-а.
/// </summary>
public static class StreamingEndpointPersistencePolicy
{
    /// <summary>
    /// The allow-list of query names that may be stored. Matching ignores case, so "Latency" and
    /// "LATENCY" both pass.
    /// </summary>
    private static readonly FrozenSet<string> PersistableQueryNames = FrozenSet.ToFrozenSet(
        [
            "buffer",
            "connect_timeout",
            "fifo_size",
            "latency",
            "listen_timeout",
            "log_level",
            "maxbw",
            "mode",
            "overrun_nonfatal",
            "packet_size",
            "peerlatency",
            "pkt_size",
            "profile",
            "rcvlatency",
            "rw_timeout",
            "timeout",
            "tlpktdrop",
            "transtype"
        ],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Возвращает true для endpoint-адресов с учётными данными, path, query или fragment.
    /// </summary>
    public static bool ContainsSensitiveData(string endpoint)
    {
        // Blank input carries nothing to hide.
        if (string.IsNullOrWhiteSpace(endpoint))
            return false;

        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ||
            string.IsNullOrEmpty(uri.Scheme) ||
            string.IsNullOrEmpty(uri.Host))
        {
            // Input that is not an absolute URI with a scheme and host counts as sensitive.
            // GetPersistenceEndpoint returns empty for the same input, so such text is never
            // stored in either form.
            return true;
        }

        var hasSensitiveAddressParts = !string.IsNullOrEmpty(uri.UserInfo) ||
                                       (uri.AbsolutePath is not ("" or "/"));
        return hasSensitiveAddressParts ||
               !string.IsNullOrEmpty(uri.Fragment) ||
               HasSensitiveQuery(uri.Query);
    }

    /// <summary>
    /// Возвращает transport-only адрес без user-info, path, query и fragment.
    /// Транспортно значимые query-параметры сохраняются.
    /// </summary>
    public static string GetPersistenceEndpoint(string endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return string.Empty;

        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ||
            string.IsNullOrEmpty(uri.Scheme) ||
            string.IsNullOrEmpty(uri.Host))
        {
            return string.Empty;
        }

        var transportOnly = new UriBuilder(uri)
        {
            UserName = string.Empty,
            Password = string.Empty,
            Path = "/",
            Query = string.Empty,
            Fragment = string.Empty
        }.Uri.GetLeftPart(UriPartial.Authority);

        var transportQuery = FilterQuery(uri.Query);
        return transportQuery.Length == 0 ? transportOnly : transportOnly + "?" + transportQuery;
    }

    /// <summary>
    /// Возвращает true для query-параметров, которым нельзя доверять вне секретного хранилища.
    /// </summary>
    public static bool IsSensitiveQueryName(string encodedName)
    {
        try
        {
            // Names are percent-decoded before lookup, so "%6Datency" is read as "latency" and
            // allowed. A name that fails to decode counts as sensitive.
            return !PersistableQueryNames.Contains(Uri.UnescapeDataString(encodedName));
        }
        catch (UriFormatException)
        {
            return true;
        }
    }

    private static string FilterQuery(string query)
    {
        var span = query.AsSpan();
        // The leading '?' from Uri.Query is dropped so that the first name is read correctly.
        if (!span.IsEmpty && span[0] == '?')
            span = span[1..];
        if (span.IsEmpty)
            return string.Empty;

        var result = new System.Text.StringBuilder(span.Length);
        while (!span.IsEmpty)
        {
            var separatorIndex = span.IndexOf('&');
            var parameter = separatorIndex >= 0 ? span[..separatorIndex] : span;
            var equalsIndex = parameter.IndexOf('=');
            var name = equalsIndex >= 0 ? parameter[..equalsIndex] : parameter;
            // An empty name, as in "a=1&&b=2", is not on the list. FilterQuery drops it, and
            // HasSensitiveQuery reports it.
            if (!IsSensitiveQueryName(name.ToString()))
            {
                if (result.Length > 0)
                    result.Append('&');
                // The allowed parameter is copied as written, with its value still encoded.
                result.Append(parameter);
            }

            if (separatorIndex < 0)
                break;
            span = span[(separatorIndex + 1)..];
        }

        return result.ToString();
    }

    private static bool HasSensitiveQuery(string query)
    {
        var span = query.AsSpan();
        if (!span.IsEmpty && span[0] == '?')
            span = span[1..];

        while (!span.IsEmpty)
        {
            var separatorIndex = span.IndexOf('&');
            var parameter = separatorIndex >= 0 ? span[..separatorIndex] : span;
            var equalsIndex = parameter.IndexOf('=');
            var name = equalsIndex >= 0 ? parameter[..equalsIndex] : parameter;
            // Returns at the first disallowed name.
            if (IsSensitiveQueryName(name.ToString()))
                return true;

            if (separatorIndex < 0)
                break;
            span = span[(separatorIndex + 1)..];
        }

        return false;
    }
}
