/*
 * Turns an SVG path-data string into a list of absolute-coordinate segments, and computes the box
 * those segments span. Tokenize splits the string into command letters and numbers. Parse walks
 * those tokens while tracking the current point, the subpath start and the last control point, and
 * TryNums pulls each command's operands. Quadratics are turned into cubics, so consumers only see
 * move, line, cubic and close segments. Extent then reads the segments back to find their bounding
 * coordinates.
 */
namespace CallaVia.Studio.Services.DocumentImport.Parsing;

// Canonical SVG <path> `d` grammar — shared by the importer (SvgGraphicImporter)
// and the PowerPoint preview rendering (PptPreviewService), so both agree on
// what the slide's freeform shapes look like.
internal static class SvgPath
{
    // One drawable segment. Curves are expected to already be flattened
    // (cubics only — the importer flattens Q) by the time they reach a consumer.
#pragma warning disable CA1815
    internal abstract record Seg;

    // Absolute-coordinate point, free of any drawing surface's vector type.
    internal readonly record struct Pt(double X, double Y);

    /// <summary>
    /// Each segment stores only its end point; the start is the previous segment's end point.
    /// </summary>
    internal sealed record MoveSeg(Pt P) : Seg;
    internal sealed record LineSeg(Pt P) : Seg;
    internal sealed record CubicSeg(Pt C1, Pt C2, Pt P) : Seg;
    internal sealed record CloseSeg : Seg;
#pragma warning restore CA1815

    /// <summary>
    /// A token is either a command letter or a parsed number; Number is 0 for commands.
    /// </summary>
    private readonly record struct Token(bool IsCommand, char Command, double Number);

    // Parse an SVG `d` string into absolute-coordinate segments.
    internal static List<Seg> Parse(string d)
    {
        var segs = new List<Seg>();
        if (string.IsNullOrWhiteSpace(d)) return segs;

        // Parsing stops at the first command that lacks enough numbers and returns the segments
        // built so far.
        var tokens = Tokenize(d);
        int i = 0;
        var cur = new Pt(0, 0);
        var start = new Pt(0, 0);
        char cmd = '\0';
        // ctrl holds the last control point so that S and T can reflect it through the current
        // point.
        var ctrl = cur;
        char prevCmd = '\0';

        while (i < tokens.Count)
        {
            if (tokens[i].IsCommand)
            {
                // cmd stays set until the next letter, so repeated operand groups reuse it: "L 1 2
                // 3 4" adds two line segments.
                cmd = tokens[i].Command;
                i++;
                // Closing returns the current point to the start of the subpath, so later relative
                // commands are measured from there.
                if (cmd is 'Z' or 'z') { segs.Add(new CloseSeg()); cur = start; prevCmd = 'Z'; continue; }
            }
            bool rel = char.IsLower(cmd);
            switch (char.ToUpperInvariant(cmd))
            {
                case 'M':
                    // TryNums stops at a command token, so "M 1 L" adds no segment and ends the
                    // parse.
                    if (!TryNums(tokens, ref i, 2, out var m)) return segs;
                    cur = Abs(rel, cur, m[0], m[1]); start = cur;
                    segs.Add(new MoveSeg(cur));
                    // Extra pairs after a moveto become linetos: "M 0 0 5 5" yields a move to
                    // (0,0) and a line to (5,5).
                    cmd = rel ? 'l' : 'L'; // implicit lineto
                    break;
                case 'L':
                    if (!TryNums(tokens, ref i, 2, out var l)) return segs;
                    cur = Abs(rel, cur, l[0], l[1]);
                    segs.Add(new LineSeg(cur));
                    break;
                case 'H':
                    if (!TryNums(tokens, ref i, 1, out var h)) return segs;
                    cur = new Pt(rel ? cur.X + h[0] : h[0], cur.Y);
                    segs.Add(new LineSeg(cur));
                    break;
                case 'V':
                    if (!TryNums(tokens, ref i, 1, out var v)) return segs;
                    cur = new Pt(cur.X, rel ? cur.Y + v[0] : v[0]);
                    segs.Add(new LineSeg(cur));
                    break;
                case 'C':
                    if (!TryNums(tokens, ref i, 6, out var c)) return segs;
                    var c1 = Abs(rel, cur, c[0], c[1]);
                    var c2 = Abs(rel, cur, c[2], c[3]);
                    cur = Abs(rel, cur, c[4], c[5]);
                    segs.Add(new CubicSeg(c1, c2, cur));
                    // The second cubic control is kept so that a following S can mirror it.
                    ctrl = c2;
                    break;
                case 'Q':
                    if (!TryNums(tokens, ref i, 4, out var q)) return segs;
                    var q1 = Abs(rel, cur, q[0], q[1]);
                    var q2 = Abs(rel, cur, q[2], q[3]);
                    segs.Add(Quadratic(cur, q1, q2));
                    cur = q2;
                    // For a quadratic, the single control q1 is kept for T reflection, not the
                    // cubic controls that Quadratic builds.
                    ctrl = q1;
                    break;
                case 'S':
                    if (!TryNums(tokens, ref i, 4, out var s)) return segs;
                    // The first control mirrors the previous one only after C or S: from cur
                    // (10,10) with ctrl (8,6) it is (12,14); otherwise it equals cur.
                    var s1 = prevCmd is 'C' or 'S' ? new Pt(2 * cur.X - ctrl.X, 2 * cur.Y - ctrl.Y) : cur;
                    var s2 = Abs(rel, cur, s[0], s[1]);
                    cur = Abs(rel, cur, s[2], s[3]);
                    segs.Add(new CubicSeg(s1, s2, cur));
                    ctrl = s2;
                    break;
                case 'T':
                    if (!TryNums(tokens, ref i, 2, out var t)) return segs;
                    // T reflects only after Q or T; otherwise the control falls back to the
                    // current point, which makes a straight segment.
                    var t1 = prevCmd is 'Q' or 'T' ? new Pt(2 * cur.X - ctrl.X, 2 * cur.Y - ctrl.Y) : cur;
                    var t2 = Abs(rel, cur, t[0], t[1]);
                    segs.Add(Quadratic(cur, t1, t2));
                    cur = t2;
                    ctrl = t1;
                    break;
                case 'A':
                    // An arc needs seven numbers, but only the end point in the last two is used;
                    // the arc becomes a straight line.
                    if (!TryNums(tokens, ref i, 7, out var a)) return segs;
                    cur = Abs(rel, cur, a[5], a[6]);
                    segs.Add(new LineSeg(cur));
                    break;
                default:
                    // An unknown letter, or numbers with no command before them, each use up one
                    // token and are skipped.
                    i++;
                    break;
            }
            // prevCmd is stored in upper case, so reflection checks treat relative and absolute
            // forms alike.
            prevCmd = char.ToUpperInvariant(cmd);
        }

        return segs;
    }

    // Bounds in user space as (min X, min Y, max X, max Y), considering every
    // point (and control point) the segments reference. Curve extrema overshoot
    // is ignored — precise-enough for laying out the preview.
    internal static (double X, double Y, double W, double H) Extent(IReadOnlyList<Seg> segs)
    {
        // The tuple slots named W and H receive max X and max Y, not sizes.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        bool any = false;

        void Acc(Pt p)
        {
            any = true;
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
        }

        foreach (var s in segs)
            switch (s)
            {
                case MoveSeg m: Acc(m.P); break;
                case LineSeg ln: Acc(ln.P); break;
                // Control points are counted too, so a curve's box can be larger than the curve
                // itself.
                case CubicSeg c: Acc(c.C1); Acc(c.C2); Acc(c.P); break;
            }

        // With no segments, or only close segments, the result is all zeros.
        return any ? (minX, minY, maxX, maxY) : (0, 0, 0, 0);
    }

    private static Pt Abs(bool rel, Pt cur, double x, double y)
        => rel ? new Pt(cur.X + x, cur.Y + y) : new Pt(x, y);

    // A quadratic's control point q1 becomes two cubic controls at two thirds of the way from
    // each endpoint toward q1. For example, from (0,0), q1 (3,3), to (6,0) give C1 (2,2) and
    // C2 (4,2).
    private static CubicSeg Quadratic(Pt from, Pt q1, Pt to) => new(
        new Pt(from.X + (2.0 / 3.0) * (q1.X - from.X), from.Y + (2.0 / 3.0) * (q1.Y - from.Y)),
        new Pt(to.X + (2.0 / 3.0) * (q1.X - to.X), to.Y + (2.0 / 3.0) * (q1.Y - to.Y)),
        to);

    // SVG path-data grammar lexer: numbers and command letters only.
    private static List<Token> Tokenize(string d)
    {
        var tokens = new List<Token>();
        int len = d.Length;
        int idx = 0;
        while (idx < len)
        {
            char ch = d[idx];
            // Any letter, including a stray 'e' that does not follow a number, becomes a command
            // token.
            if (char.IsLetter(ch)) { tokens.Add(new Token(true, ch, 0)); idx++; continue; }
            if (ch is ' ' or ',' or '\t' or '\n' or '\r' or '\f' or '\v') { idx++; continue; }
            // A number may start with a sign or a dot, so ".5" and "-3" each start a number.
            if (ch is '+' or '-' or '.' || char.IsDigit(ch))
            {
                int start = idx;
                // Only one leading sign is taken; a later sign starts a new number, so "1-2" gives
                // 1 and -2.
                if (d[idx] is '+' or '-') idx++;
                bool sawDot = false, sawExp = false;
                while (idx < len)
                {
                    char c = d[idx];
                    // A second dot ends the number, so "0.5.5" gives 0.5 and 0.5.
                    if (char.IsDigit(c)) idx++;
                    else if (c == '.' && !sawDot && !sawExp) { sawDot = true; idx++; }
                    else if ((c == 'e' || c == 'E') && !sawExp)
                    {
                        sawExp = true;
                        idx++;
                        // An exponent may carry its own sign, as in "1e-3".
                        if (idx < len && d[idx] is '+' or '-') idx++;
                    }
                    else break;
                }
                // A run that does not parse, such as a lone "-", adds no token, and idx has
                // already moved past it.
                if (double.TryParse(d.AsSpan(start, idx - start), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double n))
                    tokens.Add(new Token(false, '\0', n));
                continue;
            }
            idx++; // unknown char — skip
        }
        return tokens;
    }

    private static bool TryNums(List<Token> tokens, ref int i, int count, out double[] nums)
    {
        nums = new double[count];
        for (int k = 0; k < count; k++)
        {
            // Fails when the tokens run out or a command letter comes before all operands are
            // read.
            if (i >= tokens.Count || tokens[i].IsCommand) return false;
            nums[k] = tokens[i].Number;
            i++;
        }
        return true;
    }
}
