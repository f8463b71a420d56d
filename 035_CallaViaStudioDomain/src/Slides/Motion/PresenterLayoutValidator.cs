/*
 * Checks whether scene content can intrude on a protected presenter region and returns structured
 * findings. Each finding is either an overlap or an "unassessed" result for cases where the
 * geometry cannot be bounded. `Validate` works on one scene. It builds a padded reservation
 * through `GetReservedBounds`, then tests each visible element's conservative motion envelope from
 * `TryEnvelope` against that reservation. `ValidateTransitions` applies the same envelopes across
 * slide navigation. It builds and caches a per-scene `Profile`, sweeps each element through the
 * resolved transition with `Sweep`, and stops at the first problem, so it returns at most one
 * finding. A shared work counter, capped by `MaximumTransitionWork`, limits the whole transition
 * analysis.
 */
using ScenePresenterCompositionMode = CallaVia.Studio.Domain.Project.ScenePresenterMode;
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Domain.Slides.Motion;

/// <summary>
/// Decidable native layout checks for presenter composition. Static protection
/// uses the scene's current renderer geometry; unbounded trajectories are
/// explicit unassessed findings rather than optional geometry heuristics.
/// </summary>
public static class PresenterLayoutValidator
{
    /// <summary>
    /// Budget shared by one `ValidateTransitions` call. It counts origin/destination pair visits,
    /// animation entries, keyframes and elements; once the count passes this value, the analysis
    /// returns a single work-budget finding.
    /// </summary>
    private const int MaximumTransitionWork = 1_000_000;

    /// <summary>
    /// Validates the presenter reservation against the scene's elements. Any
    /// additional elements are checked as if they belonged to the same scene.
    /// </summary>
    public static ImmutableArray<MotionFinding> Validate(
        Scene scene,
        CancellationToken cancellationToken = default,
        IReadOnlyList<SceneElement>? additionalElements = null)
    {
        // Region and overlap problems become findings, but a null scene is a caller error and
        // throws.
        ArgumentNullException.ThrowIfNull(scene);
        cancellationToken.ThrowIfCancellationRequested();

        // With no speaker or no composition there is nothing to protect, so the result is empty
        // rather than unassessed.
        SceneSpeakerSettings? speaker = scene.Metadata.Speaker;
        ScenePresenterComposition? setting = speaker?.Composition;
        if (setting is null)
        {
            return ImmutableArray<MotionFinding>.Empty;
        }

        // Unknown compatibility members must not be mistaken for a natively
        // supported "none" state.
        if (setting.ExtensionData is { Count: > 0 })
        {
            // This path returns a single finding and skips every geometric check, because the
            // extra members could change what the reservation means.
            return ImmutableArray.Create(Finding(
                "PRESENTER_MOTION_UNASSESSED",
                "$.presenter",
                "Native presenter fields from an unsupported layout contract are preserved but cannot be evaluated.",
                "Supported native presenter fields with proven reservation semantics",
                "unassessed native presenter payload",
                "Use a CallaVia version that supports these fields, or explicitly author a supported presenter contract after reviewing the layout."));
        }
        // This check sits after the extension-data check, so an unknown payload whose mode reads
        // as None is still reported.
        if (setting.Mode == ScenePresenterCompositionMode.None)
        {
            return ImmutableArray<MotionFinding>.Empty;
        }

        // Findings accumulate from here on; later checks add to this builder instead of returning
        // early.
        ImmutableArray<MotionFinding>.Builder findings = ImmutableArray.CreateBuilder<MotionFinding>();
        // These comparisons reject a region that leaves the 0..1 normalized range or has a
        // nonpositive extent, and a canvas that is not finite and positive. For example, X = 0.8
        // with Width = 0.3 gives 1.1 > 1, which fails. `X + Width <= X` is how a zero or negative
        // width is caught.
        if (speaker!.X < 0d || speaker.Y < 0d ||
            speaker.X + speaker.Width > 1d || speaker.Y + speaker.Height > 1d ||
            speaker.X + speaker.Width <= speaker.X || speaker.Y + speaker.Height <= speaker.Y ||
            !double.IsFinite(scene.Metadata.Size.Width) || !double.IsFinite(scene.Metadata.Size.Height) ||
            scene.Metadata.Size.Width <= 0 || scene.Metadata.Size.Height <= 0)
        {
            // An invalid region makes every overlap test meaningless, so only this one finding is
            // returned.
            findings.Add(Finding(
                "PRESENTER_REGION",
                "$.presenter.region",
                "Presenter reservation is outside a finite positive canvas.",
                "Positive normalized region wholly inside the canvas",
                "invalid region or canvas",
                "Move the person region inside the canvas; keep actual camera bounds separate."));
            // Returning here keeps a broken reservation from reaching `GetReservedBounds`.
            return findings.ToImmutable();
        }

        // The mode is not None and the region passed the checks above, so `GetReservedBounds`
        // returns a value here and the null-forgiving `.Value` is sound.
        Rect2D reserved;
        try
        {
            // An `ArgumentOutOfRangeException` raised while the padded reservation is built is
            // caught below and reported as unassessed rather than rethrown.
            reserved = GetReservedBounds(scene)!.Value;
        }
        catch (ArgumentOutOfRangeException)
        {
            findings.Add(Unassessed(
                "$.presenter.region",
                "Reservation exceeds native render coordinates."));
            return findings.ToImmutable();
        }
        // Extra elements are validated as if they belonged to this scene. A null or empty list
        // reuses `scene.Elements` without copying.
        IReadOnlyList<SceneElement> elements = additionalElements is null || additionalElements.Count <= 0
            ? scene.Elements
            : scene.Elements.Concat(additionalElements).ToArray();
        // IDs are compared ordinally, so IDs that differ only in case count as different elements.
        Dictionary<string, SceneElement> byId = new(StringComparer.Ordinal);
        foreach (SceneElement element in elements)
        {
            // The first element with an ID is kept. Each later duplicate adds its own unassessed
            // finding, and validation then continues.
            if (!byId.TryAdd(element.Id, element))
            {
                findings.Add(Unassessed(
                    "$.elements",
                    "Duplicate native element IDs prevent reservation validation."));
            }
        }

        // Only IDs that both exist and pass `CanAllowOverlap` end up in this set. Rejected IDs
        // still receive the normal overlap check below.
        HashSet<string> authorized = new(StringComparer.Ordinal);
        foreach (string id in setting.AllowedOverlapElementIds)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An allowed ID with no matching element produces a finding and is otherwise ignored.
            if (!byId.TryGetValue(id, out SceneElement? authorizedElement))
            {
                findings.Add(Finding(
                    "PRESENTER_OVERLAP_TARGET",
                    "$.presenter.allowOverlap",
                    "Allowed decoration does not exist.",
                    "Existing native decoration ID",
                    id,
                    "Remove the stale ID or restore its decoration."));
                continue;
            }
            // Text, Camera, Audio and any other type missing from the `CanAllowOverlap` list
            // cannot be exempted. The finding reports the element's actual type.
            if (!CanAllowOverlap(authorizedElement))
            {
                findings.Add(Finding(
                    "PRESENTER_CRITICAL_OVERLAP",
                    ElementPath(id),
                    "Text and live sources cannot opt out of presenter protection.",
                    "Explicitly allowed non-text decoration",
                    authorizedElement.Type.ToString(),
                    "Keep text outside the person region; allow only non-text decorations."));
                continue;
            }
            // Only these IDs skip the overlap test in the loop below.
            authorized.Add(id);
        }
        // Animation entries are grouped once per element ID, so each element's tracks are looked
        // up in the loop instead of rescanned.
        Dictionary<string, AnimationEntry[]> entriesByElementId = scene.AnimationStore.Entries
            .GroupBy(entry => entry.ElementId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        // Elements are visited in scene order, then additional elements. Each element yields at
        // most one finding, either unassessed or overlap.
        foreach (SceneElement element in elements)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Camera frames are not positioned by their nominal bounds, and
            // audio has no camera content to obstruct.
            if (element.Type is ElementType.Camera or ElementType.Audio || authorized.Contains(element.Id))
            {
                continue;
            }
            // An element with no animation entries gets an empty array, so its envelope is its
            // static geometry.
            AnimationEntry[] entries = entriesByElementId.GetValueOrDefault(element.Id) ?? Array.Empty<AnimationEntry>();
            // An element that is hidden or fully transparent, and has no track that could change
            // that, cannot obstruct the presenter.
            if (!CouldBeVisible(element, entries))
            {
                continue;
            }
            // When the envelope cannot be bounded, `reason` is always set, and the element is
            // reported as unassessed rather than assumed clear.
            if (!TryEnvelope(element, entries, scene.Metadata.Size, cancellationToken, out Rect2D bounds, out string? reason))
            {
                findings.Add(Unassessed(ElementPath(element.Id), reason!));
                continue;
            }

            // Edges that only touch the reservation do not overlap it.
            if (bounds.Left < reserved.Right && bounds.Right > reserved.Left &&
                bounds.Top < reserved.Bottom && bounds.Bottom > reserved.Top)
            {
                // The finding's actual value is the full envelope, including motion, stroke and
                // rounding margins, not just the static bounds.
                findings.Add(Finding(
                    "PRESENTER_OVERLAP",
                    ElementPath(element.Id),
                    "Element or its complete motion envelope intersects the protected person region and padding.",
                    "Entire element trajectory outside the reserved person region",
                    Format(bounds),
                    "Move or resize the content, change its complete trajectory, or explicitly allow this non-text decoration. Camera frame bounds do not define the person region."));
            }
        }
        return findings.ToImmutable();
    }

    /// <summary>
    /// Returns the native reservation, including padding, that renderer
    /// obstacle avoidance must treat as protected, or null when no presenter
    /// composition is active.
    /// </summary>
    public static Rect2D? GetReservedBounds(Scene scene)
    {
        // A null scene is a caller error; a scene without a presenter gives null.
        ArgumentNullException.ThrowIfNull(scene);

        SceneSpeakerSettings? speaker = scene.Metadata.Speaker;
        ScenePresenterComposition? setting = speaker?.Composition;
        // Region validity is not checked here. `Validate` and `ValidateTransitions` check the
        // region before calling this, and a call on an unchecked region can throw or yield
        // nonfinite bounds.
        if (speaker is null || setting is null || setting.Mode == ScenePresenterCompositionMode.None)
        {
            return null;
        }

        // `ToBounds` maps the normalized speaker region onto the scene's canvas size.
        Rect2D bounds = speaker.ToBounds(scene.Metadata.Size);
        double padding = setting.PaddingPx;
        // Padding grows every side equally. For example, bounds (100, 200, 300, 400) with 16 px
        // padding give (84, 184, 332, 432).
        return new Rect2D(
            bounds.X - padding,
            bounds.Y - padding,
            bounds.Width + 2 * padding,
            bounds.Height + 2 * padding);
    }

    /// <summary>
    /// Exemption requires both conditions. Properties must not be text, and the type must be one of
    /// six decoration kinds, so Camera and Audio never qualify.
    /// </summary>
    private static bool CanAllowOverlap(SceneElement element) =>
        element.Properties is not TextProperties &&
        element.Type is ElementType.Image or ElementType.Object or
            ElementType.EmojiSet or ElementType.Lottie or ElementType.Screen or ElementType.Game;

    /// <summary>
    /// Invisibility or zero opacity rules an element out only when no track animates that same
    /// property.
    /// </summary>
    private static bool CouldBeVisible(SceneElement element, AnimationEntry[] entries)
    {
        // A track for the `IsVisible` key counts whatever its values are, so a hidden element that
        // might be shown is treated as possibly visible.
        bool animatesVisibility = entries.Any(
            entry => entry.KeyFrames.Any(pair => string.Equals(pair.Key, nameof(SceneElement.IsVisible), StringComparison.Ordinal)));
        bool animatesOpacity = entries.Any(
            entry => entry.KeyFrames.Any(pair => string.Equals(pair.Key, nameof(SceneElement.Opacity), StringComparison.Ordinal)));
        // Example: `IsVisible` false with no visibility track returns false even at opacity 1.
        // `IsVisible` true with opacity 0 and an opacity track returns true.
        return (element.IsVisible || animatesVisibility) &&
               (element.Opacity > 0 || animatesOpacity);
    }

    /// <summary>
    /// Builds a conservative axis-aligned rectangle that covers every position the element can
    /// occupy across all its tracks, including strokes, rotation and float rounding. On failure it
    /// returns false with a reason. `Validate` and `Profile` both rely on it, so a track type it
    /// rejects blocks both single-scene and transition checks.
    /// </summary>
    private static bool TryEnvelope(
        SceneElement element,
        AnimationEntry[] entries,
        Size2D canvas,
        CancellationToken cancellationToken,
        out Rect2D envelope,
        out string? reason)
    {
        envelope = default;
        // This default reason covers early exits that set no more specific reason, such as
        // nonfinite or nonpositive static bounds.
        reason = "Native motion geometry cannot be bounded conservatively.";
        // Text that neither clips nor shrinks to fit is rejected, because its glyphs can paint
        // beyond `Bounds`.
        if (element.Properties is TextProperties { ClipOverflow: false, AutoFit: not TextAutoFit.ShrinkToFit })
        {
            reason = "Unclipped text may paint glyphs outside its viewport; native ink bounds are required to protect the presenter.";
            return false;
        }

        // Static geometry must be finite, have positive size and a finite rotation before any
        // motion is folded in.
        Rect2D staticBounds = element.Bounds;
        if (!FiniteBounds(staticBounds) || staticBounds.Width <= 0 || staticBounds.Height <= 0 || !float.IsFinite(element.Rotation))
        {
            return false;
        }

        // Each range starts as the static value, so the envelope always includes the element's
        // unanimated pose.
        PresenterValueRange x = PresenterValueRange.Point(staticBounds.X);
        PresenterValueRange y = PresenterValueRange.Point(staticBounds.Y);
        PresenterValueRange width = PresenterValueRange.Point(staticBounds.Width);
        PresenterValueRange height = PresenterValueRange.Point(staticBounds.Height);
        bool animatedRotation = false;
        double outline = 0d;

        // Tracks are processed one by one. Any unsupported track ends the whole envelope with a
        // specific reason.
        foreach (AnimationEntry entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach ((string path, object raw) in entry.KeyFrames)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // An empty timeline contributes no values and is skipped before its path is
                // inspected.
                if (raw is IAnimationTimeline { IsEmpty: true }) continue;
                // Opacity, visibility and colour tracks cannot move geometry, so they are ignored
                // here.
                if (path is nameof(SceneElement.Opacity) or nameof(SceneElement.IsVisible) or
                    "Properties.Color" or "Properties.Fill") continue;
                // Only these six paths have envelope rules below; any other animated path makes
                // the element unassessed.
                if (path is not ("Bounds.X" or "Bounds.Y" or "Bounds.Width" or "Bounds.Height" or
                    "RotationOffset" or "Properties.Thickness"))
                {
                    reason = $"Property {path} has no proven geometry envelope; validate or replace this native track.";
                    return false;
                }
                // Non-property entries and the four named slide-in presets are rejected even when
                // their paths are in the supported list.
                if (!entry.IsPropertyAnimation ||
                    entry.PresetId is "slide.in.left" or "slide.in.right" or "slide.in.top" or "slide.in.bottom")
                {
                    reason = "Layered presets and canvas-relative slide presets require a proven native geometry envelope.";
                    return false;
                }

                PresenterValueRange range;
                // Only double and float timelines can be bounded. Other value types go through
                // `Fail` and are reported as nonfinite or unsupported.
                bool valid = raw switch
                {
                    AnimationTimeline<double> value => PresenterMotionEnvelope.TryTimeline(value, cancellationToken, out range),
                    AnimationTimeline<float> value => PresenterMotionEnvelope.TryTimeline(value, cancellationToken, out range),
                    _ => Fail(out range)
                };
                if (!valid)
                {
                    reason = $"Property {path} contains nonfinite values or an unsupported easing.";
                    return false;
                }

                // The track's values are measured relative to `AnchorBounds` when present,
                // otherwise to the static bounds.
                Rect2D anchor = entry.AnchorBounds ?? staticBounds;
                switch (path)
                {
                    // Example for `AtBase`: static X 100, anchor X 50, track range 40..80 re-bases
                    // to 90..130, and the union with the starting point 100 stays 90..130.
                    case "Bounds.X": x = x.Union(AtBase(range, staticBounds.X, anchor.X)); break;
                    case "Bounds.Y": y = y.Union(AtBase(range, staticBounds.Y, anchor.Y)); break;
                    case "Bounds.Width": width = width.Union(AtBase(range, staticBounds.Width, anchor.Width)); break;
                    case "Bounds.Height": height = height.Union(AtBase(range, staticBounds.Height, anchor.Height)); break;
                    // Rotation only sets a flag; any nonzero offset switches to the full-turn
                    // bound below instead of tracking exact angles.
                    case "RotationOffset": animatedRotation |= range.Minimum != 0d || range.Maximum != 0d; break;
                    // Outline thickness keeps the largest positive maximum seen across all
                    // thickness tracks; a negative thickness adds nothing.
                    case "Properties.Thickness": outline = Math.Max(outline, Math.Max(0d, range.Maximum)); break;
                }
            }
        }

        // Easing overshoot is valid, but zero/negative or non-finite geometry
        // is rejected rather than silently clamped.
        if (!x.IsFinite || !y.IsFinite || !width.IsFinite || !height.IsFinite ||
            width.Minimum <= 0d || height.Minimum <= 0d)
        {
            reason = "Motion may produce nonpositive or nonfinite geometry, including easing overshoot.";
            return false;
        }

        // Strokes may paint outside the nominal bounds; the guard grows with
        // scaled geometry and animated outline thickness.
        double strokeGuard = 0d;
        if (element.Properties is GeometricProperties geometry)
        {
            // Shadow extent is not modelled, so any shadowed geometric element is unassessed.
            if (geometry.HasShadow)
            {
                reason = "Native shadow extent is not bounded by this geometry contract.";
                return false;
            }
            // The guard is the largest distance by which the drawn depiction extends past the
            // static bounds on any side, floored at 0.
            Rect2D depictions = geometry.ComputeBounds(element.Type);
            strokeGuard = Math.Max(Math.Max(
                Math.Max(staticBounds.Left - depictions.Left, depictions.Right - staticBounds.Right),
                Math.Max(staticBounds.Top - depictions.Top, depictions.Bottom - staticBounds.Bottom)), 0d);
            // The guard scales with the largest growth ratio, never below 1. For example, a 2 px
            // overhang on a width that animates from 100 to 150 gives 2 × 1.5 = 3, plus any
            // animated outline.
            double renderScale = Math.Max(1d,
                Math.Max(width.Maximum / staticBounds.Width, height.Maximum / staticBounds.Height));
            strokeGuard = strokeGuard * renderScale + outline;
        }

        // Cover both the double-precision and the native float rotation components.
        double angle = element.Rotation * Math.PI / 180d;
        (float sin, float cos) = ElementTransformGeometry.NativeRotationComponents(element.Rotation);
        // Each range holds both the double-precision value and the native float value, so the
        // envelope covers whichever one the renderer produces.
        PresenterValueRange cosLine = PresenterValueRange.Point(Math.Cos(angle)).Union(PresenterValueRange.Point(cos));
        PresenterValueRange sinLine = PresenterValueRange.Point(Math.Sin(angle)).Union(PresenterValueRange.Point(sin));

        // With animated rotation, any angle is possible, so the element is bounded by a circle
        // around its rotation origin.
        if (animatedRotation)
        {
            // Any rotation may swing the element around its origin; bound it by
            // the farthest corner distance from the smallest and largest origins.
            Point2D staticOrigin = ElementTransformGeometry.RotationOrigin(
                new Rect2D(x.Minimum, y.Minimum, width.Minimum, height.Minimum), element.Pivot);
            Point2D staticMaximumOrigin = ElementTransformGeometry.RotationOrigin(
                new Rect2D(x.Maximum, y.Maximum, width.Maximum, height.Maximum), element.Pivot);
            // Example: a maximum size of 100 × 50 with pivot (0.5, 0.5) and no guard gives offsets
            // 50 and 25, so the radius is about 55.9.
            double maxHorizontalOffset = width.Maximum * Math.Max(element.Pivot.X, 1d - element.Pivot.X) + strokeGuard;
            double maxVerticalOffset = height.Maximum * Math.Max(element.Pivot.Y, 1d - element.Pivot.Y) + strokeGuard;
            // `BitIncrement` and `BitDecrement` move every bound one double step outward, so
            // rounding in `Sqrt` and in the additions cannot shrink the circle.
            double maxHalfRadius = Math.BitIncrement(Math.Sqrt(maxHorizontalOffset * maxHorizontalOffset + maxVerticalOffset * maxVerticalOffset));
            double originMinimumX = Math.BitDecrement(staticOrigin.X - maxHalfRadius);
            double originMinimumY = Math.BitDecrement(staticOrigin.Y - maxHalfRadius);
            double originMaximumX = Math.BitIncrement(staticMaximumOrigin.X + maxHalfRadius);
            double originMaximumY = Math.BitIncrement(staticMaximumOrigin.Y + maxHalfRadius);
            envelope = new Rect2D(
                originMinimumX,
                originMinimumY,
                originMaximumX - originMinimumX,
                originMaximumY - originMinimumY);
        }
        else
        {
            // Without animated rotation, the fixed angle is applied with interval arithmetic over
            // all combinations of position and size.
            PresenterValueRange pivotX = PresenterValueRange.Point(element.Pivot.X);
            PresenterValueRange pivotY = PresenterValueRange.Point(element.Pivot.Y);
            PresenterValueRange visualCenterX = x + width * pivotX;
            PresenterValueRange visualCenterY = y + height * pivotY;

            // The offsets from the pivot to the corners span from -pivot to 1 - pivot of the size.
            // With pivot 0.5 and width 100 that is -50..50.
            PresenterValueRange offsetX = new PresenterValueRange(-element.Pivot.X, 1d - element.Pivot.X) * width;
            PresenterValueRange offsetY = new PresenterValueRange(-element.Pivot.Y, 1d - element.Pivot.Y) * height;
            // Applying the rotation to these intervals yields ranges that contain every rotated
            // corner's x and y.
            PresenterValueRange originX = visualCenterX + offsetX * cosLine - offsetY * sinLine;
            PresenterValueRange originY = visualCenterY + offsetX * sinLine + offsetY * cosLine;

            // Expand by the stroke guard projected onto both rotated axes.
            double bounds = strokeGuard * (Math.Abs(cosLine.Maximum) + Math.Abs(sinLine.Maximum));
            envelope = new Rect2D(
                originX.Minimum - bounds,
                originY.Minimum - bounds,
                originX.Maximum - originX.Minimum + 2d * bounds,
                originY.Maximum - originY.Minimum + 2d * bounds);
        }

        // During rotation the sine and cosine ranges are widened to -1..1, so the float error
        // bound matches the full-turn envelope.
        if (!PresenterNativeCoordinateError.TryGetError(
            x,
            y,
            width,
            height,
            animatedRotation ? new PresenterValueRange(-1d, 1d) : cosLine,
            animatedRotation ? new PresenterValueRange(-1d, 1d) : sinLine,
            element.Pivot,
            canvas,
            strokeGuard,
            out double coordinateErrorX,
            out double coordinateErrorY))
        {
            reason = "Native float coordinate arithmetic cannot be bounded for this geometry.";
            return false;
        }

        // Widen by the bounded native float coordinate error.
        envelope = new Rect2D(
            envelope.X - coordinateErrorX,
            envelope.Y - coordinateErrorY,
            envelope.Width + 2d * coordinateErrorX,
            envelope.Height + 2d * coordinateErrorY);

        // Large geometry, guards or error terms can still overflow, so the final rectangle is
        // checked again before success is reported.
        if (!FiniteBounds(envelope))
        {
            reason = "Motion envelope exceeds finite render coordinates.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shifts a track's value range from its anchor onto the static base: base + (range - anchor).
    /// </summary>
    private static PresenterValueRange AtBase(PresenterValueRange range, double value, double anchor) =>
        PresenterValueRange.Point(value) + (range - PresenterValueRange.Point(anchor));
    /// <summary>
    /// Puts a default range into the out parameter so the switch expression can report an
    /// unsupported timeline type as false.
    /// </summary>
    private static bool Fail(out PresenterValueRange range)
    {
        range = default;
        return false;
    }

    /// <summary>
    /// Checks the edges rather than width and height, because a finite origin and size can still
    /// produce an infinite edge.
    /// </summary>
    private static bool FiniteBounds(Rect2D bounds) =>
        double.IsFinite(bounds.Left) && double.IsFinite(bounds.Top) &&
        double.IsFinite(bounds.Right) && double.IsFinite(bounds.Bottom);

    /// <summary>
    /// The ID is JSON-serialized, so quotes and escapes stay valid. An ID of abc gives
    /// `$.elements["abc"]`.
    /// </summary>
    private static string ElementPath(string id) => "$.elements[" + System.Text.Json.JsonSerializer.Serialize(id) + "]";

    /// <summary>
    /// Uses invariant culture so decimal separators in the reported bounds do not depend on the
    /// machine locale.
    /// </summary>
    private static string Format(Rect2D bounds) =>
        FormattableString.Invariant($"x={bounds.X}, y={bounds.Y}, w={bounds.Width}, h={bounds.Height}");

    /// <summary>
    /// Every unassessed single-scene result shares this code, expected value and repair text; only
    /// the path and reason vary.
    /// </summary>
    private static MotionFinding Unassessed(string path, string reason) => Finding(
        "PRESENTER_MOTION_UNASSESSED",
        path,
        reason,
        "Proven static and full-motion bounds",
        "unassessed",
        "Use supported native property tracks or remove the unsupported motion; an unassessed trajectory is not safe.");

    /// <summary>
    /// Every finding from this class is created with severity "error", including unassessed ones.
    /// </summary>
    private static MotionFinding Finding(string code, string path, string message, string expected, string actual, string repair)
    {
        return new MotionFinding(code, "error", path, message, expected, actual, repair);
    }

    /// <summary>
    /// Validates native outgoing and incoming presenter-reservation windows
    /// across every transition that has a reachable native destination. When
    /// affected slide IDs are given, only transitions touching those slides
    /// are checked.
    /// </summary>
    public static ImmutableArray<MotionFinding> ValidateTransitions(
        IReadOnlyList<Scene> scenes,
        SceneTransitionSettings fallback,
        CancellationToken cancellationToken = default,
        IReadOnlySet<Guid>? affectedSlideIds = null)
    {
        // Both the scene list and the fallback settings are required, because resolution can fall
        // back to the fallback settings for any pair.
        ArgumentNullException.ThrowIfNull(scenes);
        ArgumentNullException.ThrowIfNull(fallback);
        cancellationToken.ThrowIfCancellationRequested();

        // Profiles are cached per scene and resolutions per key, so a scene analysed against many
        // origins is profiled once.
        Dictionary<Scene, TransitionProfile> profiles = new();
        Dictionary<(int Boundary, bool Forward), SceneTransitionSettings> resolutions = new();
        int[] all = Enumerable.Range(0, scenes.Count).ToArray();
        // Without an affected set, every index is a candidate; otherwise this list holds only the
        // indices of affected slides.
        int[] destinations = affectedSlideIds is null
            ? all
            : all.Where(index => affectedSlideIds.Contains(scenes[index].Metadata.Id)).ToArray();
        int work = 0;
        // The scene at `source` plays the destination role. Its reservation is what content from
        // other scenes must avoid.
        for (int source = 0; source < scenes.Count; source++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Scene sourceScene = scenes[source];
            ScenePresenterComposition? sourceSetting = sourceScene.Metadata.Speaker?.Composition;
            // A destination with no active composition has nothing to protect and is skipped.
            if (sourceScene.Metadata.Speaker is null || sourceSetting is null ||
                sourceSetting.Mode == ScenePresenterCompositionMode.None)
            {
                continue;
            }
            // Unlike `Validate`, which reports these as region findings, this path stops the whole
            // analysis with one unassessed finding.
            if (sourceSetting.ExtensionData is { Count: > 0 } ||
                sourceScene.Metadata.Speaker.X < 0d || sourceScene.Metadata.Speaker.Y < 0d ||
                sourceScene.Metadata.Speaker.X + sourceScene.Metadata.Speaker.Width > 1d ||
                sourceScene.Metadata.Speaker.Y + sourceScene.Metadata.Speaker.Height > 1d ||
                !ValidCanvas(sourceScene.Metadata.Size))
            {
                return ImmutableArray.Create(TransitionUnassessed("$.presenter",
                    "Destination reservation has no supported finite in-canvas geometry."));
            }

            Rect2D destinationReserved;
            try
            {
                destinationReserved = GetReservedBounds(sourceScene)!.Value;
            }
            catch (ArgumentOutOfRangeException)
            {
                return ImmutableArray.Create(TransitionUnassessed("$.presenter",
                    "Destination reservation exceeds native render coordinates."));
            }
            // Even a reservation built without an exception can be nonfinite, for example when the
            // padding is huge.
            if (!FiniteBounds(destinationReserved))
            {
                return ImmutableArray.Create(TransitionUnassessed("$.presenter",
                    "Reservation is not finite."));
            }

            // The destination's ID is JSON-serialized into the path, so every finding for this
            // destination points at its transition.
            string destinationPath = "$.slides[" +
                System.Text.Json.JsonSerializer.Serialize(sourceScene.Metadata.Id) +
                "].transition";
            // An affected destination is checked against every other slide;
            // an unaffected one only against the affected slides.
            foreach (int sourceIndex in affectedSlideIds is null ||
                     affectedSlideIds.Contains(sourceScene.Metadata.Id)
                ? all
                : destinations)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (sourceIndex == source)
                {
                    continue;
                }
                // Each origin/destination pair costs one unit before any resolution or profiling
                // happens.
                if (++work > MaximumTransitionWork)
                {
                    return TransitionWorkUnassessed();
                }
                // Resolved transitions are remembered per shared boundary and
                // direction.
                ValueTuple<int, bool> resolutionKey = (
                    Math.Max(sourceIndex, source),
                    sourceIndex > source);
                if (!resolutions.TryGetValue(resolutionKey, out SceneTransitionSettings? resolved))
                {
                    // Resolution runs with the interactive-preview navigation kind, from origin
                    // `sourceIndex` to destination `source`.
                    resolved = SceneTransitionSettings.Resolve(
                        scenes,
                        fallback,
                        sourceIndex,
                        source,
                        NavigationKind.InteractivePreview);
                    resolutions.Add(resolutionKey, resolved);
                }
                // A zero-duration transition has no in-between frames, so there is no trajectory
                // to check.
                if (resolved.DurationMs == 0)
                {
                    continue;
                }
                // The easing's full output range becomes the progress interval used by `Sweep`;
                // overshooting easings therefore widen the sweep.
                if (!PresenterMotionEnvelope.TryEasing((EasingType)resolved.Easing, out PresenterValueRange progress))
                {
                    return ImmutableArray.Create(TransitionUnassessed(destinationPath,
                        "Transition easing has no proven full-range bounds."));
                }

                // Pass 0 checks the origin scene's content as outgoing. Pass 1 checks the
                // destination scene's own content as incoming.
                for (int outgoing = 0; outgoing < 2; outgoing++)
                {
                    int participant = outgoing == 0 ? sourceIndex : source;
                    Scene participantScene = scenes[participant];
                    if (!profiles.TryGetValue(participantScene, out TransitionProfile? profile))
                    {
                        // `Profile` adds to the shared work counter through `ref`, so the budget
                        // check just after it catches an overrun that happened inside.
                        profile = Profile(participantScene, cancellationToken, ref work);
                        profiles.Add(participantScene, profile);
                    }
                    if (work > MaximumTransitionWork)
                    {
                        return TransitionWorkUnassessed();
                    }
                    if (profile.Reason is { } profileReason)
                    {
                        return ImmutableArray.Create(TransitionUnassessed(destinationPath, profileReason));
                    }
                    // Envelopes are in the participant's own canvas pixels, so a different canvas
                    // size cannot be compared with the destination reservation.
                    if (participantScene.Metadata.Size != sourceScene.Metadata.Size)
                    {
                        return ImmutableArray.Create(TransitionUnassessed(destinationPath,
                            "Different source and destination canvas sizes require a proven native mapping."));
                    }

                    foreach (TransitionElement element in profile.Elements)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (++work > MaximumTransitionWork)
                        {
                            return TransitionWorkUnassessed();
                        }
                        // An allowed decoration is skipped only when the
                        // destination reservation lies within the region its
                        // own scene authorizes.
                        if (element.AllowedOverlap &&
                            profile.AllowedRegion is { } allowedRegion &&
                            destinationReserved.Left >= allowedRegion.Left &&
                            destinationReserved.Right <= allowedRegion.Right &&
                            destinationReserved.Top >= allowedRegion.Top &&
                            destinationReserved.Bottom <= allowedRegion.Bottom)
                        {
                            continue;
                        }
                        // An allowed element that `TryEnvelope` could not bound is recorded with a
                        // reason. It becomes blocking only when the exemption above does not
                        // apply.
                        if (element.UnassessedReason is { } elementReason)
                        {
                            return ImmutableArray.Create(TransitionUnassessed(destinationPath, elementReason));
                        }
                        // The sweep uses the destination's canvas size, which the size check above
                        // has made equal to the participant's.
                        Rect2D envelope = Sweep(
                            element.Bounds,
                            sourceScene.Metadata.Size,
                            resolved,
                            progress,
                            incoming: participant == source);
                        if (!FiniteBounds(envelope))
                        {
                            return ImmutableArray.Create(TransitionUnassessed(destinationPath,
                                "Transition envelope exceeds finite render coordinates."));
                        }
                        // The first intersection ends the analysis and names both slides, the
                        // element and the swept envelope.
                        if (Intersects(envelope, destinationReserved))
                        {
                            return ImmutableArray.Create(Finding(
                                "PRESENTER_TRANSITION_OVERLAP",
                                destinationPath,
                                "Content crosses the destination presenter reservation during native navigation, including backward and nonadjacent jumps.",
                                "Both complete transition trajectories outside the destination person region",
                                $"from={scenes[sourceIndex].Metadata.Id}; to={sourceScene.Metadata.Id}; element={element.Id}; {Format(envelope)}",
                                "Use a safe transition direction, fade, cut or content placement; check the outgoing content against the destination person region."));
                        }
                    }
                }
            }
        }
        // An empty result means every checked pair was bounded and clear within budget.
        return ImmutableArray<MotionFinding>.Empty;
    }

    private static TransitionProfile Profile(
        Scene scene,
        CancellationToken cancellationToken,
        ref int work)
    {
        // Authorized IDs come from the scene's own composition; without one, no element is exempt.
        HashSet<string> authorized = scene.Metadata.Speaker?.Composition?.AllowedOverlapElementIds
            .ToHashSet(StringComparer.Ordinal) ??
            new HashSet<string>();
        // The canvas is checked in float terms before any element is profiled, because `Sweep`
        // works in native float coordinates.
        if (!ValidCanvas(scene.Metadata.Size))
        {
            return new TransitionProfile(ImmutableArray<TransitionElement>.Empty,
                "Source canvas has no finite native coordinates.");
        }
        Dictionary<string, List<AnimationEntry>> entriesByElementId = new(StringComparer.Ordinal);
        foreach (AnimationEntry entry in scene.AnimationStore.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An empty profile with no reason means the budget ran out; the caller's work check,
            // not the reason, reports it.
            if (++work > MaximumTransitionWork)
            {
                return new TransitionProfile(ImmutableArray<TransitionElement>.Empty, null);
            }
            foreach ((string _, object raw) in entry.KeyFrames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A raw value that is not a timeline has no countable keys, so the whole scene is
                // unassessed.
                if (raw is not IAnimationTimeline timeline)
                {
                    return new TransitionProfile(
                        ImmutableArray<TransitionElement>.Empty,
                        "Native timeline has no bounded key count.");
                }
                // Comparing against the remaining budget avoids integer overflow. Example: work
                // 999,990 and a 20-key timeline gives 20 > 10, so work is forced to 1,000,001.
                if (timeline.Count > MaximumTransitionWork - work)
                {
                    work = MaximumTransitionWork + 1;
                    return new TransitionProfile(ImmutableArray<TransitionElement>.Empty, null);
                }
                work += timeline.Count;
            }
            if (!entriesByElementId.TryGetValue(entry.ElementId, out List<AnimationEntry>? entries))
            {
                entriesByElementId.Add(entry.ElementId, entries = new List<AnimationEntry>());
            }
            entries.Add(entry);
        }

        ImmutableArray<TransitionElement>.Builder builder = ImmutableArray.CreateBuilder<TransitionElement>();
        foreach (SceneElement element in scene.Elements)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (++work > MaximumTransitionWork)
            {
                // Breaking leaves a partial element list, but work is now over budget, so the
                // caller rejects the result before using it.
                break;
            }
            // Only elements with `LayerHint` 1 take part in transitions; Camera and Audio are
            // skipped as in `Validate`.
            if (element.LayerHint != 1 || element.Type is ElementType.Camera or ElementType.Audio)
            {
                continue;
            }
            AnimationEntry[] entries = entriesByElementId.TryGetValue(element.Id, out List<AnimationEntry>? animations)
                ? animations.ToArray()
                : Array.Empty<AnimationEntry>();
            if (!CouldBeVisible(element, entries))
            {
                continue;
            }
            // Exemption needs both the scene's authorization and a type that `CanAllowOverlap`
            // accepts.
            bool allowedOverlap = authorized.Contains(element.Id) && CanAllowOverlap(element);
            if (!TryEnvelope(element, entries, scene.Metadata.Size, cancellationToken, out Rect2D bounds, out string? reason))
            {
                // A non-exempt element that cannot be bounded makes the whole scene unassessed for
                // every transition it joins.
                if (!allowedOverlap)
                {
                    return new TransitionProfile(ImmutableArray<TransitionElement>.Empty, reason);
                }
                // The exempt element is kept with default bounds and its reason, so the caller can
                // still skip it or report it.
                builder.Add(new TransitionElement(element.Id, default, true, reason));
                continue;
            }
            // Keep only the portion that lies inside the canvas.
            if (Clip(bounds, scene.Metadata.Size) is { } visible)
            {
                builder.Add(new TransitionElement(element.Id, visible, allowedOverlap, null));
            }
        }
        // The allowed region is attached once, so the caller can test exemptions without
        // recomputing the reservation.
        return new TransitionProfile(builder.ToImmutable(), null) { AllowedRegion = AuthorizedOverlapRegion(scene) };
    }

    private static Rect2D? AuthorizedOverlapRegion(Scene scene)
    {
        SceneSpeakerSettings? speaker = scene.Metadata.Speaker;
        ScenePresenterComposition? setting = speaker?.Composition;
        // These are the same region checks that `ValidateTransitions` applies to a destination;
        // any failure means nothing is authorized.
        if (speaker is null || setting is null ||
            setting.Mode == ScenePresenterCompositionMode.None ||
            setting.ExtensionData is { Count: > 0 } ||
            speaker.X < 0d || speaker.Y < 0d ||
            speaker.X + speaker.Width > 1d || speaker.Y + speaker.Height > 1d)
        {
            return null;
        }
        Rect2D? bounds = GetReservedBounds(scene);
        // A nonfinite reservation yields null, so elements of this scene can never be exempted.
        return bounds is { } reserved && FiniteBounds(reserved) ? reserved : null;
    }

    /// <summary>
    /// Bounds an element's rectangle over a transition by evaluating the transition's transforms at
    /// the ends of the progress range. Incoming content uses the frame's To transform; outgoing
    /// content uses From.
    /// </summary>
    private static Rect2D Sweep(
        Rect2D bounds,
        Size2D size,
        SceneTransitionSettings settings,
        PresenterValueRange progress,
        bool incoming)
    {
        // For transition types 1 and 3, the rectangle is returned unchanged, apart from skipping
        // the rounding margin added below.
        if (settings.Type is 1 or 3)
        {
            return bounds;
        }
        // Evaluation uses progress narrowed to float, at the lowest and highest progress the
        // easing can produce.
        SceneTransitionFrame limit0 = SceneTransitionGeometry.Evaluate(settings.Type, settings.Direction, (float)progress.Minimum);
        SceneTransitionFrame limit1 = SceneTransitionGeometry.Evaluate(settings.Type, settings.Direction, (float)progress.Maximum);
        SceneTransitionTransform a = incoming ? limit0.To : limit0.From;
        SceneTransitionTransform b = incoming ? limit1.To : limit1.From;
        // Each transform component becomes the interval between its two endpoint values.
        // `ToFloatRange` is applied so the interval is expressed in the float values that native
        // rendering uses.
        PresenterValueRange scale = new PresenterValueRange(
            Math.Min(a.Scale, b.Scale),
            Math.Max(a.Scale, b.Scale)).ToFloatRange();
        PresenterValueRange offsetX = new PresenterValueRange(
            Math.Min(a.OffsetX, b.OffsetX),
            Math.Max(a.OffsetX, b.OffsetX)).ToFloatRange();
        PresenterValueRange offsetY = new PresenterValueRange(
            Math.Min(a.OffsetY, b.OffsetY),
            Math.Max(a.OffsetY, b.OffsetY)).ToFloatRange();
        // Type 4 also samples interior progress values, because its transform need not be
        // monotonic between the endpoints.
        if (settings.Type == 4)
        {
            foreach (float sample in new[] { 0.25f, 0.5f, 0.75f })
            {
                // Samples outside the eased progress range are never reached and are skipped.
                if (sample < progress.Minimum || sample > progress.Maximum) continue;
                SceneTransitionFrame frame = SceneTransitionGeometry.Evaluate(
                    4,
                    settings.Direction,
                    sample);
                SceneTransitionTransform pose = incoming ? frame.To : frame.From;
                scale = scale.Union(PresenterValueRange.Point(pose.Scale)).ToFloatRange();
                offsetX = offsetX.Union(PresenterValueRange.Point(pose.OffsetX)).ToFloatRange();
                offsetY = offsetY.Union(PresenterValueRange.Point(pose.OffsetY)).ToFloatRange();
            }
        }

        // Each edge is scaled about the canvas origin, then shifted by the offset fraction times
        // the canvas extent.
        PresenterValueRange left = PresenterValueRange.Point(bounds.Left) * scale +
            offsetX * PresenterValueRange.Point(size.Width);
        PresenterValueRange right = PresenterValueRange.Point(bounds.Right) * scale +
            offsetX * PresenterValueRange.Point(size.Width);
        PresenterValueRange top = PresenterValueRange.Point(bounds.Top) * scale +
            offsetY * PresenterValueRange.Point(size.Height);
        PresenterValueRange bottom = PresenterValueRange.Point(bounds.Bottom) * scale +
            offsetY * PresenterValueRange.Point(size.Height);

        // These transitions scale about the canvas center.
        if (settings.Type is 2 or 5)
        {
            if (settings.Type == 5)
            {
                scale = progress.ToFloatRange();
            }
            left = Centered(bounds.Left, size.Width, scale);
            right = Centered(bounds.Right, size.Width, scale);
            top = Centered(bounds.Top, size.Height, scale);
            bottom = Centered(bounds.Bottom, size.Height, scale);
        }

        // Allow four float ULPs of the canvas extent for native rounding.
        double geometryError = FloatRounding(size.Width);
        double verticalGeometryError = FloatRounding(size.Height);
        return new Rect2D(
            left.Minimum - geometryError,
            top.Minimum - verticalGeometryError,
            right.Maximum - left.Minimum + 2d * geometryError,
            bottom.Maximum - top.Minimum + 2d * verticalGeometryError);
    }

    /// <summary>
    /// Measures one float step at the extent and multiplies it by four.
    /// </summary>
    private static double FloatRounding(double extent) =>
        4d * (float.BitIncrement((float)extent) - (float)extent);

    /// <summary>
    /// Scales a coordinate about the canvas midpoint. For example, coordinate 0, extent 1920 and
    /// scale 0.5 give 960 + (-960 × 0.5) = 480.
    /// </summary>
    private static PresenterValueRange Centered(double coordinate, double extent, PresenterValueRange scale) =>
        PresenterValueRange.Point(extent * 0.5) +
        PresenterValueRange.Point(coordinate - extent * 0.5) * scale;

    /// <summary>
    /// Returns the part of the rectangle inside the canvas, or null when nothing with positive area
    /// remains.
    /// </summary>
    private static Rect2D? Clip(Rect2D bounds, Size2D size)
    {
        double left = Math.Max(0, bounds.Left);
        double top = Math.Max(0, bounds.Top);
        double right = Math.Min(size.Width, bounds.Right);
        double bottom = Math.Min(size.Height, bounds.Bottom);
        return right > left && bottom > top ? new Rect2D(left, top, right - left, bottom - top) : null;
    }

    /// <summary>
    /// Strict comparisons: rectangles that only share an edge do not intersect.
    /// </summary>
    private static bool Intersects(Rect2D a, Rect2D b) =>
        a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

    /// <summary>
    /// Requires a canvas whose size is positive and finite in float coordinates.
    /// </summary>
    private static bool ValidCanvas(Size2D size) =>
        (float)size.Width > 0f && (float)size.Height > 0f &&
        float.IsFinite((float)size.Width) && float.IsFinite((float)size.Height);

    /// <summary>
    /// Every unassessed transition result shares this code and repair text; only the path and
    /// reason vary.
    /// </summary>
    private static MotionFinding TransitionUnassessed(string path, string reason) => Finding(
        "PRESENTER_TRANSITION_UNASSESSED",
        path,
        reason,
        "Proven full native transition geometry",
        "unassessed",
        "Use supported bounded geometry and canvas sizes, or reduce the candidate analysis workload before applying.");

    /// <summary>
    /// Internal, so callers outside this class can produce the same budget finding; the message
    /// embeds the budget value.
    /// </summary>
    internal static ImmutableArray<MotionFinding> TransitionWorkUnassessed() => ImmutableArray.Create(
        TransitionUnassessed("$.slides", $"Presenter transition analysis exceeds its {MaximumTransitionWork} operation budget; the candidate was not published."));

    /// <summary>
    /// One profiled element. `Bounds` is its clipped envelope. `UnassessedReason` is set only for
    /// an exempt element whose envelope could not be bounded.
    /// </summary>
    private readonly record struct TransitionElement(
        string Id,
        Rect2D Bounds,
        bool AllowedOverlap,
        string? UnassessedReason);
    /// <summary>
    /// A scene's transition profile. A non-null `Reason` makes every transition involving the scene
    /// unassessed.
    /// </summary>
    private sealed record TransitionProfile(
        ImmutableArray<TransitionElement> Elements,
        string? Reason)
    {
        /// <summary>
        /// The scene's own finite reservation, or null when it is invalid; exempt elements are
        /// skipped only inside it.
        /// </summary>
        public Rect2D? AllowedRegion { get; init; }
    }
}
