/*
 * Groups handwritten scene elements into expression components, each built around a detected
 * terminal equals sign. FindAnchors pairs near-straight horizontal strokes into equals candidates,
 * keeps a greedy non-overlapping set and attaches up to three nearby operands to each.
 * FractionBounds merges bars that have ink above and below into one shared layout rectangle.
 * Partition assigns each source to its cheapest anchor through Cost, then splits every bucket into
 * connected groups with ConnectedSources. A bounded spatial index serves all area queries, and any
 * query overflow marks the elements involved as unsupported, which CanExtend treats as refusal and
 * Partition records on each component.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services.MathInk;

internal static class MathInkExpressionLayout
{
    /// Detects independently written terminal equals rules without committing to their contextual partition.
    public static bool CanExtend(SceneElement stroke, SceneElement[] sources)
    {
        // Anchors come only from the existing sources, so the new stroke can never become an
        // equals bar here; it joins the element set only for the fraction-structure pass.
        var anchors = FindAnchors(sources, out var unsupported);
        var structures = FractionBounds(sources.Append(stroke).ToArray(), anchors.ToArray(), unsupported);
        // True only when nothing is unsupported and either no anchor exists or the stroke,
        // measured by its fraction unit if it belongs to one, has a finite cost to at least one
        // anchor.
        return unsupported.Count == 0 && (anchors.Count == 0 || anchors.Any(anchor => Cost(stroke, anchor, structures.GetValueOrDefault(stroke, stroke.Bounds)) < double.PositiveInfinity));
    }

    /// <summary>
    /// Bounds is the union of the two bars. Height is the tallest chosen operand, or 3.5 times the
    /// bar-pair height when no operand qualified. Operands holds at most three left-side strokes.
    /// </summary>
    private sealed record Anchor(
        SceneElement Upper,
        SceneElement Lower,
        Rect2D Bounds,
        double Height,
        SceneElement[] Operands);

    /// <summary>
    /// IsSupported is false when the component hit the size cap or contains an element that a
    /// bounded query could not handle.
    /// </summary>
    internal sealed record Component(SceneElement[] Sources, bool HasEquals, bool IsSupported = true);

    public static IReadOnlyList<Component> Partition(SceneElement[] sources)
    {
        // Anchors are ordered by right edge so the xLimit pruning below sees nearer anchors first.
        var anchors = FindAnchors(sources, out var unsupported)
            .OrderBy(anchor => anchor.Bounds.Right)
            .ToArray();
        var structures = FractionBounds(sources, anchors, unsupported);
        // The extra last bucket collects sources that have an infinite cost to every anchor.
        var buckets = new List<SceneElement>[anchors.Length + 1];
        for (var i = 0; i < buckets.Length; i++)
            buckets[i] = [];
        foreach (var source in sources)
        {
            var bucket = anchors.Length;
            var bestCost = double.PositiveInfinity;
            var xLimit = double.PositiveInfinity;
            for (var i = 0; i < anchors.Length; i++)
            {
                var anchor = anchors[i];
                var isOperand = ReferenceEquals(source, anchor.Upper) || ReferenceEquals(source, anchor.Lower);
                // The bars of an anchor get cost -1, below any value Cost returns, so they always
                // land in their own anchor's bucket.
                var cost = isOperand ? -1 : Cost(source, anchor, structures.GetValueOrDefault(source, source.Bounds));
                // After a match, an anchor ending more than half its height beyond the nearest
                // matched right edge is skipped. Example: a match at right 100, then an anchor
                // with right 140 and height 40 is skipped because 140 > 100 + 20. xLimit starts
                // infinite, so the first match is never skipped.
                if (!isOperand && anchor.Bounds.Right > xLimit + anchor.Height * 0.5)
                    continue;
                // Equal costs keep the earlier anchor, and infinite costs never replace the
                // default last bucket.
                if (cost >= bestCost)
                    continue;
                bestCost = cost;
                bucket = i;
                xLimit = Math.Min(xLimit, anchor.Bounds.Right);
            }

            buckets[bucket].Add(source);
        }

        var components = new List<Component>();
        for (var i = 0; i < buckets.Length; i++)
        {
            var remaining = buckets[i].ToHashSet();
            while (remaining.Count > 0)
            {
                // The anchor's upper bar seeds first, so the equals sign grows its own component
                // before any leftover ink does.
                var seed = i < anchors.Length && remaining.Contains(anchors[i].Upper)
                    ? anchors[i].Upper
                    : remaining.MaxBy(source => source.Bounds.Height)!;
                // Only still-remaining sources are offered, so each pass produces a disjoint group
                // and the seed is always present.
                var bucketSources = buckets[i].Where(remaining.Contains).ToArray();
                var connected = ConnectedSources(bucketSources, seed, structures);
                // A capped result has 257 members. Taking the whole remainder ends the loop in one
                // step, and the component is then marked unsupported.
                if (connected.Length > MaxConnectedSources)
                    connected = [.. remaining];
                // The component counts as having an equals sign only when both bars ended up in
                // the same connected group.
                var hasEquals = i < anchors.Length
                    && connected.Contains(anchors[i].Upper)
                    && connected.Contains(anchors[i].Lower);
                // Large unclassified ink cannot contain a reliable terminal rule;
                // Bound interpretation by that same terminal-scale component.
                components.Add(new Component(
                    connected,
                    hasEquals,
                    connected.Length <= MaxConnectedSources && !connected.Any(unsupported.Contains)));
                remaining.ExceptWith(connected);
            }
        }

        return components;
    }

    /// <summary>
    /// Two boxes join when the reference height meets the requirement from
    /// RequiredConnectionHeight, which is 0 for close neighbours.
    /// </summary>
    public static bool Connected(Rect2D left, Rect2D right,
        double referenceHeight) =>
        RequiredConnectionHeight(left, right) <= referenceHeight;

    /// <summary>
    /// Example: a 10 by 5 box needs a context height of 40.
    /// </summary>
    public static double RequiredPointContextHeight(Rect2D bounds) =>
        Math.Max(bounds.Width, bounds.Height) * 4;

    /// Connected set containing both, found only through their independent connections; caps bound work and context.
    private const int MaxConnectedSources = 256;

    /// <summary>
    /// Grows a region from the seed. A candidate joins when the smallest required height to any
    /// member is within contextHeight, the tallest member height so far. Each round first drains
    /// the queue into pendingCost, then admits candidates; contextHeight rises during the admit
    /// pass, so later indices in the same pass benefit. The seed must be in available.
    /// </summary>
    private static SceneElement[] ConnectedSources(SceneElement[] available, SceneElement seed, IReadOnlyDictionary<SceneElement, Rect2D> structures)
    {
        Rect2D Bounds(SceneElement source) => structures.GetValueOrDefault(source, source.Bounds);
        var start = Array.IndexOf(available, seed);
        var connected = new bool[available.Length];
        var pendingCost = new double[available.Length];
        Array.Fill(pendingCost, double.PositiveInfinity);
        var queue = new Queue<int>();
        connected[start] = true;
        queue.Enqueue(start);
        var contextHeight = Bounds(seed).Height;
        var count = 1;
        while (queue.Count > 0)
        {
            while (queue.TryDequeue(out var sourceIndex))
                for (var i = 0; i < available.Length; i++)
                    if (!connected[i])
                        pendingCost[i] = Math.Min(pendingCost[i], RequiredConnectionHeight(
                            Bounds(available[sourceIndex]), Bounds(available[i])));

            for (var i = 0; i < available.Length; i++)
            {
                // The negated comparison also rejects a NaN cost.
                if (connected[i] || !(pendingCost[i] <= contextHeight))
                    continue;
                connected[i] = true;
                contextHeight = Math.Max(contextHeight, Bounds(available[i]).Height);
                queue.Enqueue(i);
                // Returns as soon as one element beyond MaxConnectedSources has joined, which
                // tells the caller the cap was hit.
                if (++count > MaxConnectedSources)
                    return available.Where((_, index) => connected[index]).ToArray();
            }
        }

        return available.Where((_, index) => connected[index]).ToArray();
    }

    /// <summary>
    /// Returns 0 for near neighbours. Otherwise it returns the larger of the smaller element
    /// context and the gap scaled by the same ratios. Example: two 20 by 20 boxes with gapX 50 and
    /// gapY 0 miss the 24 limit, each context is 80, and 50 / 0.8 = 62.5, so the result is 80.
    /// </summary>
    private static double RequiredConnectionHeight(Rect2D left, Rect2D right)
    {
        // Wide boxes, at least 1.4 times wider than tall, use only their height, so a long bar
        // does not widen its own reach.
        double ConnectionContext(Rect2D bounds) => (bounds.Width >= 1.4 * bounds.Height
            ? bounds.Height : Math.Max(bounds.Width, bounds.Height)) * 4;
        var result = Math.Max(left.Height, right.Height);
        var gapX = Math.Max(0, Math.Max(left.Left - right.Right, right.Left - left.Right));
        var gapY = Math.Max(0, Math.Max(left.Top - right.Bottom, right.Top - left.Bottom));
        if (gapX <= Math.Max(24, 0.8 * result) && gapY <= Math.Max(16, 0.45 * result))
            return 0;
        // A separated match is one expression only inside one unit's context, not across a
        // long blank between two unrelated ones with the same shape.
        return Math.Max(Math.Min(ConnectionContext(left), ConnectionContext(right)), Math.Max(
            gapX > 24 ? gapX / 0.8 : 0, gapY > 16 ? gapY / 0.45 : 0));
    }

    private static List<Anchor> FindAnchors(SceneElement[] sources, out HashSet<SceneElement> unsupported)
    {
        unsupported = [];

        var bars = sources.Where(IsBar).ToArray();
        var barIndex = new BoundsIndex(bars);
        var sourceIndex = new BoundsIndex(sources);
        var terminalCandidates = new List<(SceneElement Upper, SceneElement Lower, double Score)>();
        foreach (var bar in bars)
        {
            var bounds = bar.Bounds;
            // Partner bars are searched within 1.875 widths above and below the bar's center,
            // across the bar's own horizontal span.
            var operandDistance = bounds.Width * 1.875;
            var nearbyBars = barIndex.Query(new Rect2D(
                bounds.Left, bounds.Center.Y - operandDistance,
                bounds.Width, operandDistance * 2));
            if (nearbyBars is null)
            {
                unsupported.Add(bar); // Its operand neighbourhood is denser than the bounded assembler can enumerate.
                continue;
            }
            foreach (var neighbour in nearbyBars)
            {
                // The ordinal Id test examines each unordered pair only once, from the bar with
                // the smaller Id.
                if (ReferenceEquals(neighbour, bar) || StringComparer.Ordinal.Compare(bar.Id, neighbour.Id) >= 0)
                    continue;
                var upper = bar.Bounds.Center.Y <= neighbour.Bounds.Center.Y ? bar : neighbour;
                var lower = ReferenceEquals(upper, bar) ? neighbour : bar;
                var a = upper.Bounds;
                var b = lower.Bounds;
                var commonWidth = Math.Min(a.Width, b.Width);
                var overlap = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
                var centerDistance = b.Center.Y - a.Center.Y;
                // Rejects pairs whose narrower bar is under 40% of the wider one, that overlap
                // less than 60% of the narrower width, or whose center gap falls outside the range
                // from 25% of the taller height to 75% of the wider width.
                if (commonWidth < .4 * Math.Max(a.Width, b.Width) ||
                    overlap < .6 * commonWidth ||
                    centerDistance < .25 * Math.Max(a.Height, b.Height) ||
                    centerDistance > .75 * Math.Max(a.Width, b.Width))
                    continue;
                var innerLeft = Math.Max(a.Left, b.Left);
                var innerRight = Math.Min(a.Right, b.Right);
                var corridor = sourceIndex.Query(new Rect2D(innerLeft, a.Center.Y, innerRight - innerLeft, centerDistance));
                if (corridor is null)
                {
                    unsupported.Add(upper);
                    unsupported.Add(lower);
                    continue;
                }
                // A tall stroke crossing the space between the bars means they are not an isolated
                // equals sign.
                if (corridor.Any(source => !ReferenceEquals(source, upper) && !ReferenceEquals(source, lower) &&
                    source.Bounds.Height > centerDistance * .8 &&
                    source.Bounds.Top < b.Center.Y && source.Bounds.Bottom > a.Center.Y &&
                    source.Bounds.Left < innerRight && source.Bounds.Right > innerLeft))
                    continue;
                // Lower scores are better. Example: common width 40, full overlap and a center gap
                // of 12 give 0.3 + 1 - 1 = 0.3.
                terminalCandidates.Add((upper, lower, centerDistance / commonWidth + 1 - overlap / commonWidth));
            }
        }

        var anchors = new List<Anchor>();
        var used = new HashSet<SceneElement>();
        // Greedy selection in score order means each bar belongs to at most one anchor.
        foreach (var pair in terminalCandidates.OrderBy(p => p.Score))
        {
            if (used.Contains(pair.Upper) || used.Contains(pair.Lower))
                continue;
            used.Add(pair.Upper);
            used.Add(pair.Lower);

            var bounds = Union(pair.Upper.Bounds, pair.Lower.Bounds);
            var operandHeight = bounds.Height;
            var estimate = operandHeight * 3.5;
            // The operand window reaches five estimates to the left and 1.6 estimates above and
            // below the pair's center.
            var rule = sourceIndex.Query(new Rect2D(
                bounds.Left - estimate * 5, bounds.Center.Y - estimate * 1.6,
                estimate * 5 + bounds.Width, estimate * 3.2));
            if (rule is null)
            {
                unsupported.Add(pair.Upper);
                unsupported.Add(pair.Lower);
                continue;
            }
            // Operands must end no further right than the anchor, be taller than the bar pair but
            // at most two estimates tall, and sit vertically near the anchor. The closest come
            // first, with vertical offset weighted three times.
            var operands = rule.Where(source =>
                    !ReferenceEquals(source, pair.Upper) && !ReferenceEquals(source, pair.Lower) &&
                    source.Bounds.Right <= bounds.Right &&
                    source.Bounds.Height > bounds.Height && source.Bounds.Height <= estimate * 2 &&
                    Math.Abs(source.Bounds.Center.Y - bounds.Center.Y) <= estimate * .6 &&
                    bounds.Left - source.Bounds.Right <= estimate * 5)
                .OrderBy(source => Math.Max(0, bounds.Left - source.Bounds.Right) +
                    Math.Abs(source.Bounds.Center.Y - bounds.Center.Y) * 3)
                .Take(3) // Bound context to sources that can affect partition and Cost.
                .ToArray();
            var nearestOperandHeight = operands.Length > 0 ? operands.Max(source => source.Bounds.Height) : estimate;
            anchors.Add(new Anchor(pair.Upper, pair.Lower, bounds, nearestOperandHeight, operands));
        }

        var candidates = anchors.ToArray();
        // The candidates snapshot keeps the removal test independent of removal order.
        anchors.RemoveAll(anchor =>
        {
            static Anchor? BarUnder(
                SceneElement bar,
                Anchor candidate,
                Anchor[] candidates) =>
                candidates.Where(next =>
                        next.Bounds.Left > candidate.Bounds.Right &&
                        Math.Abs(bar.Bounds.Center.Y - next.Bounds.Center.Y) <= next.Height * .35)
                    .MinBy(next => next.Bounds.Left);

            var upper = BarUnder(anchor.Upper, anchor, candidates);
            var lower = BarUnder(anchor.Lower, anchor, candidates);
            // Drops an anchor whose two bars each line up, within 35% of height, with a different
            // anchor further right. Each bar is matched to the anchor with the smallest left edge.
            return upper is not null && lower is not null && upper != lower;
        });

        return anchors;
    }

    /// <summary>
    /// Accepts a stroke that is wider than tall and has at most 20,000 points when its polyline
    /// stays near the chord from its first to its last point.
    /// </summary>
    private static bool IsBar(SceneElement source)
    {
        if (source.Bounds.Width < source.Bounds.Height ||
            source.Properties is not StrokeProperties stroke || stroke.PointCount > 20_000)
            return false;
        var points = Array.Empty<double>();
        var widths = Array.Empty<float>();
        var snapshotFlag = false;
        var snapshotOrigin = default(Point2D);
        // The returned count indexes interleaved x,y values, so the last point is at count - 2 and
        // count - 1.
        var count = stroke.CopyRenderSnapshot(ref points, ref widths, out snapshotFlag, out snapshotOrigin);
        if (count < 4)
            return false; // Avoid a false stylus tolerance on drawings that allocate only a small polyline.
        var vx = points[count - 2] - points[0];
        var vy = points[count - 1] - points[1];
        var length = Math.Sqrt(vx * vx + vy * vy);
        if (length < stroke.Thickness || Math.Abs(vx) < Math.Abs(vy))
            return false;

        var lateralTolerance = Math.Max(stroke.Thickness * 2, length * 0.18);
        // Stylus ink can put the projected endpoints just outside the historical center
        // line, so sign alternation is not evidence by itself.
        var totalLength = 0.0;
        for (var i = 2; i < count; i += 2)
        {
            var px = points[i] - points[0];
            var py = points[i + 1] - points[1];
            // The cross product divided by length is the perpendicular distance from the chord.
            // Example: a chord of 100 with thickness 2 allows 18.
            if (Math.Abs(px * vy - py * vx) > lateralTolerance * length)
                return false;
            var dx = points[i] - points[i - 2];
            var dy = points[i + 1] - points[i - 1];
            totalLength += Math.Sqrt(dx * dx + dy * dy);
        }
        // A path more than 1.5 times its chord is rejected as back-and-forth ink.
        return totalLength <= length * 1.5;
    }

    /// <summary>
    /// Maps each element inside a fraction-like structure to that structure's combined bounds. Bars
    /// are taken narrowest first, so an inner unit already exists when an outer bar unions its
    /// children, and a wider unit overwrites earlier entries.
    /// </summary>
    private static Dictionary<SceneElement, Rect2D> FractionBounds(
        SceneElement[] sources,
        Anchor[] anchors,
        HashSet<SceneElement> unsupported)
    {
        var terminals = anchors.SelectMany(anchor => new[] { anchor.Upper, anchor.Lower }).ToHashSet();
        var structures = new Dictionary<SceneElement, Rect2D>();
        var bars = new BoundsIndex(sources);
        foreach (var bar in sources.Where(source => !terminals.Contains(source) && IsBar(source)).OrderBy(source => source.Bounds.Width))
        {
            var bounds = bar.Bounds;
            // The search reaches at least 32 above and below the bar's center, more for wide bars.
            var placeholderHeight = Math.Max(32.0, bounds.Width * 3);
            var area = new Rect2D(bounds.Left, bounds.Center.Y - placeholderHeight,
                bounds.Width, placeholderHeight * 2);
            var candidates = bars.Query(area);
            if (candidates is null)
            {
                unsupported.Add(bar); // Its structure could otherwise be taken for surrounding layout.
                continue;
            }
            // A child is centered over the bar, more than twice the bar's height, and lies just
            // above or just below its center.
            var children = candidates.Where(source => !ReferenceEquals(source, bar) &&
                    !terminals.Contains(source) &&
                    source.Bounds.Center.X >= bounds.Left && source.Bounds.Center.X <= bounds.Right &&
                    source.Bounds.Height > bounds.Height * 2 &&
                    (source.Bounds.Bottom <= bounds.Center.Y &&
                     bounds.Center.Y - source.Bounds.Bottom <= Math.Max(16, source.Bounds.Height * .5) ||
                     source.Bounds.Top >= bounds.Center.Y &&
                     source.Bounds.Top - bounds.Center.Y <= Math.Max(16, source.Bounds.Height * .5)))
                .ToArray();
            // Two kept descendants prove a real nested bar shape.
            if (!children.Any(source => source.Bounds.Bottom <= bounds.Center.Y) ||
                !children.Any(source => source.Bounds.Top >= bounds.Center.Y))
                continue;

            // The whole structure is one layout unit.
            var unit = children.Aggregate(bounds, (current, source) => Union(current, structures.GetValueOrDefault(source, source.Bounds)));
            // The bar itself and every element centered inside the unit share the same rectangle.
            foreach (var source in candidates.Where(source =>
                !terminals.Contains(source) && source.Bounds.Center.X >= unit.Left &&
                source.Bounds.Center.X <= unit.Right &&
                source.Bounds.Center.Y >= unit.Top && source.Bounds.Center.Y <= unit.Bottom))
                structures[source] = unit;
        }

        return structures;
    }

    /// <summary>
    /// Example: anchor Height 40 and a stroke 30 tall, 8 above the anchor center and 20 to its
    /// left. The height is 40, the offset is 0.2, which passes the 0.4 test, the gap is 0.5, and
    /// the cost is 0.64 + 0.05 = 0.69.
    /// </summary>
    private static double Cost(SceneElement stroke, Anchor anchor, Rect2D? structure = null)
    {
        var bounds = structure ?? stroke.Bounds;
        if (bounds.Center.X > anchor.Bounds.Right)
            return double.PositiveInfinity;
        // Small ink just above and right of an operand's center, such as an exponent, gets a flat
        // low cost.
        if (anchor.Operands.Any(parent =>
            bounds.Height <= parent.Bounds.Height * .65 &&
            bounds.Center.X >= parent.Bounds.Center.X &&
            bounds.Left <= parent.Bounds.Right + parent.Bounds.Height * .8 &&
            bounds.Bottom <= parent.Bounds.Center.Y &&
            parent.Bounds.Top - bounds.Bottom <= parent.Bounds.Height * .5))
            return .2;

        // The normalising height is clamped between the anchor height and 1.5 times it.
        var height = Math.Max(anchor.Height, Math.Min(bounds.Height, anchor.Height * 1.5));
        var centerOffset = Math.Abs(bounds.Center.Y - anchor.Bounds.Center.Y) / height;
        if (centerOffset > .65 ||
            bounds.Height >= anchor.Height * .55 && centerOffset > .4)
            return double.PositiveInfinity; // Never cross the nearer equal operand.
        var gap = Math.Max(0, anchor.Bounds.Left - bounds.Right) / height;
        return centerOffset * centerOffset * 16 + gap * .1;
    }

    private static Rect2D Union(Rect2D left, Rect2D right) =>
        new(Math.Min(left.Left, right.Left), Math.Min(left.Top, right.Top),
            Math.Max(left.Right, right.Right) - Math.Min(left.Left, right.Left),
            Math.Max(left.Bottom, right.Bottom) - Math.Min(left.Top, right.Top));

    /// <summary>
    /// A k-d tree over element centers that alternates X and Y splits. Each node stores bounds
    /// covering its whole subtree so that searches can prune.
    /// </summary>
    private sealed class BoundsIndex
    {
        // Bounded intersection search can starve aligned and descendant ink equally.
        // Both counts are hard work bounds; unsupported arrangements use fail/identity policies.
        private const int MaxMatches = 64;
        private const int MaxVisited = 512;

        private sealed record Node(
            SceneElement Source,
            Rect2D Bounds,
            Node? Left,
            Node? Right);
        private readonly Node? _root;

        /// <summary>
        /// ToArray copies the input, so the in-place sorts do not reorder the caller's array.
        /// </summary>
        public BoundsIndex(SceneElement[] sources) =>
            _root = Build(sources.ToArray(), 0, sources.Length, 0);

        /// Null on overflow: the arrangement is unsupported.
        public List<SceneElement>? Query(Rect2D area)
        {
            // Yields null after more than 512 visited nodes or when a 65th match is found.
            var matches = new List<SceneElement>();
            var visited = 0;
            return Search(_root, area, matches, ref visited) ? matches : null;
        }

        private static Node? Build(SceneElement[] sources, int start, int count, int axis)
        {
            if (count == 0)
                return null;
            Array.Sort(sources, start, count, Comparer<SceneElement>.Create((left, right) =>
                (axis == 0 ? left.Bounds.Center.X : left.Bounds.Center.Y)
                    .CompareTo(axis == 0 ? right.Bounds.Center.X : right.Bounds.Center.Y)));
            // The median element becomes the node, and each half recurses on the other axis.
            var middle = start + count / 2;
            var left = Build(sources, start, middle - start, 1 - axis);
            var right = Build(sources, middle + 1, start + count - middle - 1, 1 - axis);
            var bounds = sources[middle].Bounds;
            if (left is not null)
                bounds = Union(bounds, left.Bounds);
            if (right is not null)
                bounds = Union(bounds, right.Bounds);
            return new Node(sources[middle], bounds, left, right);
        }

        /// <summary>
        /// Edges are inclusive, so touching rectangles count as intersecting.
        /// </summary>
        private static bool Intersects(Rect2D left, Rect2D right) =>
            left.Left <= right.Right && left.Right >= right.Left &&
            left.Top <= right.Bottom && left.Bottom >= right.Top;

        private static bool Search(Node? node, Rect2D area, List<SceneElement> matches, ref int visited)
        {
            // A pruned subtree reports success; a false result stops the remaining search through
            // short-circuit evaluation.
            if (node is null || !Intersects(node.Bounds, area))
                return true;
            if (++visited > MaxVisited)
                return false;
            if (Intersects(node.Source.Bounds, area))
            {
                if (matches.Count == MaxMatches)
                    return false;
                matches.Add(node.Source);
            }
            return Search(node.Left, area, matches, ref visited) && Search(node.Right, area, matches, ref visited);
        }
    }
}
