using System.Globalization;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

/// <summary>
/// Addresses of the bundled map page (media/map/index.html beside the program): the view travels
/// in the query as lat, lon, z and style, the keys BrowserProperties reads back.
/// </summary>
internal static class MapUrlBuilder
{
    private static string PagePath => Path.Combine(AppContext.BaseDirectory, "media", "map", "index.html");

    internal static string DefaultUrl() => Build(
        BrowserProperties.DefaultMapLatitude,
        BrowserProperties.DefaultMapLongitude,
        BrowserProperties.DefaultMapZoom,
        0);

    internal static string BuildUrl(BrowserProperties properties) => Build(
        properties.MapLatitude,
        properties.MapLongitude,
        properties.MapZoom,
        properties.MapStyleIndex);

    /// <summary>True for an address of the bundled map page, wherever the program is installed.</summary>
    internal static bool IsMapUrl(string? address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
            return false;
        var path = (uri.IsFile ? uri.LocalPath : uri.AbsolutePath).Replace('\\', '/');
        return path.EndsWith("/media/map/index.html", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith("/assets/map/index.html", StringComparison.OrdinalIgnoreCase);
    }

    private static string Build(double latitude, double longitude, int zoom, int styleIndex) =>
        new UriBuilder(new Uri(PagePath))
        {
            Query = string.Create(CultureInfo.InvariantCulture,
                $"lat={latitude:R}&lon={longitude:R}&z={zoom}&style={(styleIndex == 1 ? "topographic" : "minimal")}")
        }.Uri.AbsoluteUri;
}
