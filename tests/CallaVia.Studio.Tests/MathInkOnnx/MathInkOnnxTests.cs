/*
 * Checks three math-ink pieces separately. InkRasterizer turns a MathInkDocument into a planar
 * float image. MathTokenizer decodes ids through a tokenizer.json written to a temporary
 * directory. Pix2TextMathInkRecognizer refuses model files whose SHA-256 does not match. Each test
 * that writes files makes its own temporary directory and deletes it recursively in finally, so a
 * failed assertion still cleans up.
 */
using CallaVia.Studio.Domain.MathInk;
using CallaVia.Studio.MathInk.Onnx;
using Xunit;

namespace CallaVia.Studio.Tests.MathInkOnnx;

public class MathInkOnnxTests
{
    /// <summary>
    /// Builds a straight two-point stroke from (0,0) to (100,0) with optional erase contours, so
    /// the rasterizer tests vary only the erasing.
    /// </summary>
    private static MathInkStroke Line(IReadOnlyList<IReadOnlyList<MathInkPoint>>? erase = null)
        => new([new(0, 0), new(100, 0)], 3, erase);

    [Fact]
    public void RasterizerDrawsStrokesIntoThePlanarInput()
    {
        float[] pixels = InkRasterizer.Prepare(new MathInkDocument([Line()]));

        const int plane = InkRasterizer.ImageSize * InkRasterizer.ImageSize;
        // The result is three planes of ImageSize squared values each. The pixel at each plane's
        // centre lies on the stroke and reads -1 to two decimal places in all three planes, while
        // index 0, a corner of the first plane, stays at 1. So ink maps to -1 and background to 1.
        Assert.Equal(3 * plane, pixels.Length);
        int centre = InkRasterizer.ImageSize / 2 * InkRasterizer.ImageSize + InkRasterizer.ImageSize / 2;
        Assert.All(new[] { 0, plane, 2 * plane }, offset => Assert.Equal(-1f, pixels[offset + centre], 2));
        Assert.Equal(1f, pixels[0]);
    }

    [Fact]
    public void AnEraseContourClipsOnlyItsOwnStroke()
    {
        // This rectangle reaches from (-20,-20) to (120,20) and encloses the whole line.
        MathInkPoint[] box = [new(-20, -20), new(120, -20), new(120, 20), new(-20, 20)];

        float[] erased = InkRasterizer.Prepare(new MathInkDocument([Line([box])]));
        float[] redrawn = InkRasterizer.Prepare(new MathInkDocument([Line([box]), Line()]));

        // The erased stroke alone rasterizes to background everywhere. Adding an unerased copy of
        // the same line brings negative ink values back, because the contour belongs to the first
        // stroke only.
        Assert.All(erased, value => Assert.Equal(1f, value));
        Assert.Contains(redrawn, value => value < 0);
    }

    [Fact]
    public void RasterizerRejectsDocumentsItCannotDraw()
    {
        // Three collinear points enclose no area, so as an erase contour this is refused.
        MathInkPoint[] flat = [new(0, 0), new(10, 0), new(20, 0)];
        // Each of these must throw ArgumentException: an empty document, a one-point stroke with a
        // zero second argument, a NaN coordinate, and the degenerate erase contour.
        Assert.Throws<ArgumentException>(() => InkRasterizer.Prepare(new MathInkDocument([])));
        Assert.Throws<ArgumentException>(() => InkRasterizer.Prepare(new MathInkDocument([new([new(0, 0)], 0)])));
        Assert.Throws<ArgumentException>(() => InkRasterizer.Prepare(new MathInkDocument([new([new(double.NaN, 0)])])));
        Assert.Throws<ArgumentException>(() => InkRasterizer.Prepare(new MathInkDocument([Line([flat])])));
    }

    /// <summary>
    /// Writes a minimal tokenizer.json with the given model type, BPE by default, a small vocab
    /// with special tokens and a ByteLevel decoder, and returns its path. The triple-dollar raw
    /// string keeps single braces as literal JSON while {{{model}}} interpolates.
    /// </summary>
    private static string Tokenizer(string dir, string model = "BPE")
    {
        string path = Path.Combine(dir, "tokenizer.json");
        File.WriteAllText(path, $$$"""
            {"model":{"type":"{{{model}}}","vocab":{"<s>":0,"<pad>":1,"</s>":2,"<unk>":3,"<mask>":4,
              "x":5,"\u0120+":6,"\u01201":7,"\u00ce":8,"\u00b1":9}},
             "decoder":{"type":"ByteLevel"}}
            """);
        return path;
    }

    [Fact]
    public void TokenizerDecodesByteLevelTokensAcrossTokenBoundaries()
    {
        var dir = Directory.CreateTempSubdirectory("mathink").FullName;
        try
        {
            var tokenizer = new MathTokenizer(Tokenizer(dir));
            // 8 and 9 are the two UTF-8 bytes of α; 0, 1, 2 and 4 are special ids that print nothing.
            Assert.Equal("x + 1α", tokenizer.Decode([0, 5, 6, 7, 4, 8, 9, 1, 2]));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void TokenizerRefusesUnknownIdsAndOtherTokenizerKinds()
    {
        var dir = Directory.CreateTempSubdirectory("mathink").FullName;
        try
        {
            var tokenizer = new MathTokenizer(Tokenizer(dir));
            // Decoding refuses the <unk> id 3 even though it is in the vocab, and id 99, which has
            // no entry at all.
            Assert.Throws<InvalidDataException>(() => tokenizer.Decode([5, 3]));
            Assert.Throws<InvalidDataException>(() => tokenizer.Decode([5, 99]));
            // A model type other than BPE is refused when the tokenizer is constructed.
            Assert.Throws<InvalidDataException>(() => new MathTokenizer(Tokenizer(dir, "WordPiece")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AModelWhoseHashDoesNotMatchTheManifestIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory("mathink").FullName;
        try
        {
            // Both model files hold the same two bytes, whose hash the recognizer rejects. The
            // message must name the hash kind and the encoder file.
            File.WriteAllBytes(Path.Combine(dir, "encoder_model.onnx"), [8, 7]);
            File.WriteAllBytes(Path.Combine(dir, "decoder_model.onnx"), [8, 7]);
            Tokenizer(dir);

            var error = Assert.Throws<InvalidDataException>(
                () => new Pix2TextMathInkRecognizer(dir, MathInkExecutionMode.Cpu, diagnostics: null));
            Assert.Contains("SHA-256", error.Message);
            Assert.Contains("encoder_model.onnx", error.Message);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
