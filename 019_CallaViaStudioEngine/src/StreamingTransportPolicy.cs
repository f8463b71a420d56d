/*
 * Turns a user-entered streaming endpoint and protocol choice into a transport contract: a
 * transport kind paired with a format string ("flv", "mpegts" or "hls"). It then builds the final
 * destination URL by placing the stream key in the way each kind expects. Resolve and
 * IsConfigurationValid both go through TryResolve, so they accept and reject the same endpoints.
 * IsConfigurationValid repeats the key checks of BuildTransportUrl as a boolean instead of
 * throwing. ValidateVideoCodec then limits the codec to those declared for the resolved kind.
 */
namespace CallaVia.Studio.Engine;

/// <summary>
///     Policy translating a typed broadcast transport into the fixed FFmpeg contract and exact destination
///     URL framing.
/// </summary>
internal static class StreamingTransportPolicy
{
    private const string RistSessionTimeoutMilliseconds = "2000";
    private const string HlsStreamKeyToken = "{stream_key}";

    /// <summary>
    /// Throwing wrapper over TryResolve, used by BuildTransportUrl so that a URL is never built for
    /// an endpoint that fails to resolve.
    /// </summary>
    internal static StreamingTransportContract Resolve(string endpoint, StreamingProtocol protocol)
    {
        if (TryResolve(endpoint, protocol, out StreamingTransportContract contract))
            return contract;
        throw new ArgumentException("Streaming endpoint scheme does not match the selected protocol. Auto accepts RTMP, RTMPS, SRT or RIST; HLS requires HTTP or HTTPS.", nameof(endpoint));
    }

    internal static string BuildTransportUrl(string endpoint, string streamKey, StreamingProtocol protocol, bool allowEmptyRtmpKey = false)
    {
        StreamingTransportContract contract = Resolve(endpoint, protocol);
        // A null key is treated as empty, so the checks below only need to look at length.
        string key = streamKey ?? string.Empty;
        switch (contract.Kind)
        {
            case StreamingTransportKind.Rtmp:
            case StreamingTransportKind.Rtmps:
                if (string.IsNullOrWhiteSpace(key))
                {
                    // With no key and the flag set, the endpoint is returned unchanged, so the key
                    // is expected to be inside the URL already.
                    if (allowEmptyRtmpKey) return endpoint;
                    throw new ArgumentException("RTMP and RTMPS transports require a stream key.", nameof(streamKey));
                }
                int queryIndex = endpoint.IndexOf('?');
                string serverUrl = queryIndex >= 0 ? endpoint[..queryIndex] : endpoint;
                string query = queryIndex >= 0 ? endpoint[queryIndex..] : string.Empty;
                return serverUrl.TrimEnd('/') + "/" + key + query;
            case StreamingTransportKind.Srt:
                if (key.Length == 0) return endpoint;
                // A streamid in the query and a separate key would collide, so having both is
                // rejected rather than letting one override the other.
                if (ContainsQueryParameter(endpoint, "streamid"))
                    throw new ArgumentException("SRT streamid is already present in the endpoint query; the separate stream key must be empty.", nameof(streamKey));
                return AppendQueryParameter(endpoint, "streamid", Uri.EscapeDataString(key));
            case StreamingTransportKind.Rist:
                if (key.Length > 0)
                    throw new ArgumentException("RIST transport options must be supplied in the endpoint query; a separate stream key is not supported.", nameof(streamKey));
                // An existing session-timeout in the query wins, and only a missing one gets the
                // default "2000".
                return ContainsQueryParameter(endpoint, "session-timeout")
                    ? endpoint
                    : AppendQueryParameter(endpoint, "session-timeout", RistSessionTimeoutMilliseconds);
            case StreamingTransportKind.Hls:
            case StreamingTransportKind.HlsTls:
                int tokenCount = CountOccurrences(endpoint, HlsStreamKeyToken);
                if (key.Length == 0 && tokenCount == 0) return endpoint;
                // Both sides must agree: no key and no token, or a key and exactly one token. A
                // leftover token with no key, or two tokens, would leave an unresolved placeholder
                // in the URL.
                if (key.Length == 0 || tokenCount != 1)
                    throw new ArgumentException("HLS requires exactly one {stream_key} token when a separate stream key is supplied; an unresolved token is not allowed.", nameof(streamKey));
                return endpoint.Replace(HlsStreamKeyToken, Uri.EscapeDataString(key), StringComparison.Ordinal);
            default:
                throw new InvalidOperationException("Resolved streaming transport is unspecified.");
        }
    }

    /// <summary>
    /// Unlike BuildTransportUrl, RTMP uses a whitespace check while SRT, RIST and HLS use only
    /// null-or-empty. This mirrors the length checks there, so a key of " " counts as supplied for
    /// SRT.
    /// </summary>
    internal static bool IsConfigurationValid(string endpoint, string streamKey, StreamingProtocol protocol, bool allowEmptyRtmpKey = false)
    {
        if (!TryResolve(endpoint, protocol, out StreamingTransportContract contract)) return false;
        return contract.Kind switch
        {
            StreamingTransportKind.Rtmp or StreamingTransportKind.Rtmps => allowEmptyRtmpKey || !string.IsNullOrWhiteSpace(streamKey),
            StreamingTransportKind.Srt => string.IsNullOrEmpty(streamKey) || !ContainsQueryParameter(endpoint, "streamid"),
            StreamingTransportKind.Rist => string.IsNullOrEmpty(streamKey),
            StreamingTransportKind.Hls or StreamingTransportKind.HlsTls => IsHlsKeyConfigurationValid(endpoint, streamKey),
            _ => false,
        };
    }

    internal static void ValidateVideoCodec(StreamingTransportContract contract, VideoCodec codec)
    {
        // Enum.IsDefined guards against cast integers that switch arms would silently send to the
        // default arm.
        if (!Enum.IsDefined(contract.Kind) || contract.Kind == StreamingTransportKind.Unspecified)
            throw new ArgumentOutOfRangeException(nameof(contract), "Streaming transport contract is unspecified or unknown.");
        if (!Enum.IsDefined(codec))
            throw new ArgumentOutOfRangeException(nameof(codec), codec, "Unknown streaming video codec.");
        bool declared = contract.Kind switch
        {
            StreamingTransportKind.Rtmp or StreamingTransportKind.Rtmps => codec is VideoCodec.H264 or VideoCodec.Av1 or VideoCodec.Hevc,
            StreamingTransportKind.Srt or StreamingTransportKind.Rist => codec is VideoCodec.H264 or VideoCodec.Hevc,
            StreamingTransportKind.Hls or StreamingTransportKind.HlsTls => codec is VideoCodec.H264 or VideoCodec.Hevc,
            _ => false,
        };
        if (!declared)
            throw new NotSupportedException($"{codec.ToString().ToUpperInvariant()} video is not declared for {contract.Kind} streaming.");
    }

    internal static VideoCodec ResolveRequestedVideoCodec(StreamingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // When a preferred encoder name is set, the codec comes from that name and Settings.Codec
        // is ignored.
        return string.IsNullOrEmpty(settings.PreferredEncoder)
            ? settings.Codec
            : HardwareEncoderChoiceMap.CodecFromEncoderName(settings.PreferredEncoder);
    }

    private static bool TryResolve(string endpoint, StreamingProtocol protocol, out StreamingTransportContract contract)
    {
        contract = default;
        if (!Enum.IsDefined(protocol) || string.IsNullOrWhiteSpace(endpoint) ||
            !Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri) || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.Fragment))
            return false;
        string scheme = uri.Scheme.ToLowerInvariant();
        // An explicit protocol must match its scheme, except that Rtmp also accepts "rtmps" and
        // yields the Rtmps kind. Auto goes through ResolveLegacyScheme, which has no HTTP arm, so
        // HLS is reachable only by choosing Hls.
        contract = protocol switch
        {
            StreamingProtocol.Auto => ResolveLegacyScheme(scheme),
            StreamingProtocol.Rtmp when scheme == "rtmp" => new StreamingTransportContract(StreamingTransportKind.Rtmp, "flv"),
            StreamingProtocol.Rtmp when scheme == "rtmps" => new StreamingTransportContract(StreamingTransportKind.Rtmps, "flv"),
            StreamingProtocol.Rtmps when scheme == "rtmps" => new StreamingTransportContract(StreamingTransportKind.Rtmps, "flv"),
            StreamingProtocol.Srt when scheme == "srt" => new StreamingTransportContract(StreamingTransportKind.Srt, "mpegts"),
            StreamingProtocol.Rist when scheme == "rist" => new StreamingTransportContract(StreamingTransportKind.Rist, "mpegts"),
            StreamingProtocol.Hls when scheme == "http" => new StreamingTransportContract(StreamingTransportKind.Hls, "hls"),
            StreamingProtocol.Hls when scheme == "https" => new StreamingTransportContract(StreamingTransportKind.HlsTls, "hls"),
            _ => default,
        };
        // A match is recognized by a Kind other than Unspecified, which the default arms do not
        // produce.
        return contract.Kind != StreamingTransportKind.Unspecified;
    }

    private static StreamingTransportContract ResolveLegacyScheme(string scheme) => scheme switch
    {
        "rtmp" => new StreamingTransportContract(StreamingTransportKind.Rtmp, "flv"),
        "rtmps" => new StreamingTransportContract(StreamingTransportKind.Rtmps, "flv"),
        "srt" => new StreamingTransportContract(StreamingTransportKind.Srt, "mpegts"),
        "rist" => new StreamingTransportContract(StreamingTransportKind.Rist, "mpegts"),
        _ => default,
    };

    private static bool IsHlsKeyConfigurationValid(string endpoint, string streamKey)
    {
        int tokenCount = CountOccurrences(endpoint, HlsStreamKeyToken);
        // With no key there must be no token, and with a key exactly one, the same rule
        // BuildTransportUrl enforces.
        return string.IsNullOrEmpty(streamKey) ? tokenCount == 0 : tokenCount == 1;
    }

    private static int CountOccurrences(string value, string token)
    {
        int count = 0;
        int index = 0;
        while ((index = value.IndexOf(token, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            // Skipping the whole token length counts non-overlapping matches only.
            index += token.Length;
        }
        return count;
    }

    private static bool ContainsQueryParameter(string endpoint, string parameterName)
    {
        // A bare "?" at the end means there is no query to scan.
        int queryIndex = endpoint.IndexOf('?');
        if (queryIndex < 0 || queryIndex == endpoint.Length - 1) return false;
        ReadOnlySpan<char> query = endpoint.AsSpan(queryIndex + 1);
        while (!query.IsEmpty)
        {
            int separatorIndex = query.IndexOf('&');
            ReadOnlySpan<char> pair = separatorIndex >= 0 ? query[..separatorIndex] : query;
            int equalsIndex = pair.IndexOf('=');
            ReadOnlySpan<char> name = equalsIndex >= 0 ? pair[..equalsIndex] : pair;
            // Only the name is compared, case-insensitively, and the value is ignored. A pair
            // without "=", as in "?streamid&x=1", still counts as present.
            if (name.Equals(parameterName.AsSpan(), StringComparison.OrdinalIgnoreCase)) return true;
            if (separatorIndex < 0) break;
            query = query[(separatorIndex + 1)..];
        }
        return false;
    }

    private static string AppendQueryParameter(string endpoint, string parameterName, string encodedValue)
    {
        string separator = endpoint[^1] is '?' or '&' ? string.Empty : endpoint.Contains('?') ? "&" : "?";
        return endpoint + separator + parameterName + "=" + encodedValue;
    }
}
