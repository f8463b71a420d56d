/*
 * Parses, holds, re-serializes and hit-tests a vector path whose points lie in a 0..1 space
 * relative to a bounding rectangle. Parse validates strict JSON through ParseCore, and the private
 * constructor then flattens the commands into straight edges and writes CanonicalJson, so every
 * instance carries both derived forms from the moment it exists. Flatten converts quadratics to
 * cubics and splits cubics recursively into line edges, marking implicit closing edges as
 * non-stroke. HitTest scales those edges by the bounds, checks stroke distance, then counts
 * winding for the fill. Limits on JSON length, command count and edge count bound the work.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// 表示标准标准化坐标系下（以所在几何边界框为归一化坐标系原点 0,0 到 1,1）的基础路径绘制指令。
/// </summary>
/// <param name="Verb">动作类型。</param>
/// <param name="First">第一个控制点或者目标点。</param>
/// <param name="Second">对于二次和三次 Bezier，这是第二个控制点或指向束的点。</param>
/// <param name="Third">三次 Bezier 的第三个控制点或指向束的点。</param>
public readonly record struct VectorPathCommand(
    VectorPathVerb Verb, 
    Point2D First, 
    Point2D Second = default, 
    Point2D Third = default
);

/// <summary>
/// 向量矢量路径结构表达化值对象，并存储归一化指令集。
/// 除了指令列表外，它还会预先生成 Canonical JSON 文本与展平后的边。
/// </summary>
public sealed class VectorPathData
{
    // 安全配额常量，保证安全的序列化和避免海量内存开销爆破。
    public const int MaximumCommands = 1024;
    /// <summary>
    /// Compared against json.Length, so this counts UTF-16 characters, not UTF-8 bytes.
    /// </summary>
    public const int MaximumJsonLength = 131_072;
    /// <summary>
    /// Counts flattened edges, not commands. With the depth cap of 12, one cubic can produce up to
    /// 4096 edges, so nine fully subdivided curves (9 × 4096 = 36,864) already exceed 32,768.
    /// </summary>
    private const int MaximumEdges = 32_768;

    /// <summary>
    /// Edges stay in normalized coordinates and are scaled by the bounds on each HitTest call, so
    /// one instance serves any size of box.
    /// </summary>
    private readonly ImmutableArray<Edge> _edges;

    /// <summary>
    /// 初始化向量化结构对象，并立刻锁定路径的边与输出 JSON 文本。
    /// </summary>
    /// <param name="commands">标准化的坐标指令组。</param>
    /// <param name="fillRule">对应的边界封闭计算填充规则。</param>
    private VectorPathData(ImmutableArray<VectorPathCommand> commands, VectorPathFillRule fillRule)
    {
        Commands = commands;
        FillRule = fillRule;
        // Flatten runs before Serialize and can throw when the edge budget is exceeded, so no
        // instance is ever created for an overly complex path.
        _edges = Flatten(commands);
        CanonicalJson = Serialize();
    }

    /// <summary>描述该图形结构所有底层的动作追踪指令集合。</summary>
    public ImmutableArray<VectorPathCommand> Commands { get; }

    /// <summary>确定渲染和光标探测时的内外环区分算法模式。</summary>
    public VectorPathFillRule FillRule { get; }

    /// <summary>
    /// 缓存序列化好的路径图文本（以 canonical 形式存储）。
    /// </summary>
    public string CanonicalJson { get; }

    /// <summary>
    /// 该路径对象预计占用的内存字节数（包含展平后的边）。
    /// </summary>
    public long EstimatedRetainedBytes => Commands.Length * 56L + _edges.Length * 40L + CanonicalJson.Length * 2L;

    /// <summary>
    /// 根据给定的标准化 JSON 文本创建一个可用的路径几何图。
    /// JSON 字段或取值无效时抛出 <see cref="ArgumentException"/>。
    /// </summary>
    /// <param name="json">传入的序列化指令原始 JSON。</param>
    /// <returns>返回由这些元素构造而生的图形对象。</returns>
    public static VectorPathData Parse(string json)
    {
        // The ArgumentExceptions that ParseCore throws itself are not in the filter and pass
        // through unchanged. Only JSON reader failures, wrong value kinds and absent properties
        // are wrapped.
        try
        {
            return ParseCore(json);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            throw new ArgumentException("Vector path contains invalid JSON fields or values.", nameof(json), exception);
        }
    }

    /// <summary>
    /// 执行矢量命中查询。用于在计算交互准星如果指针经过了此元素，可精确计算。
    /// 不仅支持对描边 (Stroke) 容忍度的范围匹配，还支持基于内外部的环绕交叉检查封闭算法填充区判定。
    /// </summary>
    /// <param name="point">准备进行点击查询坐标处。</param>
    /// <param name="bounds">该曲线涵盖的整体绘制范围 (提供坐标如宽和偏移的还原依据)。</param>
    /// <param name="tolerance">抗误区容忍像素偏差值。当目标鼠标明明偏离曲线一点，依然应判定选上。</param>
    /// <param name="hasFill">当前处理是否在意判断边界封闭区的区域色填充面。若为 false，仅检测描边。</param>
    /// <returns>如果命中处在图形的边或只要填充范围现占包裹域了该坐标处时，返回 true 表示命中。</returns>
    public bool HitTest(Point2D point, Rect2D bounds, double tolerance, bool hasFill)
    {
        // With an empty or negative box every edge would collapse, so nothing can be hit.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return false;
        }

        var winding = 0;
        foreach (var edge in _edges)
        {
            // Maps normalized to absolute coordinates. For example, an x of 0.5 in bounds with
            // X=10 and Width=200 gives 110.
            var start = new Point2D(bounds.X + edge.Start.X * bounds.Width, bounds.Y + edge.Start.Y * bounds.Height);
            var end = new Point2D(bounds.X + edge.End.X * bounds.Width, bounds.Y + edge.End.Y * bounds.Height);
            // Only stroke edges count for the tolerance test; the implicit closing edges added by
            // Flatten affect the fill only. Comparing squared values avoids a square root.
            if (edge.Stroke && DistanceSquared(point.X, point.Y, start.X, start.Y, end.X, end.Y) <= tolerance * tolerance)
            {
                return true;
            }
            // This is the 2D cross product of the edge direction and the vector to the point. A
            // positive value means the point lies to the left of the edge.
            var cross = (end.X - start.X) * (point.Y - start.Y) - (point.X - start.X) * (end.Y - start.Y);
            // The half-open test (start.Y ≤ y < end.Y) makes a vertex shared by two edges count
            // once. An upward crossing with the point on the left adds 1, and a downward crossing
            // with the point on the right subtracts 1.
            if (start.Y <= point.Y && end.Y > point.Y && cross > 0)
            {
                winding++;
            }
            else if (start.Y > point.Y && end.Y <= point.Y && cross < 0)
            {
                winding--;
            }
        }

        // NonZero treats any net winding as inside. Otherwise only odd winding counts, so a
        // winding of 2 from overlapping subpaths is inside under NonZero but outside under
        // even-odd.
        return hasFill && (FillRule == VectorPathFillRule.NonZero ? winding != 0 : (winding & 1) != 0);
    }

    /// <summary>
    /// 以规范且严格固定的字段结构顺序，将对此提取组装成校验级的 JSON 字符串。
    /// </summary>
    private string Serialize()
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        // Each point is written as two bare numbers, giving the flat [x, y, ...] layout that
        // ParseCore reads back.
        void Write(Point2D point)
        {
            writer.WriteNumberValue(point.X);
            writer.WriteNumberValue(point.Y);
        }
        writer.WriteStartObject();
        // Any rule other than NonZero is written as "evenOdd".
        writer.WriteString("fillRule", FillRule == VectorPathFillRule.NonZero ? "nonzero" : "evenOdd");
        writer.WriteStartArray("commands");
        foreach (var command in Commands)
        {
            writer.WriteStartObject();
            writer.WriteString("op", command.Verb switch { VectorPathVerb.Move => "move", VectorPathVerb.Line => "line", VectorPathVerb.Quadratic => "quad", VectorPathVerb.Cubic => "cubic", _ => "close" });
            writer.WriteStartArray("points");
            // Move and Line write one point, Quadratic two, Cubic three and Close none. This
            // matches the counts ParseCore expects, so the output can be parsed again.
            if (command.Verb != VectorPathVerb.Close) Write(command.First);
            if (command.Verb is VectorPathVerb.Quadratic or VectorPathVerb.Cubic) Write(command.Second);
            if (command.Verb == VectorPathVerb.Cubic) Write(command.Third);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reads the canonical form: {"fillRule":"nonzero"|"evenOdd","commands":[{"op":..,"points":[..]}]}.
    /// The first command must be a move; each verb carries exactly its number of finite points.
    /// </summary>
    private static VectorPathData ParseCore(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (json.Length > MaximumJsonLength) throw new ArgumentException("Vector path JSON is too long.");
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // RequireFields rejects unknown or repeated names but does not demand presence. A missing
        // fillRule falls back to the default below, and a missing commands property throws
        // KeyNotFoundException, which Parse wraps.
        RequireFields(root, "fillRule", "commands");
        var fillRule = VectorPathFillRule.Nonzero;
        if (root.TryGetProperty("fillRule", out var rule))
        {
            // A JSON null here yields a null string, which falls to the throwing branch.
            fillRule = rule.GetString() switch
            {
                "nonzero" => VectorPathFillRule.Nonzero,
                "evenOdd" => VectorPathFillRule.EvenOdd,
                _ => throw new ArgumentException("Unknown vector path fill rule.")
            };
        }
        var commands = root.GetProperty("commands");
        if (commands.ValueKind != JsonValueKind.Array || commands.GetArrayLength() is 0 or > MaximumCommands)
            throw new ArgumentException($"A vector path needs 1 to {MaximumCommands} commands.");
        // The capacity equals the array length and every element adds exactly one command or
        // throws, so MoveToImmutable at the end finds Count equal to Capacity.
        var builder = ImmutableArray.CreateBuilder<VectorPathCommand>(commands.GetArrayLength());
        foreach (var command in commands.EnumerateArray())
        {
            RequireFields(command, "op", "points");
            var verb = command.GetProperty("op").GetString() switch
            {
                "move" => VectorPathVerb.Move,
                "line" => VectorPathVerb.Line,
                "quad" => VectorPathVerb.Quadratic,
                "cubic" => VectorPathVerb.Cubic,
                "close" => VectorPathVerb.Close,
                _ => throw new ArgumentException("Unknown vector path command.")
            };
            if (builder.Count == 0 && verb != VectorPathVerb.Move)
                throw new ArgumentException("A vector path must start with a move.");
            var points = command.GetProperty("points");
            // Points are a flat number list, two per point. For example, a cubic needs 3 points,
            // so exactly 6 numbers.
            var expected = verb switch { VectorPathVerb.Close => 0, VectorPathVerb.Quadratic => 2, VectorPathVerb.Cubic => 3, _ => 1 };
            if (points.ValueKind != JsonValueKind.Array || points.GetArrayLength() != expected * 2)
                throw new ArgumentException("Vector path command has the wrong number of points.");
            // Unused slots stay at the default (0,0), matching the default values of the command's
            // optional fields.
            Span<Point2D> read = stackalloc Point2D[3];
            for (var i = 0; i < expected; i++)
            {
                double x = points[i * 2].GetDouble(), y = points[i * 2 + 1].GetDouble();
                if (!double.IsFinite(x) || !double.IsFinite(y)) throw new ArgumentException("Vector path points must be finite.");
                read[i] = new Point2D(x, y);
            }
            builder.Add(new VectorPathCommand(verb, read[0], read[1], read[2]));
        }
        return new VectorPathData(builder.MoveToImmutable(), fillRule);
    }

    /// <summary>
    /// 要求 JSON 条目为对象，且只包含允许的属性名、没有重复属性。
    /// </summary>
    private static void RequireFields(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new ArgumentException("Path entry must be an object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (Array.IndexOf(names, property.Name) < 0 || !seen.Add(property.Name))
            {
                throw new ArgumentException("Unknown or duplicate path property.");
            }
        }
    }

    /// <summary>
    /// 预先展平所有的矢量二次或三次 Bezier 路径为直线构件，以便进行造成命中检查以及栅格的要求计算。
    /// </summary>
    /// <param name="commands">输入传进来的命令节段数组。</param>
    /// <returns>转变完毕且能方便执行线面冲突射线探针循环进行求解的其扁平的简单数组集。</returns>
    private static ImmutableArray<Edge> Flatten(ImmutableArray<VectorPathCommand> commands)
    {
        // ParseCore guarantees the first command is a move, so current and start are set before
        // any edge uses them.
        var edges = ImmutableArray.CreateBuilder<Edge>();
        var current = new Point2D();
        var start = new Point2D();
        var hasContour = false;
        foreach (var command in commands)
        {
            switch (command.Verb)
            {
                case VectorPathVerb.Move:
                    // A new move closes the previous open contour with a non-stroke edge. The fill
                    // then treats every subpath as closed, while the stroke test ignores that
                    // edge.
                    if (hasContour)
                    {
                        AddPathEdge(current, start, false, edges);
                    }

                    current = start = command.First;
                    hasContour = true;
                    break;
                case VectorPathVerb.Line:
                    AddPathEdge(current, command.First, true, edges);
                    current = command.First;
                    break;
                case VectorPathVerb.Quadratic:
                    // This is standard degree elevation. The cubic control points lie two thirds
                    // of the way from each endpoint toward the quadratic control point, which
                    // gives the same curve.
                    FlattenCubic(current, Mix(current, command.First, 2.0 / 3), Mix(command.Second, command.First, 2.0 / 3), command.Second, 0, edges);
                    current = command.Second;
                    break;
                case VectorPathVerb.Cubic:
                    FlattenCubic(current, command.First, command.Second, command.Third, 0, edges);
                    current = command.Third;
                    break;
                // An explicit close draws a visible edge back to the contour start and clears
                // hasContour, so no extra non-stroke edge is added later.
                case VectorPathVerb.Close:
                    AddPathEdge(current, start, true, edges);
                    current = start;
                    hasContour = false;
                    break;
            }
        }
        // Gives the last open contour its implicit closing edge for the fill.
        if (hasContour)
        {
            AddPathEdge(current, start, false, edges);
        }
        return edges.ToImmutable();
    }

    /// <summary>求两个控制点或获取其插值中间的近似点。用于切分复杂曲线坐标。</summary>
    private static Point2D Mix(Point2D a, Point2D b, double amount) => new(a.X + (b.X - a.X) * amount, a.Y + (b.Y - a.Y) * amount);
    /// <summary>计算点到线段的距离平方，用于检查该点与边的接近程度。</summary>
    private static double DistanceSquared(double x, double y, double ax, double ay, double bx, double by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var lengthSquared = dx * dx + dy * dy;
        // The projection parameter is clamped to the segment, and a zero-length segment measures
        // to its start. For example, point (1,1) with segment (0,0)–(2,0) gives t=0.5, projection
        // (1,0) and a result of 1.
        var t = lengthSquared > 0 ? Math.Clamp(((x - ax) * dx + (y - ay) * dy) / lengthSquared, 0, 1) : 0;
        var px = x - (ax + t * dx);
        var py = y - (ay + t * dy);
        return px * px + py * py;
    }
    /// <summary>一个基于集合封带的快捷UTIL发射边的工具。若超过配额则拦截不让撑爆。</summary>
    private static void AddPathEdge(Point2D start, Point2D end, bool stroke, ImmutableArray<Edge>.Builder edges)
    {
        // Checked before each add, so a path stops at 32,768 edges, and the ArgumentException
        // surfaces from the constructor during Parse.
        if (edges.Count >= MaximumEdges)
        {
            throw new ArgumentException("Vector path exceeds the subdivision complexity budget.");
        }
        edges.Add(new Edge(start, end, stroke));
    }
    /// <summary>
    /// 分支式递归拆取三次曲线。具有深度截断限制不让过深递归和卡死。使用了De Casteljau算法进行二分。
    /// </summary>
    private static void FlattenCubic(Point2D p0, Point2D p1, Point2D p2, Point2D p3, int depth, ImmutableArray<Edge>.Builder edges)
    {
        // Flatness is the larger squared distance of the two control points from the chord p0–p3,
        // measured in normalized units before scaling. Depth 12 caps one curve at 4096 edges.
        if (depth >= 12 || Math.Max(DistanceSquared(p1.X, p1.Y, p0.X, p0.Y, p3.X, p3.Y), DistanceSquared(p2.X, p2.Y, p0.X, p0.Y, p3.X, p3.Y)) <= 1.4901161193847656e-08)
        {
            AddPathEdge(p0, p3, true, edges);
            return;
        }
        // De Casteljau split at t=0.5. The left half is p0, p01, leftControl, middle and the right
        // half is middle, rightControl, p23, p3, together giving the same curve.
        var p01 = Mix(p0, p1, 0.5);
        var p12 = Mix(p1, p2, 0.5);
        var p23 = Mix(p2, p3, 0.5);
        var leftControl = Mix(p01, p12, 0.5);
        var rightControl = Mix(p12, p23, 0.5);
        var middle = Mix(leftControl, rightControl, 0.5);
        FlattenCubic(p0, p01, leftControl, middle, depth + 1, edges);
        FlattenCubic(middle, rightControl, p23, p3, depth + 1, edges);
    }
    /// <summary>
    /// Stroke is false only for the implicit closing edges added by Flatten.
    /// </summary>
    private readonly record struct Edge(Point2D Start, Point2D End, bool Stroke);
}
