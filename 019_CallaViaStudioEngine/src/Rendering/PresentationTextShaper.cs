using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarfBuzzSharp;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// OpenType text measurement and shaping through HarfBuzz.
///
/// The shaping buffer and font wrapper are owned by one shaper instance and
/// released together in <see cref="Dispose"/>.
/// </summary>
internal sealed partial class PresentationTextShaper : IDisposable
{
    /// <summary>
    /// With kerning disabled only the legacy <c>kern</c> feature is turned off;
    /// other positioning lookups stay active.
    /// </summary>
    private static readonly Feature[] NoKerning = [Feature.Parse("kern=0")];

    /// <summary>
    /// Keyed weakly by typeface, so a cached resolution lives only as long as its typeface.
    /// </summary>
    private static readonly ConditionalWeakTable<SKTypeface, NamedVariation> NamedVariations = new();

    private readonly Font _font;
    private readonly HarfBuzzSharp.Buffer _buffer;
    private readonly int _unitsPerEm;

    /// <summary>
    /// Points the shaping font to a named variable instance selected by
    /// <see cref="ApplyNamedVariation"/>. The managed HarfBuzzSharp Font API
    /// does not expose fvar named instances, so the native setter is used.
    /// </summary>
    [LibraryImport("libHarfBuzzSharp", EntryPoint = "hb_font_set_var_named_instance")]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void SetNamedInstance(nint font, uint instanceIndex);

    /// <param name="typeface">Face selected for the exact SKFont that will be measured or drawn.</param>
    internal PresentationTextShaper(SKTypeface typeface)
    {
        _unitsPerEm = typeface.UnitsPerEm;
        if (_unitsPerEm <= 0)
        {
            // A face without positive metrics cannot produce reliable shaping.
            throw new InvalidDataException("Invalid font units per em.");
        }

        // The blob and face wrappers are released when the constructor ends; only _font is kept.
        using var blob = typeface.OpenStream(out var faceIndex).ToHarfBuzzBlob();
        using var face = new Face(blob, faceIndex);
        _font = new Font(face);
        try
        {
            // Store OpenType units and let SKFont own the em size.
            _font.SetScale(_unitsPerEm, _unitsPerEm);
            _font.SetFunctionsOpenType();
            ApplyNamedVariation(typeface, _font);
            _buffer = new HarfBuzzSharp.Buffer();
        }
        catch
        {
            // _buffer is created last, so a throw at any earlier step leaves only the font to
            // release here.
            _font.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Selects the named instance that matches the typeface's style, so that
    /// shaping uses the same variation as the drawn glyphs.
    /// </summary>
    private static void ApplyNamedVariation(SKTypeface typeface, Font font)
    {
        // Resolve the named instance once per typeface and reuse the result
        // for every shaper that consumes this typeface.
        var cached = NamedVariations.GetValue(typeface, static candidate => ResolveNamedVariation(candidate));
        if (cached.Index is { } selected)
        {
            SetNamedInstance(font.Handle, selected);
            // The native setter receives the managed Font handle. Keep the
            // wrapper rooted until it returns.
            GC.KeepAlive(font);
        }
    }

    internal readonly record struct ShapedText(uint[] Codepoints, uint[] Clusters, SKPoint[] Points, float Width, float[] Advances);

    /// <param name="Index">Named instance index selected by the resolver, or <see langword="null"/> for the default instance.</param>
    private sealed record NamedVariation(uint? Index);

    private static NamedVariation ResolveNamedVariation(SKTypeface typeface)
    {
        static ushort U16(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset, 2));
        // If either table is missing or shorter than its fixed header, shaping uses the default
        // instance.
        if (!typeface.TryGetTableData(0x66766172, out var fvar) || fvar.Length < 16
            || !typeface.TryGetTableData(0x6e616d65, out var name) || name.Length < 6)
        {
            return new NamedVariation(null);
        }

        var axesOffset = U16(fvar, 4);
        var axisCount = U16(fvar, 8);
        var axisSize = U16(fvar, 10);
        var instanceCount = U16(fvar, 12);
        var instanceSize = U16(fvar, 14);
        // Computed in long because axisCount * axisSize can reach 65535 * 65535, which overflows
        // int.
        var instancesOffset = axesOffset + (long)axisCount * axisSize;
        // Every instance record needs 4 header bytes plus 4 bytes per axis coordinate. The final
        // bound keeps every instance read below inside fvar.
        if (U16(fvar, 0) != 1 || axesOffset < 16 || axisCount == 0 || axisSize < 20
            || instanceSize < 4u + axisCount * 4u
            || instancesOffset + (long)instanceCount * instanceSize > fvar.Length)
            return new NamedVariation(null);
        var hasUnsupportedAxis = false;
        for (var i = 0; i < axisCount; i++)
        {
            var tag = BinaryPrimitives.ReadUInt32BigEndian(fvar.AsSpan(axesOffset + i * axisSize, 4));
            // Either of these two axis tags blocks the upright fallback in the final selection.
            if (tag is 0x6974616c or 0x736c6e74)
                hasUnsupportedAxis = true;
        }

        // Collect the style names of faces with the typeface's weight and
        // width: those with its slant, and the upright ones.
        var regular = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normal = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var styles = SKFontManager.Default.GetFontStyles(typeface.FamilyName))
        for (var index = 0; index < styles.Count; index++) using (var candidate = styles[index])
        {
            if (candidate.Weight != typeface.FontWeight || candidate.Width != typeface.FontWidth) continue;
            if (candidate.Slant == typeface.FontSlant) regular.Add(styles.GetStyleName(index));
            if (candidate.Slant == SKFontStyleSlant.Upright) normal.Add(styles.GetStyleName(index));
        }

        var names = new HashSet<ushort>();
        var normalNames = new HashSet<ushort>();
        var platformRecords = U16(name, 2);
        var stringOffset = U16(name, 4);
        // The header is 6 bytes and each name record is 12 bytes. All records must fit before any
        // are read.
        if (6u + platformRecords * 12u > name.Length) return new NamedVariation(null);
        for (var i = 0; i < platformRecords; i++)
        {
            var record = 6 + i * 12;
            var platformId = U16(name, record);
            if (platformId is 0 or 3)
            {
                var nameId = U16(name, record + 6);
                var length = U16(name, record + 8);
                var offset = stringOffset + U16(name, record + 10);
                // An odd byte count cannot be UTF-16. The bound is written as a subtraction so the
                // string always ends inside the table.
                if ((length & 1) == 0 && offset <= name.Length - length)
                {
                    // OpenType Unicode and Windows name records use UTF-16BE.
                    var value = System.Text.Encoding.BigEndianUnicode.GetString(name, offset, length);
                    if (regular.Contains(value)) names.Add(nameId);
                    if (normal.Contains(value)) normalNames.Add(nameId);
                }
            }
        }

        uint? match = null;
        uint? normalMatch = null;
        var count = 0;
        var normalCount = 0;
        for (uint i = 0; i < instanceCount; i++)
        {
            // The first two bytes of each instance record hold its subfamily name id.
            var nameId = U16(fvar, (int)(instancesOffset + i * instanceSize));
            if (names.Contains(nameId))
            {
                match = i;
                count++;
            }
            if (normalNames.Contains(nameId))
            {
                normalMatch = i;
                normalCount++;
            }
        }

        // A single instance whose name matches the typeface's own slant wins, and several matches
        // are ambiguous and give the default. Only when none match does a single upright match
        // apply, and only if no blocking axis exists.
        return new NamedVariation(count > 0 ? count == 1 ? match : null : !hasUnsupportedAxis && normalCount == 1 ? normalMatch : null);
    }

    /// <returns>The advance in the text direction after applying the optional layout quantum and tracking.</returns>
    internal float Measure(ReadOnlySpan<char> text, SKFont font, bool kerning = true, float advanceQuantum = 0f, float tracking = 0f)
    {
        return MeasureWithClusters(text, font, kerning, advanceQuantum, tracking).Width;
    }

    /// <param name="x">Horizontal HarfBuzz origin in pixels.</param>
    /// <param name="y">Vertical HarfBuzz origin in pixels.</param>
    /// <param name="font">Pixel-sized font that supplied the shaping em scale.</param>
    /// <param name="kerning">Disables the legacy <c>kern</c> lookup without altering other positioning.</param>
    /// <param name="advanceQuantum">Optional horizontal advance quantum in pixels.</param>
    internal ShapedText Shape(ReadOnlySpan<char> text, float x, float y, SKFont font, bool kerning = true, float advanceQuantum = 0f)
    {
        ShapeBuffer(text, kerning);
        return ReadShapedBuffer(x, y, font, advanceQuantum, forceMonotonicClusters: false);
    }

    /// <summary>
    /// Shapes a substring whose direction and script have already been
    /// resolved from paragraph-level runs.
    /// </summary>
    internal ShapedText ShapeRange(
        string text,
        int start,
        int length,
        SKFont font,
        bool kerning,
        float advanceQuantum,
        Direction direction,
        Script script,
        Feature[]? features = null)
    {
        _buffer.Reset();
        _buffer.AddUtf16(text, start, length);
        _buffer.Direction = direction;
        _buffer.Script = script;
        _buffer.GuessSegmentProperties();
        // Explicit features replace the kerning flag entirely.
        _font.Shape(_buffer, features ?? (kerning ? [] : NoKerning));
        // Ranges are placed by the caller, so the origin is zero and clusters are forced
        // monotonic.
        return ReadShapedBuffer(0f, 0f, font, advanceQuantum, forceMonotonicClusters: true);
    }

    /// <summary>
    /// Rounds the font's horizontal advance to the quantum and adds the
    /// difference that shaping applied on top of it.
    /// </summary>
    private double GetAdvance(uint glyph, int shapedAdvance, double scale, float quantum)
    {
        // A quantum of zero or less disables rounding. Zero-advance glyphs stay at zero, so they
        // are never pushed to a quantum step.
        if (quantum <= 0f || shapedAdvance == 0)
            return shapedAdvance * scale;
        var horizontalAdvance = _font.GetHorizontalGlyphAdvance(glyph);
        // Example: advance 600 units at scale 0.02 is 12 px, and a quantum of 5 rounds 2.4 steps
        // to 2, giving 10 px. A shaped advance of 620 then adds 20 * 0.02 = 0.4, for 10.4 px.
        var displayAdvance = Math.Round(horizontalAdvance * scale / quantum, MidpointRounding.AwayFromZero) * quantum;
        return displayAdvance + (shapedAdvance - horizontalAdvance) * scale;
    }

    /// <summary>
    /// Shapes the text at the origin and adds the tracking once per cluster, so letter spacing
    /// widens the measure exactly as it widens the drawn line.
    /// </summary>
    private ShapedText MeasureWithClusters(ReadOnlySpan<char> text, SKFont font, bool kerning, float advanceQuantum, float tracking)
    {
        ShapeBuffer(text, kerning);
        var shaped = ReadShapedBuffer(0f, 0f, font, advanceQuantum, forceMonotonicClusters: false);
        if (tracking == 0f || shaped.Clusters.Length == 0) return shaped;
        var clusters = 1;
        for (var i = 1; i < shaped.Clusters.Length; i++)
            if (shaped.Clusters[i] != shaped.Clusters[i - 1]) clusters++;
        return shaped with { Width = shaped.Width + tracking * clusters };
    }

    /// <summary>
    /// Reads the shaped buffer into glyph ids, clusters, pixel positions from (x, y) and advances,
    /// converting font units by the font's size. With forceMonotonicClusters a cluster never steps
    /// back against the buffer direction, so consecutive glyphs group into whole clusters.
    /// </summary>
    private ShapedText ReadShapedBuffer(float x, float y, SKFont font, float advanceQuantum, bool forceMonotonicClusters)
    {
        var infos = _buffer.GlyphInfos;
        var positions = _buffer.GlyphPositions;
        var count = infos.Length;
        var codepoints = new uint[count];
        var clusters = new uint[count];
        var points = new SKPoint[count];
        var advances = new float[count];
        var scaleX = (double)font.Size * font.ScaleX / _unitsPerEm;
        var scaleY = (double)font.Size / _unitsPerEm;
        var backward = _buffer.Direction == Direction.RightToLeft;
        double pen = 0;
        for (var i = 0; i < count; i++)
        {
            codepoints[i] = infos[i].Codepoint;
            var cluster = infos[i].Cluster;
            if (forceMonotonicClusters && i > 0 &&
                (backward ? cluster > clusters[i - 1] : cluster < clusters[i - 1]))
                cluster = clusters[i - 1];
            clusters[i] = cluster;
            points[i] = new SKPoint((float)(x + pen + positions[i].XOffset * scaleX), (float)(y - positions[i].YOffset * scaleY));
            var advance = GetAdvance(infos[i].Codepoint, positions[i].XAdvance, scaleX, advanceQuantum);
            advances[i] = (float)advance;
            pen += advance;
        }
        return new ShapedText(codepoints, clusters, points, (float)pen, advances);
    }

    /// <summary>
    /// Adds the UTF-16 text as is and lets HarfBuzz guess direction, script
    /// and language.
    /// </summary>
    private void ShapeBuffer(ReadOnlySpan<char> text, bool kerning)
    {
        _buffer.Reset();
        _buffer.AddUtf16(text);
        _buffer.GuessSegmentProperties();
        _font.Shape(_buffer, kerning ? [] : NoKerning);
    }

    /// <summary>
    /// Releases the shaping buffer and font.
    /// </summary>
    public void Dispose()
    {
        // The buffer is released first because it does not depend on the font.
        _buffer.Dispose();
        _font.Dispose();
    }
}
