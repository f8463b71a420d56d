/*
 * Holds the HLS rules shared by muxer setup and uploads: the option set for FFmpeg's HLS muxer,
 * and the check that a child output URI stays inside the root endpoint's directory.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CallaVia.Studio.Engine.FFmpeg;
using CallaVia.Studio.Engine.Output.Streaming;
namespace CallaVia.Studio.Engine.FFmpeg.Streaming;
static class HlsStreamingMuxerPolicy
{
    internal static IReadOnlyDictionary<string, string> CreateHeaderOptions(
        StreamingTransportContract transport, int keyframeIntervalSeconds, int connectionTimeoutSeconds)
    {
        if (!transport.IsHls) throw new ArgumentException("HLS muxer options require an HLS transport contract.", nameof(transport));
        if (keyframeIntervalSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(keyframeIntervalSeconds), keyframeIntervalSeconds, "HLS segment duration must match a positive encoder keyframe interval.");
        // The product is computed before the sign check, and a long product of an int and
        // 1,000,000 cannot overflow. Example: 30 s gives 30,000,000 us, which fits int.MaxValue;
        // anything above 2,147 s is rejected.
        long socketTimeoutMicroseconds = checked((long)connectionTimeoutSeconds * 1_000_000L);
        if (connectionTimeoutSeconds <= 0 || socketTimeoutMicroseconds > int.MaxValue)
            throw new ArgumentOutOfRangeException(
                nameof(connectionTimeoutSeconds), connectionTimeoutSeconds,
                "HLS socket timeout must be positive and fit FFmpeg's INT_MAX duration bound.");
        var options = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["method"] = "PUT",
            ["http_persistent"] = "0",
            ["ignore_io_errors"] = "0",
            ["hls_time"] = keyframeIntervalSeconds.ToString(CultureInfo.InvariantCulture),
            ["hls_segment_type"] = "mpegts",
            ["hls_start_number_source"] = "epoch_us",
            ["hls_flags"] = "independent_segments+discont_start",
            ["timeout"] = socketTimeoutMicroseconds.ToString(CultureInfo.InvariantCulture) + "us"
        };
        return new ReadOnlyDictionary<string, string>(options);
    }

    internal static bool IsChildEndpointAllowed(string rootEndpoint, string childEndpoint)
    {
        // Both URIs must be absolute and have no fragment, and they must agree on scheme, host
        // (ignoring case), port and user info; the root must be HTTP or HTTPS.
        if (!Uri.TryCreate(rootEndpoint, UriKind.Absolute, out var root) ||
            !Uri.TryCreate(childEndpoint, UriKind.Absolute, out var child) || !IsHttpScheme(root.Scheme) ||
            !string.IsNullOrEmpty(root.Fragment) || !string.IsNullOrEmpty(child.Fragment) ||
            !string.Equals(root.Scheme, child.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(root.IdnHost, child.IdnHost, StringComparison.OrdinalIgnoreCase) ||
            root.Port != child.Port || !string.Equals(root.UserInfo, child.UserInfo, StringComparison.Ordinal) ||
            !TryGetSafeAbsolutePath(root, out string rootPath) ||
            !TryGetSafeAbsolutePath(child, out string childPath))
            return false;
        int last = rootPath.LastIndexOf('/');
        // The prefix is the root path up to and including its last slash: root /live/index.m3u8
        // allows /live/seg1.ts and /live/a/b.ts but not /other/seg1.ts.
        var prefix = (last < 0 ? "/" : rootPath[..(last + 1)]);
        return childPath.StartsWith(prefix, StringComparison.Ordinal);
    }

    private static bool TryGetSafeAbsolutePath(Uri endpoint, out string absolutePath)
    {
        string escaped = endpoint.GetComponents(UriComponents.Path, UriFormat.UriEscaped);
        try
        {
            // An encoded slash or backslash would hide extra path levels, so it is refused before
            // decoding.
            if (escaped.Contains("%2f", StringComparison.OrdinalIgnoreCase) || escaped.Contains("%5c", StringComparison.OrdinalIgnoreCase)) { absolutePath = string.Empty; return false; }
            absolutePath = "/" + Uri.UnescapeDataString(escaped);
            if (absolutePath.Contains('\\')) return false;
            // A path that still changes on a second decode was double-encoded: %252e%252e decodes
            // to %2e%2e here and would become .. on the next decode.
            if (!string.Equals(Uri.UnescapeDataString(absolutePath), absolutePath, StringComparison.Ordinal)) return false;
            // Dot segments are checked after decoding, so encoded forms such as %2e%2e are caught
            // too.
            foreach (var segment in absolutePath.Split('/'))
                if (segment is "." or "..") return false;
            return true;
        }
        catch (UriFormatException)
        {
            absolutePath = string.Empty;
            return false;
        }
    }

    private static bool IsHttpScheme(string scheme) => scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
        scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
}
