/*
 * Finds the handwritten equation that a query group of strokes is answering. Candidates are
 * complete strokes outside the query that are visible or already bound to an answer. These are
 * partitioned into components, and the nearest supported component containing "=" that lies above
 * the query and overlaps it horizontally is chosen. That row is then extended rightward with
 * aligned, connected term components. MayExtend uses the same alignment and connection test to
 * decide whether a single new stroke could belong to an equation.
 */
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.MathInk;

namespace CallaVia.Studio.Services.MathInk;

internal static class MathInkEquationLocator
{
    public static bool MayExtend(SceneElement stroke, SceneElement[] query, SceneElement[] equation)
    {
        if (query.Length == 0 || equation.Length == 0) return false;
        Rect2D equationBounds = Bounds(equation);
        // The height tolerance grows with a taller stroke, capped at 1.5 times the equation
        // height. For example, with an equation height of 20 and a stroke height of 40, min(40,
        // 30) gives 30, then max(20, 30) gives 30, and the allowed centre offset is 0.65 × 30 =
        // 19.5.
        double height = Math.Max(equationBounds.Height, Math.Min(stroke.Bounds.Height, equationBounds.Height * 1.5));
        return stroke.Bounds.Bottom <= Bounds(query).Top
            && Math.Abs(stroke.Bounds.Center.Y - equationBounds.Center.Y) <= height * 0.65
            && MathInkExpressionLayout.Connected(equationBounds, stroke.Bounds, height);
    }

    public static SceneElement[] Find(SceneElement[] query, IReadOnlyList<SceneElement> elements)
    {
        var querySet = query.ToHashSet();
        // These are the ids already used as sources by an existing answer's equation. Grouped
        // strokes qualify only if they are in this set, and strokes in the set skip the visibility
        // check.
        var knownSources = elements
            .Where(element => (element.Properties as TextProperties)?.MathInkAnswer?.Equation is not null)
            .SelectMany(element => element.GetProperties<TextProperties>().MathInkAnswer!.Equation!.SourceIds)
            .ToHashSet(StringComparer.Ordinal);
        var candidates = elements.Where(element =>
            MathInkAnswerBinding.IsCompleteStroke(element)
            && !querySet.Contains(element)
            && (element.GroupId is null || knownSources.Contains(element.Id))
            && (knownSources.Contains(element.Id) || MathInkAnswerBinding.SourcesVisible([element]))).ToArray();
        if (candidates.Length == 0 || query.Length == 0) return Array.Empty<SceneElement>();

        Rect2D queryBounds = Bounds(query);
        var components = MathInkExpressionLayout.Partition(candidates);
        var rows = components.Where(component => component.HasEquals && component.IsSupported)
            .Select(component => (Sources: component.Sources, Bounds: Bounds(component.Sources))).ToArray();
        // Picks the row with the smallest vertical gap above the query, and breaks ties by the
        // closest left edge.
        var equation = rows.Where(row => row.Bounds.Bottom <= queryBounds.Top && row.Bounds.Left <= queryBounds.Right && row.Bounds.Right >= queryBounds.Left)
            .OrderBy(row => queryBounds.Top - row.Bounds.Bottom)
            .ThenBy(row => Math.Abs(row.Bounds.Left - queryBounds.Left))
            .FirstOrDefault();
        // A default tuple has null Sources, which means no row qualified.
        if (equation.Sources == null) return Array.Empty<SceneElement>();

        var included = equation.Sources.ToHashSet();
        Rect2D extent = equation.Bounds;
        double height = extent.Height;
        // This is the left edge of the nearest other "=" row to the right on the same line. Terms
        // may not reach it, so two equations written side by side stay separate.
        double upperBound = rows.Where(row => row.Bounds.Left > extent.Right && Math.Abs(row.Bounds.Center.Y - extent.Center.Y) <= Math.Max(height, row.Bounds.Height) * .65).Select(row => row.Bounds.Left).DefaultIfEmpty(double.PositiveInfinity).Min();
        var terms = components.Where(component => !component.HasEquals && component.IsSupported)
            .Select(component => (Sources: component.Sources, Bounds: Bounds(component.Sources)));
        // Terms are processed left to right so that each term must connect to the extent built so
        // far.
        foreach (var row in terms.OrderBy(component => component.Bounds.Left).ToArray())
        {
            Rect2D bounds = row.Bounds;
            if (bounds.Left < equation.Bounds.Right || bounds.Right >= upperBound || bounds.Bottom > queryBounds.Top || Math.Abs(bounds.Center.Y - equation.Bounds.Center.Y) > Math.Max(height, bounds.Height) * .65) continue;
            if (!MathInkExpressionLayout.Connected(extent, bounds, Math.Max(height, bounds.Height))) continue;
            included.UnionWith(row.Sources);
            extent = Union(extent, bounds);
            height = Math.Max(height, bounds.Height);
        }
        // Filtering candidates keeps the result in the order of the scene elements.
        return candidates.Where(included.Contains).ToArray();
    }

    /// <summary>
    /// Min and Max throw on an empty array, so callers pass only non-empty arrays.
    /// </summary>
    private static Rect2D Bounds(SceneElement[] sources) => new(
        sources.Min(source => source.Bounds.Left), sources.Min(source => source.Bounds.Top),
        sources.Max(source => source.Bounds.Right) - sources.Min(source => source.Bounds.Left),
        sources.Max(source => source.Bounds.Bottom) - sources.Min(source => source.Bounds.Top));
    private static Rect2D Union(Rect2D left, Rect2D right)
    {
        double x = Math.Min(left.Left, right.Left), y = Math.Min(left.Top, right.Top);
        return new(x, y, Math.Max(left.Right, right.Right) - x, Math.Max(left.Bottom, right.Bottom) - y);
    }

}
