/*
 * Decides whether a subresource request should be cancelled because it targets a known analytics
 * collection endpoint. Only absolute http or https requests that are neither top-level navigations
 * nor downloads are checked. A host match picks the provider, and a path match picks its
 * collection endpoint.
 */
using System;
using System.Collections.Frozen;
namespace CallaVia.Studio.Browser;
internal static class BrowserPrivacyPolicy
{
    private static readonly System.Collections.Frozen.FrozenSet<string> MetricaCollectors = System.Collections.Frozen.FrozenSet.ToFrozenSet(new string[20]
    {
        "mc.yandex.ru", "mc.yandex.az", "mc.yandex.by", "mc.yandex.co.il", "mc.yandex.com", "mc.yandex.com.am", "mc.yandex.com.ge", "mc.yandex.com.tr", "mc.yandex.ee", "mc.yandex.fr",
        "mc.yandex.kg", "mc.yandex.kz", "mc.yandex.lt", "mc.yandex.lv", "mc.yandex.md", "mc.yandex.tj", "mc.yandex.tm", "mc.yandex.uz", "mc.webvisor.com", "mc.webvisor.org"
    }, System.StringComparer.OrdinalIgnoreCase);

    internal static bool ShouldBlockKnownAnalyticsRequest(string url, bool isTopLevelNavigation, bool isDownload)
    {
        // Navigations and downloads are never blocked, so opening one of these hosts directly
        // still works.
        if (isTopLevelNavigation || isDownload || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }
        // IdnHost gives the ASCII form, and trailing dots are trimmed so that "mc.yandex.ru."
        // still matches the set.
        string host = uri.IdnHost.TrimEnd('.');
        // The Path component carries no leading slash, which is why the comparisons below use
        // "g/collect" and "watch".
        string path = uri.GetComponents(UriComponents.Path, UriFormat.Unescaped);
        if (host.Equals("google-analytics.com", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".google-analytics.com", StringComparison.OrdinalIgnoreCase) || host.Equals("analytics.google.com", StringComparison.OrdinalIgnoreCase))
        {
            return path.Equals("g/collect", StringComparison.Ordinal);
        }
        if (MetricaCollectors.Contains(host))
        {
            if (!path.Equals("watch", StringComparison.Ordinal))
            {
                return path.StartsWith("watch/", StringComparison.Ordinal);
            }
            return true;
        }
        return false;
    }
}
