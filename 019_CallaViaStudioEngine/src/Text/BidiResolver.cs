using System.Globalization;
using System.Text;
using HarfBuzzSharp;

namespace CallaVia.Text.Unicode;

/// <summary>
/// Resolved embedding levels of one paragraph: Levels[i] belongs to the scalar that starts at
/// UTF-16 offset Utf16Offsets[i]; offsets ascend, so a binary search maps a position to its level.
/// </summary>
public sealed class BidiParagraph
{
    private readonly bool[] _whitespace;

    internal BidiParagraph(int[] utf16Offsets, sbyte[] levels, sbyte baseLevel, bool[] whitespace)
    {
        Utf16Offsets = utf16Offsets;
        Levels = levels;
        BaseLevel = baseLevel;
        _whitespace = whitespace;
    }

    public ReadOnlyMemory<int> Utf16Offsets { get; }
    public ReadOnlyMemory<sbyte> Levels { get; }
    public sbyte BaseLevel { get; }

    /// <summary>
    /// The scalar indices start..start+count in visual order (rule L2): from the highest level
    /// down to the lowest odd one, every run at that level or above is reversed. With
    /// <paramref name="lineEnd"/> the line's trailing whitespace first returns to the paragraph
    /// level (rule L1).
    /// </summary>
    public IEnumerable<int> GetVisualOrder(int start, int count, bool lineEnd)
    {
        var levels = Levels.Span.Slice(start, count).ToArray();
        if (lineEnd)
            for (int i = count - 1; i >= 0 && _whitespace[start + i]; i--) levels[i] = BaseLevel;
        var order = Enumerable.Range(start, count).ToArray();
        if (count == 0) return order;
        int highest = levels.Max();
        int lowestOdd = levels.Where(l => (l & 1) == 1).DefaultIfEmpty((sbyte)(highest + 1)).Min();
        for (int level = highest; level >= lowestOdd; level--)
        {
            for (int i = 0; i < count;)
            {
                if (levels[i] < level) { i++; continue; }
                int end = i;
                while (end < count && levels[end] >= level) end++;
                Array.Reverse(order, i, end - i);
                Array.Reverse(levels, i, end - i);
                i = end;
            }
        }
        return order;
    }
}

/// <summary>
/// The implicit part of the Unicode bidirectional algorithm for one paragraph without explicit
/// embedding controls: weak types (W1-W3, W7), neutrals (N1-N2), implicit levels (I1-I2) and
/// trailing whitespace (L1). Strong direction comes from the scalar's script.
/// </summary>
public sealed class BidiResolver
{
    private enum BidiClass : byte { L, R, AL, EN, AN, NSM, WS, ON }

    private readonly List<int> _offsets = new();
    private readonly List<BidiClass> _classes = new();

    public static bool IsParagraphSeparator(char c) =>
        c is '\n' or '\r' or '\u001C' or '\u001D' or '\u001E' or '\u0085' or '\u2029';

    /// <summary>Resolves <paramref name="paragraph"/> at base level 0 (left to right) or 1 (right to left).</summary>
    public BidiParagraph Resolve(string paragraph, int baseLevel)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        var level = (sbyte)(baseLevel & 1);
        _offsets.Clear();
        _classes.Clear();
        for (int i = 0; i < paragraph.Length;)
        {
            Rune.DecodeFromUtf16(paragraph.AsSpan(i), out var rune, out var consumed);
            _offsets.Add(i);
            _classes.Add(Classify(rune));
            i += Math.Max(1, consumed);
        }
        var n = _classes.Count;
        var types = _classes.ToArray();
        var sos = level == 0 ? BidiClass.L : BidiClass.R;

        // W1: a mark takes the type of the scalar before it.
        for (int i = 0; i < n; i++)
            if (types[i] == BidiClass.NSM) types[i] = i == 0 ? sos : types[i - 1];
        // W2, W3, W7: European digits after Arabic letters become Arabic digits; after L they
        // become L; Arabic letters then count as R.
        var lastStrong = sos;
        for (int i = 0; i < n; i++)
        {
            switch (types[i])
            {
                case BidiClass.L or BidiClass.R or BidiClass.AL: lastStrong = types[i]; break;
                case BidiClass.EN when lastStrong == BidiClass.AL: types[i] = BidiClass.AN; break;
                case BidiClass.EN when lastStrong == BidiClass.L: types[i] = BidiClass.L; break;
            }
        }
        for (int i = 0; i < n; i++)
            if (types[i] == BidiClass.AL) types[i] = BidiClass.R;
        // N1, N2: a run of neutrals between two strong sides of one direction takes it, else the
        // paragraph direction. Digits count as R here.
        for (int i = 0; i < n;)
        {
            if (!IsNeutral(types[i])) { i++; continue; }
            int end = i;
            while (end < n && IsNeutral(types[end])) end++;
            var before = i == 0 ? sos : Direction(types[i - 1]);
            var after = end == n ? sos : Direction(types[end]);
            var resolved = before == after ? before : sos;
            for (int k = i; k < end; k++) types[k] = resolved;
            i = end;
        }
        // I1, I2.
        var levels = new sbyte[n];
        for (int i = 0; i < n; i++)
        {
            levels[i] = (level & 1) == 0
                ? (sbyte)(level + types[i] switch { BidiClass.R => 1, BidiClass.AN or BidiClass.EN => 2, _ => 0 })
                : (sbyte)(level + (types[i] is BidiClass.L or BidiClass.EN or BidiClass.AN ? 1 : 0));
        }
        // L1: trailing whitespace returns to the paragraph level.
        for (int i = n - 1; i >= 0 && _classes[i] == BidiClass.WS; i--) levels[i] = level;
        return new BidiParagraph(_offsets.ToArray(), levels, level,
            _classes.Select(c => c == BidiClass.WS).ToArray());
    }

    private static bool IsNeutral(BidiClass type) => type is BidiClass.WS or BidiClass.ON;

    private static BidiClass Direction(BidiClass type) => type == BidiClass.L ? BidiClass.L : BidiClass.R;

    private static BidiClass Classify(Rune rune)
    {
        var value = rune.Value;
        if (value is >= 0x0660 and <= 0x0669 or >= 0x066B and <= 0x066C or >= 0x10D30 and <= 0x10D39)
            return BidiClass.AN;
        var category = Rune.GetUnicodeCategory(rune);
        switch (category)
        {
            case UnicodeCategory.DecimalDigitNumber:
                return value is >= 0x06F0 and <= 0x06F9 || value < 0x0100 || value is >= 0xFF10 and <= 0xFF19
                    || value is >= 0x2070 and <= 0x2089
                    ? BidiClass.EN
                    : StrongOf(value);
            case UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark:
                return BidiClass.NSM;
            case UnicodeCategory.SpaceSeparator or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator:
                return BidiClass.WS;
            case UnicodeCategory.Control or UnicodeCategory.Format:
                return value is '\t' or '\u000B' or '\u000C' ? BidiClass.WS : BidiClass.ON;
            case UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter
                or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber or UnicodeCategory.PrivateUse:
                return StrongOf(value);
            default:
                return BidiClass.ON;
        }
    }

    private static BidiClass StrongOf(int value)
    {
        var script = UnicodeFunctions.Default.GetScript(value);
        if (script == Script.Arabic || script == Script.Syriac || script == Script.Thaana || script == Script.Nko
            || script == Script.HanifiRohingya)
            return BidiClass.AL;
        return script.HorizontalDirection == HarfBuzzSharp.Direction.RightToLeft ? BidiClass.R : BidiClass.L;
    }
}
