/*
 * Checks that OfflineDocumentResources serves only the in-memory files it was given, and only
 * under the origin returned by BeginNavigation. A recorded load failure is raised later by
 * ThrowIfFailed.
 */
using System.Text;
using CallaVia.Studio.Browser;
using Xunit;

namespace CallaVia.Studio.Tests.Browser;

public class OfflineDocumentResourcesTests
{
    [Fact]
    public void ServesHeldResourcesOnItsOriginAndRefusesTheRest()
    {
        var resources = new OfflineDocumentResources(new Dictionary<string, byte[]>
        {
            ["doc/index.html"] = Encoding.UTF8.GetBytes("<p>hi</p>"),
            ["doc/style.css"] = Encoding.UTF8.GetBytes("p{}"),
        }, trustedScripts: false);

        var url = resources.BeginNavigation("doc/index.html");
        // The origin is the navigation URL cut before its first "doc/", so resource URLs are
        // rebuilt on the same origin.
        var origin = url[..(url.IndexOf("doc/", StringComparison.Ordinal))];

        Assert.True(resources.TryGet(origin + "doc/style.css", out var css, out var mime));
        Assert.Equal("p{}", Encoding.UTF8.GetString(css));
        Assert.Equal("text/css", mime);
        Assert.False(resources.TryGet(origin + "doc/missing.js", out _, out _));
        // The same path under another origin is refused.
        Assert.False(resources.TryGet("https://example.invalid/doc/style.css", out _, out _));
        // Navigating to a path that is not held throws instead of returning a URL.
        Assert.Throws<FileNotFoundException>(() => resources.BeginNavigation("doc/other.html"));

        resources.RecordFailure(origin + "doc/missing.js");
        // A failure recorded for any URL makes ThrowIfFailed raise InvalidDataException
        // afterwards.
        Assert.Throws<InvalidDataException>(resources.ThrowIfFailed);
    }
}
