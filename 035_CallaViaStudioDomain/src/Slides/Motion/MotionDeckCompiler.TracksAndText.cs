/*
 * Turns JSON reader nodes for motion tracks, text content, styles, line control points and groups
 * into native animation entries and element properties, and defines the contracts that describe
 * those inputs. CompileTrack checks that the property fits the element and the playback mode,
 * builds an AnimationEntry, hands delay, timing and trigger to ConfigureTiming, then adds
 * keyframes in strictly increasing order. ValidateSchedule later checks a built schedule against
 * the slide's duration. ApplyTextContent checks runs and paragraphs against the text before it
 * clears and replaces any text state. Validation failures throw the result of Invalid, which
 * carries a code, the JSON path, the expected value and the actual value.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Slides.Motion;

public static partial class MotionDeckCompiler
{
    /// <summary>
    /// Builds one custom motion entry from a track node. The entry's Duration is the last keyframe
    /// time, and Delay is stored separately by ConfigureTiming. resolveTrackId maps authored track
    /// ids in triggers to native entry ids.
    /// </summary>
    private static AnimationEntry CompileTrack(
        Reader track,
        SceneElement target,
        string nativeId,
        string playback,
        double duration,
        Size2D canvas,
        Func<string, string> resolveTrackId)
    {
        var propertyPath = track.Required("property").String();
        var property = Properties[propertyPath];
        // The resolved property must be animatable on this element's type, or the track is
        // rejected before any entry is built.
        if (AnimatableProperties.Find(target.Type, property.Path) is null)
        {
            throw Invalid(
                "PROPERTY_TARGET",
                track.Path + ".property",
                "Property does not apply to this element type",
                "property supported by " + target.Type,
                propertyPath);
        }

        var phase = track.Required("lifecycle").String();
        // Only lifecycle playback accepts phases other than "entry". For example, playback
        // "interactive" with lifecycle "exit" throws LIFECYCLE_MODE.
        if (!string.Equals(playback, "lifecycle", StringComparison.Ordinal)
            && !string.Equals(phase, "entry", StringComparison.Ordinal))
        {
            throw Invalid(
                "LIFECYCLE_MODE",
                track.Path + ".lifecycle",
                "Phase-local animations require lifecycle playback",
                "entry",
                phase);
        }
        // "entry" and any other unmatched phase map to Entry.
        var kind = phase switch
        {
            "exit" => AnimationPresetKind.Exit,
            "emphasis" => AnimationPresetKind.Emphasis,
            _ => AnimationPresetKind.Entry,
        };

        // Every entry starts as a WithStart trigger with zero offset, and ConfigureTiming may
        // replace these. AnchorBounds records the target's bounds at compile time. Playback mode
        // is Lifecycle only for "lifecycle" playback and Sequence otherwise.
        var entry = new AnimationEntry(
            target.Id,
            "motion.custom",
            kind,
            TimeSpan.Zero,
            default,
            AnimationTrigger.WithStart,
            default,
            nativeId,
            default,
            string.Equals(playback, "lifecycle", StringComparison.Ordinal)
                ? AnimationPlaybackMode.Lifecycle
                : AnimationPlaybackMode.Sequence) { AnchorBounds = target.Bounds };
        ConfigureTiming(entry, track, resolveTrackId, playback, duration);
        // The -1 sentinels let a first keyframe at 0 ms pass both the time check and the tick
        // check.
        var previousTime = -1d;
        var previousTick = -1L;
        foreach (var keyframe in track.Required("keyframes").Items())
        {
            // Keyframe times must lie within [0, duration] of the slide.
            var time = keyframe.Required("tMs").Number(minimum: 0, maximum: duration);
            if (time <= previousTime)
            {
                throw Invalid(
                    "KEYFRAME_ORDER",
                    keyframe.Path + ".tMs",
                    "Keyframes must have strictly increasing times",
                    $"> {previousTime}",
                    time.ToString(CultureInfo.InvariantCulture));
            }

            previousTime = time;
            var easing = CompileEasing(keyframe.Optional("easing"));
            var keyframeTime = TimeSpan.FromMilliseconds(time);
            // One tick is 100 ns, or 0.0001 ms, so two distinct doubles can land on the same tick.
            // For example, 10.00001 and 10.00004 ms both fall inside the 100000-tick slot and
            // would give duplicate native keys.
            if (keyframeTime.Ticks <= previousTick)
            {
                throw Invalid(
                    "KEYFRAME_PRECISION",
                    keyframe.Path + ".tMs",
                    "Keyframes collapse to the same native tick",
                    "distinct increasing times at 0.0001 ms precision",
                    time.ToString(CultureInfo.InvariantCulture));
            }

            previousTick = keyframeTime.Ticks;
            // Converting the value for the property is left to AddPropertyKey, which receives the
            // target and canvas for that purpose.
            AddPropertyKey(entry, property, keyframe.Required("value"), keyframeTime, easing, target, canvas);
        }

        // For keyframes at 0, 200 and 500 ms the entry lasts 500 ms, whatever delay was set.
        entry.Duration = TimeSpan.FromMilliseconds(previousTime);
        return entry;
    }

    /// <summary>
    /// Applies the optional delay, extended timing and trigger to an entry that already exists.
    /// Each option is checked against the playback mode first.
    /// </summary>
    private static void ConfigureTiming(
        AnimationEntry entry,
        Reader track,
        Func<string, string> resolveTrackId,
        string playback,
        double duration)
    {
        // The delay defaults to 0 when absent and is bounded to [0, duration].
        entry.Delay = TimeSpan.FromMilliseconds(track.Optional("delayMs")?.Number(0, duration) ?? 0);
        if (track.Optional("timing") is { } timing)
        {
            // Repeat, auto-reverse and fill options are available only in automatic or interactive
            // playback.
            if (string.Equals(playback, "lifecycle", StringComparison.Ordinal))
            {
                throw Invalid(
                    "TIMING_MODE",
                    timing.Path,
                    "Extended timing requires sequence playback",
                    "automatic or interactive",
                    playback);
            }
            // A fill of "hold" maps to Hold, and any other value maps to Remove.
            entry.Timing = new AnimationTimingOptions(
                timing.Required("repeatCount").Double(),
                timing.Required("autoReverse").Boolean(),
                string.Equals(timing.Required("fill").String(), "hold", StringComparison.Ordinal)
                    ? AnimationFillMode.Hold
                    : AnimationFillMode.Remove);
        }
        // Without a trigger node, the entry keeps the WithStart trigger set by CompileTrack.
        if (track.Optional("trigger") is not { } trigger)
        {
            return;
        }

        var type = trigger.Required("type").String();
        // Click triggers are accepted only when playback is "interactive".
        if (string.Equals(type, "onClick", StringComparison.Ordinal) && !string.Equals(playback, "interactive", StringComparison.Ordinal))
        {
            throw Invalid(
                "TRIGGER_MODE",
                trigger.Path,
                "Click triggers require interactive playback",
                "interactive",
                playback);
        }

        // Track-reference triggers need stable entry ids, so lifecycle playback rejects them. The
        // authored trackId is resolved to the native id of the referenced entry.
        if (type is "withTrack" or "afterTrack")
        {
            if (string.Equals(playback, "lifecycle", StringComparison.Ordinal))
            {
                throw Invalid(
                    "TRIGGER_MODE",
                    trigger.Path,
                    "Stable track references require sequence playback",
                    "automatic or interactive",
                    playback);
            }
            entry.ReferenceEntryId = resolveTrackId(trigger.Required("trackId").String());
        }
        // Any type not listed here falls back to WithStart.
        entry.Trigger = type switch
        {
            "afterPrevious" => AnimationTrigger.AfterPrevious,
            "withPrevious" => AnimationTrigger.WithPrevious,
            "withTrack" => AnimationTrigger.WithAnimation,
            "afterTrack" => AnimationTrigger.AfterAnimation,
            "onClick" => AnimationTrigger.OnClickAdvance,
            _ => AnimationTrigger.WithStart,
        };
    }

    /// <summary>
    /// Rejects a schedule that carries diagnostics or that runs past the slide duration. paths maps
    /// native entry ids back to authored JSON paths. A missing id would make the Dictionary indexer
    /// throw KeyNotFoundException.
    /// </summary>
    private static void ValidateSchedule(
        AnimationSchedule schedule,
        Dictionary<string, string> paths,
        double duration)
    {
        // Only the first diagnostic is reported, and its code is reused as both the error code and
        // the actual value.
        if (!schedule.Diagnostics.IsEmpty)
        {
            var diagnostic = schedule.Diagnostics[0];
            throw Invalid(
                diagnostic.Code,
                paths[diagnostic.EntryId] + ".trigger",
                "Native animation schedule rejected the track",
                "valid acyclic references and bounded timing",
                diagnostic.Code);
        }

        // Entry, exit and emphasis slots are all checked. For example, a slot ending at 3500 ms on
        // a 3000 ms slide throws SLIDE_DURATION.
        foreach (var slot in schedule.Entry.Concat(schedule.Exit).Concat(schedule.Emphasis))
        {
            if (slot.EndTime.TotalMilliseconds > duration)
            {
                throw Invalid(
                    "SLIDE_DURATION",
                    paths[slot.Entry.Id],
                    "Scheduled animation exceeds the slide's authored duration",
                    "end time <= " + duration.ToString(CultureInfo.InvariantCulture),
                    slot.EndTime.TotalMilliseconds.ToString(CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Schema for text content. Run fields are optional so that they inherit box style. Paragraph
    /// offsets are integers in [0, 32768], and the bullet length is bounded by
    /// AssetReferenceLength.
    /// </summary>
    private static ContractNode TextContentContract() => new DescribedContract(
        Obj(
            ("text", TextValue(16384, allowEmpty: true)),
            ("runs?", Arr(Obj(
                ("text", TextValue(16384, allowEmpty: true)),
                ("fontFamily?", StyleValue("fontFamily")),
                ("fontSize?", StyleValue("fontSize")),
                ("fontWeight?", StyleValue("fontWeight")),
                ("fontSlant?", StyleValue("fontSlant")),
                ("color?", ColorContract()),
                ("underline?", Bool()),
                ("strikethrough?", Bool()),
                ("baselineShift?", Num(-10, 10)),
                ("letterSpacing?", StyleValue("letterSpacing")),
                ("kerningMinimumSize?", StyleValue("kerningMinimumSize"))))),
            ("paragraphs?", Arr(Obj(
                ("start", Num(0, 32768, integer: true)),
                ("length", Num(0, 32768, integer: true)),
                ("alignment?", EnumValue("inherit", "left", "center", "right", "justify")),
                ("leftMargin?", Num(-10000, 10000)),
                ("rightMargin?", Num(-10000, 10000)),
                ("indent?", Num(-10000, 10000)),
                ("spaceBefore?", Num(0, 10000)),
                ("spaceAfter?", Num(0, 10000)),
                ("lineMultiplier?", Num(0.1, 10)),
                ("lineHeight?", Num(0, 10000)),
                ("fontSize?", Num(0, 10000)),
                ("bullet?", TextValue(AssetReferenceLength, allowEmpty: true)))))),
        "Editable text. Nonempty runs must concatenate exactly to text; omitted run fields inherit box style, "
        + "explicit underline/strikethrough false overrides it. Paragraph start/length are UTF-16 offsets, exclude separators, and must be ordered with a gap between ranges, without splitting surrogate pairs. "
        + "Bullets are limited to 128 UTF-16 code units. setTextContent replaces all ranges; omitted arrays clear existing ranges.");

    /// <summary>
    /// Only the three slant names the contract allows are expected here. Anything else throws
    /// InvalidOperationException rather than a contract error.
    /// </summary>
    private static TextFontSlant CompileSlant(string value) => value switch
    {
        "normal" => TextFontSlant.Normal,
        "italic" => TextFontSlant.Italic,
        "oblique" => TextFontSlant.Oblique,
        _ => throw new InvalidOperationException("Unvalidated font slant."),
    };

    /// <summary>
    /// Parses and checks all runs and paragraphs first, then replaces the text, runs and paragraphs
    /// together. A rejected input therefore leaves the existing text untouched.
    /// </summary>
    private static void ApplyTextContent(TextProperties text, Reader content)
    {
        var value = content.Required("text").String();
        // runs is null when the array is omitted. Absent run fields stay null to inherit, except
        // baselineShift, which defaults to 0. fontWeight is truncated to an int.
        var runs = content.Optional("runs")?.Items().Select(run => new TextRun(
            run.Required("text").String(),
            color: run.Optional("color")?.String(),
            fontSize: OptionalFloat(run, "fontSize"),
            baselineShift: OptionalFloat(run, "baselineShift") ?? 0,
            fontFamily: run.Optional("fontFamily")?.String(),
            kerningMinimumSize: OptionalFloat(run, "kerningMinimumSize"),
            fontWeight: run.Optional("fontWeight") is { } weight ? (int)weight.Double() : null,
            isUnderline: run.Optional("underline") is { } underline ? underline.Boolean() : null,
            isStrikethrough: run.Optional("strikethrough") is { } strike ? strike.Boolean() : null,
            fontSlant: run.Optional("fontSlant") is { } slant ? CompileSlant(slant.String()) : null)
        {
            LetterSpacing = OptionalFloat(run, "letterSpacing"),
        }).ToArray();
        // An empty runs array skips this check. For example, text "Hello" accepts runs "Hel" and
        // "lo" but rejects "Hel" and "p".
        if (runs is { Length: > 0 } && string.Concat(runs.Select(static run => run.Text)) != value)
        {
            throw Invalid(
                "TEXT_RUN_MISMATCH",
                content.Path + ".runs",
                "Rich runs must reproduce the exact text",
                "concatenated run text equals content.text",
                "different text");
        }

        var paragraphs = new List<TextParagraph>();
        // Starting at -1 lets the first paragraph begin at offset 0.
        var previousEnd = -1;
        foreach (var paragraph in content.Optional("paragraphs")?.Items() ?? [])
        {
            // The contract declares these values as integers, so the casts only convert the JSON
            // double.
            var start = (int)paragraph.Required("start").Double();
            var length = (int)paragraph.Required("length").Double();
            var end = start + length;
            // A new start must be greater than the previous end, which leaves room for the
            // separator that paragraphs exclude. After 0+5 (end 5), a start of 5 fails and 6
            // passes. The end may equal the text length but not exceed it.
            if (start <= previousEnd || end > value.Length || SplitsSurrogate(value, start) || SplitsSurrogate(value, end))
            {
                throw Invalid(
                    "TEXT_PARAGRAPH_RANGE",
                    paragraph.Path,
                    "Invalid native paragraph range",
                    "ordered nonoverlapping UTF-16 ranges within text, without splitting surrogate pairs",
                    $"{start}+{length}");
            }

            previousEnd = end;
            // string.Length counts UTF-16 code units, so a bullet made of one surrogate pair
            // counts as 2.
            if (paragraph.Optional("bullet") is { } invalidBullet && invalidBullet.String().Length > AssetReferenceLength)
            {
                throw Invalid(
                    "TEXT_LENGTH",
                    invalidBullet.Path,
                    "Bullet exceeds the native UTF-16 budget",
                    "at most 128 UTF-16 code units",
                    invalidBullet.String().Length.ToString(CultureInfo.InvariantCulture));
            }
            // An omitted alignment or "inherit" becomes -1. Numeric fields default to 0, except
            // lineMultiplier, which defaults to 1.
            paragraphs.Add(new TextParagraph(
                start,
                length,
                paragraph.Optional("alignment")?.String() switch
                {
                    "left" => 0,
                    "center" => 1,
                    "right" => 2,
                    "justify" => 3,
                    _ => -1,
                },
                OptionalFloat(paragraph, "leftMargin") ?? 0,
                OptionalFloat(paragraph, "rightMargin") ?? 0,
                OptionalFloat(paragraph, "indent") ?? 0,
                OptionalFloat(paragraph, "spaceBefore") ?? 0,
                OptionalFloat(paragraph, "spaceAfter") ?? 0,
                OptionalFloat(paragraph, "lineMultiplier") ?? 1f,
                OptionalFloat(paragraph, "lineHeight") ?? 0,
                OptionalFloat(paragraph, "fontSize") ?? 0,
                Bullet: paragraph.Optional("bullet")?.String()));
        }

        // Existing ranges are cleared before Text changes, so old runs and paragraphs are never
        // held alongside the new text. New ranges are applied only after the text is set.
        text.SetParagraphs(null);
        text.SetRuns(null);
        text.Text = value;
        text.SetRuns(runs);
        // An empty paragraph list is stored as null, which matches the contract's rule that
        // omitted arrays clear existing ranges.
        text.SetParagraphs(paragraphs.Count is 0 ? null : paragraphs);
    }

    /// <summary>
    /// True only when the index falls between a high and a low surrogate. Index 0 and the text
    /// length never split. In "a" followed by one emoji (length 3), index 2 splits and index 1 does
    /// not.
    /// </summary>
    private static bool SplitsSurrogate(string text, int index) =>
        index > 0 && index < text.Length && char.IsHighSurrogate(text[index - 1]) && char.IsLowSurrogate(text[index]);

    /// <summary>
    /// A missing field and an explicit JSON null both give null. Any other value is read as a
    /// double and narrowed to float.
    /// </summary>
    private static float? OptionalFloat(Reader value, string name) =>
        value.Optional(name) is { } result && result.Value.ValueKind is not JsonValueKind.Null
            ? (float)result.Double()
            : null;

    /// <summary>
    /// Returns false without touching the text for names outside TypographyStyleNames. For
    /// typography names it first requires editable text, then sets one property and returns true.
    /// </summary>
    private static bool ApplyTypographyStyle(TextProperties text, string name, Reader value)
    {
        if (!TypographyStyleNames.Contains(name, StringComparer.Ordinal))
        {
            return false;
        }

        RequireEditableText(text, value.Path);
        switch (name)
        {
            case "fontFamily": text.FontFamily = value.String(); break;
            case "fontSize": text.FontSize = (float)value.Double(); break;
            case "color":
                var color = value.Color();
                text.SetColor(color.R, color.G, color.B, color.A);
                break;
            case "fontWeight": text.FontWeight = (int)value.Double(); break;
            case "fontSlant": text.FontSlant = CompileSlant(value.String()); break;
            case "underline": text.IsUnderline = value.Boolean(); break;
            case "strikethrough": text.IsStrikethrough = value.Boolean(); break;
            // Any value other than "left" or "center" maps to 2.
            case "horizontalAlignment": text.HAlign = value.String() switch
            {
                "left" => 0,
                "center" => 1,
                _ => 2,
            };
                break;
            // Any value other than "top" or "middle" maps to 2.
            case "verticalAlignment": text.VAlign = value.String() switch
            {
                "top" => 0,
                "middle" => 1,
                _ => 2,
            };
                break;
            case "letterSpacing": text.LetterSpacing = (float)value.Double(); break;
            case "lineSpacing": text.LineSpacing = (float)value.Double(); break;
            case "lineHeightFactor": text.LineHeightFactor = (float)value.Double(); break;
            case "insetX": text.InsetX = (float)value.Double(); break;
            case "insetY": text.InsetY = (float)value.Double(); break;
            case "insetOffsetX": text.InsetOffsetX = (float)value.Double(); break;
            case "insetOffsetY": text.InsetOffsetY = (float)value.Double(); break;
            case "wrap": text.WrapEnabled = value.Boolean(); break;
            case "clipOverflow": text.ClipOverflow = value.Boolean(); break;
            // Only "none" turns auto-fit off, and every other value selects ShrinkToFit.
            case "autoFit": text.AutoFit = string.Equals(value.String(), "none", StringComparison.Ordinal)
                ? TextAutoFit.None
                : TextAutoFit.ShrinkToFit;
                break;
            case "kerningMinimumSize":
                // A JSON null clears the kerning threshold instead of failing to parse.
                text.KerningMinimumSize = value.Value.ValueKind is not JsonValueKind.Null
                    ? (float)value.Double()
                    : null;
                break;
        }

        return true;
    }

    /// <summary>
    /// Builds the style object contract for an element type. Each name is paired with its value
    /// contract and a flag saying whether it is required. The common style names are appended to
    /// the type's own names.
    /// </summary>
    private static ContractNode ElementStyleContract(string type)
    {
        string[] required = type switch
        {
            "text" => ["fontFamily", "fontSize", "color"],
            "image" => ["stretch"],
            "line" => ["color", "strokeWidth"],
            _ => ["fill", "color", "strokeWidth"],
        };
        var names = type switch
        {
            "text" => TypographyStyleNames,
            "image" => ImageStyleNames,
            "line" => LineStyleNames,
            _ => ShapeStyleNames,
        };
        // cornerRadius is offered only for rectangle and roundRectangle, and is filtered out for
        // every other type.
        if (type is not ("rectangle" or "roundRectangle"))
        {
            names = names.Where(static name => !string.Equals(name, "cornerRadius", StringComparison.Ordinal)).ToArray();
        }

        // fill is wrapped in NullableContract so that null is accepted for it.
        return new ObjectContract(names.Concat(CommonStyleNames)
            .Select(name => (name, string.Equals(name, "fill", StringComparison.Ordinal) ? (ContractNode)new NullableContract(StyleValue(name)) : StyleValue(name), required.Contains(name, StringComparer.Ordinal))).ToArray(), false);
    }

    /// <summary>
    /// Describes the line content: points normalized to [0, 1] within the element bounds, plus an
    /// optional quadratic control point in the same space.
    /// </summary>
    private static ContractNode LineContentContract()
    {
        var point = Obj(("x", Num(0, 1)), ("y", Num(0, 1)));
        return new DescribedContract(
            Obj(("start", point), ("end", point), ("controlPoint?", point)),
            "Distinct endpoints normalized within element bounds. Optional controlPoint is a native quadratic control in "
            + "the same coordinates; the exact midpoint canonicalizes to straight. For a horizontal line use start {x:0,y:0.5}, "
            + "end {x:1,y:0.5}; bounds must retain positive width/height.");
    }

    private static ContractNode PivotContract() => Obj(("x", Num(0, 1)), ("y", Num(0, 1)));

    /// <summary>
    /// Maps a normalized control point to absolute coordinates. Bounds (100, 50, 200, 80) with x
    /// 0.5 and y 0.25 give (200, 70). Without a controlPoint, the shape is left unchanged.
    /// </summary>
    private static void ApplyLineControl(GeometricProperties shape, Reader content, Rect2D bounds)
    {
        if (content.Optional("controlPoint") is not { } value)
        {
            return;
        }
        shape.SetCurveControlPoint(
            bounds.X + bounds.Width * value.Required("x").Double(),
            bounds.Y + bounds.Height * value.Required("y").Double());
    }

    private static ContractNode GroupContract() => new DescribedContract(
        Obj(("id", Identifier()), ("name?", TextValue(256))),
        "Flat native selection/transform association scoped to this scene. Members with the same id belong to one "
        + "group. No hierarchy, shared opacity, masks or group animation. Omit on creation or use null in "
        + "setGroup to ungroup.");

    /// <summary>
    /// A missing reader or a JSON null clears both GroupId and GroupName. Otherwise the id is
    /// scoped by prefix, so prefix "s1" and id "a" give "s1/group/a", and ids repeated under
    /// different prefixes stay distinct.
    /// </summary>
    private static void ApplyGroup(SceneElement element, Reader? group, string prefix)
    {
        element.GroupId = group is { Value.ValueKind: not JsonValueKind.Null }
            ? prefix + "/group/" + group.Value.Required("id").String()
            : null;
        element.GroupName = group is { Value.ValueKind: not JsonValueKind.Null }
            ? group.Value.Optional("name") is { } name ? name.String() : null
            : null;
    }
}
