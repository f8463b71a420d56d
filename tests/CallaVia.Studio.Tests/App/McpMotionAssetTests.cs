/*
 * Tests the MCP motion asset service's temporary import store against a private temp directory and
 * a controllable clock. CreateService passes the directory and a delegate that reads _now. A test
 * can then advance time by adding to the field and observe expiry without waiting. Dispose deletes
 * the directory recursively.
 */
using CallaVia.Studio.Services.Mcp;
using SkiaSharp;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class McpMotionAssetTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("callavia-motion-assets-");
    /// <summary>
    /// Starting instant for the service clock; tests move it forward to trigger expiry.
    /// </summary>
    private DateTimeOffset _now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    public void Dispose() => _root.Delete(recursive: true);

    private McpMotionAssetService CreateService() => new(null!, new McpMotionDocumentService(() => null), _root.FullName, () => _now);

    /// <summary>
    /// Encodes a 3x2 bitmap as PNG and then as base64, the form the "bytes" source takes.
    /// </summary>
    private static string Png()
    {
        using var bitmap = new SKBitmap(3, 2);
        bitmap.Erase(SKColors.Orange);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return Convert.ToBase64String(data.ToArray());
    }

    [Fact]
    public async Task ImportedImageIsCachedReusedOnRetryAndExpires()
    {
        using var service = CreateService();
        var token = TestContext.Current.CancellationToken;

        var asset = await service.ImportAsync("bytes", Png(), "test", token);
        // The same bytes with the same caller label return the existing asset, while a different
        // label gets a new one, so two assets are listed.
        var retry = await service.ImportAsync("bytes", Png(), "test", token);
        var other = await service.ImportAsync("bytes", Png(), "someone else", token);

        Assert.Equal((3, 2, "image/png"), (asset.Width, asset.Height, asset.MimeType));
        Assert.Equal(asset.AssetRef, retry.AssetRef);
        Assert.NotEqual(asset.AssetRef, other.AssetRef);
        Assert.Equal(2, service.ListTemporaryAssets().Count);
        // Exactly one file on disk is named after the asset reference, whatever its extension.
        Assert.Single(Directory.GetFiles(_root.FullName, asset.AssetRef + ".*"));

        // Advancing the clock by exactly Lifetime expires both assets: the listing empties, their
        // files are deleted, and Release then finds nothing.
        _now += McpMotionAssetService.Lifetime;
        Assert.Empty(service.ListTemporaryAssets());
        Assert.Empty(Directory.GetFiles(_root.FullName));
        Assert.False(service.Release(asset.AssetRef));
    }

    [Fact]
    public async Task ImportRefusesOtherSourcesAndNonImages()
    {
        using var service = CreateService();
        var token = TestContext.Current.CancellationToken;

        await Assert.ThrowsAsync<ArgumentException>(() => service.ImportAsync("file", "/etc/passwd", "", token));
        await Assert.ThrowsAsync<ArgumentException>(() => service.ImportAsync("https", "http://example.org/a.png", "", token));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.ImportAsync("bytes", Convert.ToBase64String("not an image"u8.ToArray()), "", token));
        // None of the refused imports leaves an asset behind.
        Assert.Empty(service.ListTemporaryAssets());
    }
}
