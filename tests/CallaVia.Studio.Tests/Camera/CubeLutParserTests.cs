/*
 * Checks that a .cube 3D LUT file is parsed into an RGBA tile image whose values are scaled by the
 * file's DOMAIN_MIN/DOMAIN_MAX range, and that malformed files give null instead of a LUT.
 */
using CallaVia.Studio.Camera.Shaders;
using Xunit;

namespace CallaVia.Studio.Tests.Camera;

public class CubeLutParserTests
{
    private static string Write(string text)
    {
        // Each call writes into a new temporary subdirectory, so every test gets its own
        // "test.cube" and tests never share a file.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.cube");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void A_cube_file_becomes_tiles_normalised_by_its_domain()
    {
        // Size 2 with a 0..2 domain: red runs fastest, blue picks the tile.
        var path = Write("""
            TITLE "test"
            # comment
            LUT_3D_SIZE 2
            DOMAIN_MIN 0 0 0
            DOMAIN_MAX 2 2 2
            0 0 0
            2 0 0
            0 2 0
            2 2 0
            0 0 2
            2 0 2
            0 2 2
            1 1 1
            """);

        using var lut = CubeLutParser.LoadCubeFile(path);

        Assert.NotNull(lut);
        // With size 2 there is one 2x2 tile per blue level, laid side by side: 2 tiles across and
        // 1 down, which makes an image 4 pixels wide and 2 high.
        Assert.Equal((2, 2, 1, 4, 2), (lut.LutSize, lut.TilesX, lut.TilesY, lut.ImgWidth, lut.ImgHeight));
        // Index into the RGBA bytes: x = blue * size + red, y = green, with 4 bytes per pixel.
        byte[] Pixel(int x, int y) => lut.RawRgba.AsSpan((y * lut.ImgWidth + x) * 4, 4).ToArray();
        // Entry 1 is "2 0 0". Red 2 over the 0..2 domain gives 1.0, which is stored as 255 at x=1
        // in tile 0.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(1, 0));
        Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(0, 1));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(2, 0));
        // Entry 7 is "1 1 1", the middle of the domain, so each channel is 0.5. It sits at x =
        // 1*2+1 = 3 and y = 1, and the test expects 127.
        Assert.Equal(new byte[] { 127, 127, 127, 255 }, Pixel(3, 1));
        Assert.NotNull(lut.Image);
    }

    [Theory]
    [InlineData("LUT_3D_SIZE 2\n0 0 0\n1 1 1\n")]
    [InlineData("LUT_3D_SIZE two\n0 0 0\n")]
    public void A_malformed_cube_file_gives_no_lut(string text)
    {
        // The first text declares size 2 but gives 2 entries instead of 8. The second has a size
        // that is not a number.
        Assert.Null(CubeLutParser.LoadCubeFile(Write(text)));
    }
}
