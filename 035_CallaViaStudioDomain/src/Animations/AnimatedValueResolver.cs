/*
 * Resolves the animated value of an element property at the current render time from an animation
 * schedule, and returns the authored base value when there is no schedule or when an export pass
 * has no interactive runs. The public Get, GetById and TryGetById overloads apply that guard and
 * then forward to GetByIdInternal. GetBounds resolves width and height first. It then passes the
 * animated size, rotation and canvas size along, so slide entry presets can rescale their X or Y
 * travel. Bounds contributions are composed onto the current base value through AnimationCompose.
 */
namespace CallaVia.Studio.Domain.Animations;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;

public static partial class AnimatedValueResolver
{
    /// <summary>
    /// Returns an inactive clip when Clip.Enabled resolves false. Otherwise each edge resolves
    /// separately, and the defaults reach 0.1 beyond the 0..1 range on every side.
    /// </summary>
    public static AnimationClipBounds GetClip(string elementId, SceneItemRenderContext context)
    {
        if (!GetById(elementId, "Clip.Enabled", false, context))
        {
            // default leaves IsActive false, because the constructor's default parameter does not
            // apply to default(struct).
            return default;
        }

        var clip = new AnimationClipBounds(
            GetById(elementId, "Clip.Left", -0.1f, context),
            GetById(elementId, "Clip.Top", -0.1f, context),
            GetById(elementId, "Clip.Right", 1.1f, context),
            GetById(elementId, "Clip.Bottom", 1.1f, context),
            IsActive: true);
        // Any non-finite edge collapses the clip to a zero-size active rectangle, which IsEmpty
        // reports as empty, so nothing shows through.
        return clip.IsFinite ? clip : new AnimationClipBounds(0, 0, 0, 0, IsActive: true);
    }

    public static float GetRotation(string elementId, float rotation, SceneItemRenderContext context)
    {
        var offset = GetById(elementId, "RotationOffset", 0d, context);
        // A zero or non-finite offset leaves the rotation untouched. Otherwise the sum wraps with
        // %, which keeps the sign: 350 + 20 gives 10, and -30 + 10 gives -20.
        return offset == 0 || !double.IsFinite(offset)
            ? rotation
            : (float)((rotation + offset) % 360d);
    }

    public static Rect2D GetBounds(
        string elementId,
        Rect2D bounds,
        double rotation,
        Size2D canvasSize,
        SceneItemRenderContext context)
    {
        // No schedule, or an export pass whose playback state is null or has no interactive runs,
        // yields the unanimated bounds.
        if (context.Schedule is not { } schedule ||
            context.Phase == AnimationPhase.Export && (schedule.PlaybackState?.InteractiveRuns.IsEmpty ?? true))
        {
            TraceBounds();
            return bounds;
        }
        // Resolve the size first so the position tracks are evaluated against the animated size.
        var width = GetById(elementId, "Bounds.Width", bounds.Width, context);
        var height = GetById(elementId, "Bounds.Height", bounds.Height, context);
        // The spatial context carries the animated size, so slide entries size their overshoot
        // from what is actually drawn.
        var spatial = new BoundsEvaluation(
            new Rect2D(bounds.X, bounds.Y, width, height),
            rotation,
            canvasSize);
        var x = GetByIdInternal(
            elementId,
            context.Phase,
            "Bounds.X",
            bounds.X,
            context.Time,
            schedule,
            spatial,
            context.InteractionTime);
        var y = GetByIdInternal(
            elementId,
            context.Phase,
            "Bounds.Y",
            bounds.Y,
            context.Time,
            schedule,
            spatial,
            context.InteractionTime);
        return new Rect2D(x, y, width, height);
    }

    /// <summary>
    /// Calls to this method are removed at compile time unless DEBUG_VERBOSE is defined.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    private static void TraceBounds()
    {
        Debug.Write("");
    }

    public static T Get<T>(SceneElement element, string propertyPath, T baseValue, SceneItemRenderContext context) =>
        GetById(element.Id, propertyPath, baseValue, context);

    public static T GetById<T>(string elementId, string propertyPath, T baseValue, SceneItemRenderContext context)
    {
        if (context.Schedule is not { } schedule ||
            context.Phase == AnimationPhase.Export && (schedule.PlaybackState?.InteractiveRuns.IsEmpty ?? true))
        {
            return baseValue;
        }
        return GetByIdInternal(
            elementId,
            context.Phase,
            propertyPath,
            baseValue,
            context.Time,
            schedule,
            interactionTime: context.InteractionTime);
    }

    public static bool TryGetById<T>(
        string elementId,
        string propertyPath,
        T baseValue,
        SceneItemRenderContext context,
        out T value) =>
        TryGetById(elementId, propertyPath, baseValue, context, out value, out _);

    public static bool TryGetById<T>(
        string elementId,
        string propertyPath,
        T baseValue,
        SceneItemRenderContext context,
        out T value,
        out bool propertyOverride)
    {
        // value and propertyOverride are set before the guard, so a false return still hands back
        // the base value.
        value = baseValue;
        propertyOverride = false;
        if (context.Schedule is not { } schedule ||
            context.Phase == AnimationPhase.Export && (schedule.PlaybackState?.InteractiveRuns.IsEmpty ?? true))
        {
            return false;
        }

        value = GetByIdInternal(
            elementId,
            context.Phase,
            propertyPath,
            baseValue,
            context.Time,
            schedule,
            out var contributed,
            out propertyOverride,
            interactionTime: context.InteractionTime);
        // The result reports the contributed flag from the internal resolution, not whether value
        // differs from the base.
        return contributed;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static T Get<T>(
        SceneElement element,
        AnimationPhase phase,
        string propertyPath,
        T baseValue,
        TimeSpan clockTime,
        AnimationSchedule? schedule)
    {
        // Unlike the context-based overloads, any export pass returns the base value here, even
        // when interactive runs exist.
        if (phase == AnimationPhase.Export || schedule is null)
        {
            return baseValue;
        }
        return GetByIdInternal(element.Id, phase, propertyPath, baseValue, clockTime, schedule);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static T GetById<T>(
        string elementId,
        AnimationPhase phase,
        string propertyPath,
        T baseValue,
        TimeSpan clockTime,
        AnimationSchedule? schedule)
    {
        if (phase == AnimationPhase.Export || schedule is null)
        {
            return baseValue;
        }
        return GetByIdInternal(elementId, phase, propertyPath, baseValue, clockTime, schedule);
    }

    /// <summary>
    /// This convenience form discards the contributed and override flags.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static T GetByIdInternal<T>(
        string elementId,
        AnimationPhase phase,
        string propertyPath,
        T baseValue,
        TimeSpan clockTime,
        AnimationSchedule schedule,
        BoundsEvaluation? spatial = null,
        TimeSpan? interactionTime = null) =>
        GetByIdInternal(elementId, phase, propertyPath, baseValue, clockTime, schedule, out _, out _, spatial, interactionTime);

    /// <summary>
    /// Looks up the element's schedule entries and tries a PropertySequence animation for the path.
    /// With no entries, or no matching animation, it returns the underlying value rather than the
    /// base value.
    /// </summary>
    private static T ResolvePropertySequence<T>(
        string elementId,
        string path,
        T baseValue,
        T underlying,
        TimeSpan time,
        AnimationSchedule schedule,
        bool useSavedCursor,
        BoundsEvaluation? spatial,
        ref bool contributed,
        ref bool propertyOverride)
    {
        if (!schedule.EntryByElement.TryGetValue(elementId, out var entries))
        {
            return underlying;
        }

        // The saved cursor prefers the sequence click ordinal, then the released one. Both
        // branches fall back to int.MaxValue when the playback state or ordinal is absent.
        var ordinal = useSavedCursor
            ? schedule.PlaybackState?.SequenceReleasedClickOrdinal ??
              schedule.PlaybackState?.ReleasedClickOrdinal ??
              int.MaxValue
            : schedule.PlaybackState?.ReleasedClickOrdinal ?? int.MaxValue;
        if (!TryResolvePropertyAnimation(
                entries,
                path,
                baseValue,
                time,
                ordinal,
                spatial,
                AnimationPlaybackMode.PropertySequence,
                out var sequenced))
        {
            return underlying;
        }

        // A sequenced animation replaces the underlying value outright and sets both flags.
        contributed = true;
        propertyOverride = true;
        return sequenced;
    }

    // Scene slide entries overshoot by 100px past the frame. Only the overall
    // contribution is re-ranged; the base-value reference is left untouched so
    // the rendered base stays fixed.
    private static bool IsSlideEntry(in EntrySchedule entry) =>
        entry.PlaybackEntry.Kind == AnimationPresetKind.Entry &&
        entry.PlaybackEntry.PresetId is "slide.in.left" or "slide.in.right"
            or "slide.in.top" or "slide.in.bottom";

    /// <summary>
    /// Rescales a slide entry's travel on its own axis so that at the start the element's rotated
    /// box sits 100 past the canvas edge. Every other type, path or preset returns the contribution
    /// unchanged.
    /// </summary>
    private static T ResolveSlideEntry<T>(
        T contribution,
        T anchor,
        AnimationTimeline<T> timeline,
        string path,
        in EntrySchedule entry,
        BoundsEvaluation? spatial)
    {
        if (typeof(T) != typeof(double) ||
            spatial is not { } evaluation ||
            !IsSlideEntry(entry))
        {
            return contribution;
        }

        var canvasSize = evaluation.CanvasSize;
        if (!double.IsFinite(canvasSize.Width) || !double.IsFinite(canvasSize.Height) ||
            canvasSize.Width <= 0 || canvasSize.Height <= 0)
        {
            return contribution;
        }

        var axisPath = entry.PlaybackEntry.PresetId is "slide.in.left" or "slide.in.right"
            ? "Bounds.X"
            : "Bounds.Y";
        if (!string.Equals(path, axisPath, StringComparison.Ordinal))
        {
            return contribution;
        }

        var bounds = evaluation.Bounds;
        var radians = evaluation.Rotation * Math.PI / 180d;
        var cos = Math.Abs(Math.Cos(radians));
        var sin = Math.Abs(Math.Sin(radians));
        // These are the half extents of the rotated box. At 90 degrees cos is 0 and sin is 1, so
        // halfWidth becomes Height / 2.
        var halfWidth = (Math.Abs(bounds.Width) * cos + Math.Abs(bounds.Height) * sin) / 2;
        var halfHeight = (Math.Abs(bounds.Width) * sin + Math.Abs(bounds.Height) * cos) / 2;
        // For slide.in.left with center X 200 and halfWidth 50, desired is min(0, -200 - 50 - 100)
        // = -350. That places the right edge at -100. The clamp keeps the offset pointing
        // off-canvas.
        var desired = entry.PlaybackEntry.PresetId switch
        {
            "slide.in.left" => Math.Min(0, -bounds.Center.X - halfWidth - 100),
            "slide.in.right" => Math.Max(0, canvasSize.Width - bounds.Center.X + halfWidth + 100),
            "slide.in.top" => Math.Min(0, -bounds.Center.Y - halfHeight - 100),
            _ => Math.Max(0, canvasSize.Height - bounds.Center.Y + halfHeight + 100)
        };

        // currentDelta is the preset's own start offset from the anchor. A near-zero delta is
        // rejected to avoid dividing by it.
        var start = timeline.Evaluate(TimeSpan.Zero, anchor);
        var reference = Unsafe.As<T, double>(ref anchor);
        var currentDelta = Unsafe.As<T, double>(ref start) - reference;
        if (!double.IsFinite(desired) || !double.IsFinite(currentDelta) ||
            Math.Abs(currentDelta) < 0.0001)
        {
            return contribution;
        }

        // The Unsafe.As reinterpretation holds because T was checked to be double. For example,
        // with anchor 200, start 0 (delta -200) and contribution 100, the fraction is 0.5 and the
        // result is 200 + (-350 × 0.5) = 25.
        var adjusted = reference + desired * ((Unsafe.As<T, double>(ref contribution) - reference) / currentDelta);
        return Unsafe.As<double, T>(ref adjusted);
    }

    /// <summary>
    /// For double bounds paths this returns the matching component of the entry's anchor rectangle.
    /// For any other path or type it returns the base value.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static T AnchorFor<T>(string propertyPath, T baseValue, Rect2D? anchorBounds)
    {
        if (anchorBounds is not { } anchor || typeof(T) != typeof(double))
        {
            return baseValue;
        }

        var baseDouble = Unsafe.As<T, double>(ref baseValue);
        var selected = propertyPath switch
        {
            "Bounds.X" => anchor.X,
            "Bounds.Y" => anchor.Y,
            "Bounds.Width" => anchor.Width,
            "Bounds.Height" => anchor.Height,
            _ => baseDouble
        };
        return Unsafe.As<double, T>(ref selected);
    }

    private readonly record struct BoundsEvaluation(Rect2D Bounds, double Rotation, Size2D CanvasSize);

    private static T BoundsOverlay<T>(
        T value,
        AnimationTimeline<T> timeline,
        in EntrySchedule entry,
        ref PropertyBag<T> bag)
    {
        // Keep the bounds handler's slide adjust-in-place path; only the final
        // per-property combination uses the intrinsic compose rule. Intrinsic
        // paths keep last-wins so the slide overlay keeps working untouched.
        var anchor = AnchorFor(bag.path, bag.baseValue, entry.AnchorBounds);
        // The slide adjustment runs against the anchor before composing.
        value = ResolveSlideEntry(value, anchor, timeline, bag.path, entry, bag.spatial);
        // For doubles this yields base + (value - anchor). With base 300, anchor 200 and value 25,
        // the result is 125.
        return bag.path is "Bounds.X" or "Bounds.Y" or "Bounds.Width" or "Bounds.Height"
            ? AnimationCompose.Combine(bag.baseValue, value, anchor)
            : value;
    }

    /// <summary>
    /// Auto layout lets the runtime order these fields. The bag carries path, base and spatial
    /// context by ref.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct PropertyBag<T>
    {
        public string path;
        public T baseValue;
        public BoundsEvaluation? spatial;
    }
}
