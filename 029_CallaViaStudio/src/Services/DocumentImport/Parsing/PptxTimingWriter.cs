/*
 * Turns a slide's animation list into a PresentationML `<p:timing>` XML string, with each target
 * resolved to a shape id through the supplied map. Build picks one of two writers. Any entry that
 * carries timing, an interaction, a reference entry, a rotation or a scale sends the whole slide
 * to the extended writer, which validates every entry, schedules it through AnimationSchedule and
 * builds the tree with XElement. Otherwise a string-concatenating writer groups effects by
 * trigger. Both writers draw time-node ids from one running counter, so ids stay unique across the
 * tree. An empty string means nothing is exported for the slide.
 */
using System.Text;
using System.Xml.Linq;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal static partial class PptxTimingWriter
{
    /// <summary>
    /// Returns either the complete timing element or an empty string. slideId is used only in the
    /// warning for an animation whose element has no shape.
    /// </summary>
    public static string Build(
        IReadOnlyList<PptxAnimationDto> animations,
        IReadOnlyDictionary<string, int> elementIdToShapeId,
        IImportDiagnostics? logger,
        Guid slideId)
    {
        // A single extended entry is enough to switch the whole slide to BuildV2; the two writers
        // never mix output for one slide.
        if (animations.Any(a => a.Timing is not null || a.Interaction is not null || a.ReferenceEntryId is not null
            || a.Rotation is not null || a.Scale is not null))
            return BuildV2(animations, elementIdToShapeId, logger);
        var resolved = new List<ResolvedEffect>();
        // Entries targeting "slide" are dropped, and the rest are processed in Order, so the
        // output sequence follows Order rather than list position.
        foreach (var animation in animations
            .Where(a => a.ElementId != "slide")
            .OrderBy(a => a.Order))
        {
            // An element with no shape id cannot be targeted by spTgt, so that animation is logged
            // and skipped while the others are still exported.
            if (!elementIdToShapeId.TryGetValue(animation.ElementId, out var shapeId))
            {
                logger?.LogWarning(
                    "PPTX export: анимация {Effect} слайда {SlideId} ссылается на элемент {ElementId} без shape — пропущена.",
                    animation.Effect, slideId, animation.ElementId);
                continue;
            }

            resolved.Add(new ResolvedEffect(animation, shapeId));
        }

        // If nothing resolved, no timing element is produced at all, rather than an empty main
        // sequence.
        if (resolved.Count == 0)
            return string.Empty;

        var groups = GroupByTrigger(resolved);

        // Ids 1 and 2 are written literally below for the root node and the main sequence, so
        // generated ids start at 3.
        var nextCTnId = 3;
        var body = new StringBuilder();
        foreach (var group in groups)
            body.Append(BuildGroup(group, ref nextCTnId));

        // Wraps the groups in the root node and the main sequence; the prev and next conditions
        // let slide navigation step through the click groups.
        return
            "<p:timing><p:tnLst>" +
            "<p:par><p:cTn id=\"1\" dur=\"indefinite\" restart=\"never\" nodeType=\"tmRoot\"><p:childTnLst>" +
            "<p:seq concurrent=\"1\" nextAc=\"seek\"><p:cTn id=\"2\" dur=\"indefinite\" nodeType=\"mainSeq\"><p:childTnLst>" +
            body +
            "</p:childTnLst></p:cTn>" +
            "<p:prevCondLst><p:cond evt=\"onPrev\" delay=\"0\"><p:tgtEl><p:sldTgt/></p:tgtEl></p:cond></p:prevCondLst>" +
            "<p:nextCondLst><p:cond evt=\"onNext\" delay=\"0\"><p:tgtEl><p:sldTgt/></p:tgtEl></p:cond></p:nextCondLst>" +
            "</p:seq></p:childTnLst></p:cTn></p:par>" +
            "</p:tnLst></p:timing>";
    }

    /// <summary>
    /// Splits the ordered effects into groups. "click" and "after-previous" open a new group, and
    /// every other trigger joins the last one. The first effect always opens a group; if it is,
    /// say, "auto", that group gets AfterPrevious false and therefore waits for a click. Example:
    /// click, with-previous, after-previous, with-previous gives two groups, [click, with] and
    /// [after, with].
    /// </summary>
    private static List<EffectGroup> GroupByTrigger(List<ResolvedEffect> effects)
    {
        var groups = new List<EffectGroup>();
        foreach (var effect in effects)
        {
            var startsNewGroup =
                groups.Count == 0
                || (effect.Animation.Trigger is "click" or "after-previous");

            if (startsNewGroup)
            {
                var afterPrevious = effect.Animation.Trigger == "after-previous";
                groups.Add(new EffectGroup(afterPrevious, [effect]));
            }
            else
            {
                groups[^1].Effects.Add(effect);
            }
        }
        return groups;
    }

    /// <summary>
    /// Takes one id for the group node, then two for each effect. Starting at 3 with two effects,
    /// the group gets 3, the effects get 4/5 and 6/7, and the counter is left at 8 for the next
    /// group.
    /// </summary>
    private static string BuildGroup(EffectGroup group, ref int id)
    {
        var groupCTnId = id++;
        // "indefinite" makes the group wait for the next click; "0" starts it as soon as the
        // previous group ends.
        var startDelay = group.AfterPrevious ? "0" : "indefinite";
        var effectsXml = new StringBuilder();
        for (var i = 0; i < group.Effects.Count; i++)
        {
            // Only the first effect carries the group's click or after node type; the others start
            // alongside it as withEffect.
            var nodeType = i == 0
                ? (group.AfterPrevious ? "afterEffect" : "clickEffect")
                : "withEffect";
            effectsXml.Append(BuildEffect(group.Effects[i], nodeType, ref id));
        }
        return
            "<p:par>" +
            $"<p:cTn id=\"{groupCTnId}\" fill=\"hold\">" +
            $"<p:stCondLst><p:cond delay=\"{startDelay}\"/></p:stCondLst>" +
            $"<p:childTnLst>{effectsXml}</p:childTnLst>" +
            "</p:cTn></p:par>";
    }

    /// <summary>
    /// Takes the outer node id first, then the inner behaviour id, so the two ids of one effect are
    /// consecutive.
    /// </summary>
    private static string BuildEffect(ResolvedEffect effect, string nodeType, ref int id)
    {
        var animation = effect.Animation;
        var behaviorId = id++;
        var effectId = id++;
        // Duration is rounded to whole milliseconds. Any result of zero or less falls back to 500;
        // a duration of 0.4 rounds to 0 and becomes 500.
        var durationMs = (int)Math.Round(animation.Duration);
        if (durationMs <= 0)
            durationMs = 500;
        // A negative delay is clamped to 0, because the start condition delay is written as given.
        var delayMs = Math.Max(0, (int)Math.Round(animation.Delay));

        // Any type other than "out" or "emphasis" is treated as an entrance.
        var presetClass = animation.Type switch
        {
            "out" => "exit",
            "emphasis" => "emph",
            _ => "entr",
        };

        // Emphasis becomes a scale pulse, and every other type becomes an animEffect. The entrance
        // flag is true for all types except "out".
        var behaviorXml = animation.Type == "emphasis"
            ? BuildScaleBehavior(effectId, durationMs, effect.ShapeId)
            : BuildAnimEffectBehavior(effectId, durationMs, effect.ShapeId, animation.Effect, animation.Type != "out");

        return
            "<p:par>" +
            $"<p:cTn id=\"{behaviorId}\" presetClass=\"{presetClass}\" fill=\"hold\" nodeType=\"{nodeType}\">" +
            $"<p:stCondLst><p:cond delay=\"{delayMs}\"/></p:stCondLst>" +
            "<p:childTnLst>" +
            behaviorXml +
            "</p:childTnLst></p:cTn></p:par>";
    }

    /// <summary>
    /// The transition direction and the zoom filter both follow isEntrance; the effect id picks the
    /// filter.
    /// </summary>
    private static string BuildAnimEffectBehavior(int cTnId, int dur, int spid, string effect, bool isEntrance)
    {
        var transition = isEntrance ? "in" : "out";
        var filter = MapFilter(effect, isEntrance);
        return
            $"<p:animEffect transition=\"{transition}\" filter=\"{filter}\">" +
            "<p:cBhvr>" +
            $"<p:cTn id=\"{cTnId}\" dur=\"{dur}\"/>" +
            $"<p:tgtEl><p:spTgt spid=\"{spid}\"/></p:tgtEl>" +
            "</p:cBhvr></p:animEffect>";
    }

    /// <summary>
    /// Scales from 100000 to 110000, which is 100% to 110% in thousandths of a percent. autoRev
    /// plays the pulse back to its start size.
    /// </summary>
    private static string BuildScaleBehavior(int cTnId, int dur, int spid)
    {
        return
            "<p:animScale><p:cBhvr>" +
            $"<p:cTn id=\"{cTnId}\" dur=\"{dur}\" autoRev=\"1\"/>" +
            $"<p:tgtEl><p:spTgt spid=\"{spid}\"/></p:tgtEl>" +
            "</p:cBhvr><p:from x=\"100000\" y=\"100000\"/><p:to x=\"110000\" y=\"110000\"/></p:animScale>";
    }

    /// <summary>
    /// Unknown effect names fall back to fade. fly-in-left maps to wipe(right) and fly-in-right to
    /// wipe(left), while up and down keep their direction. isEntrance matters only for zoom, where
    /// it chooses box(out) or box(in).
    /// </summary>
    private static string MapFilter(string effect, bool isEntrance) => effect switch
    {
        "fade" => "fade",
        "wipe" => "wipe(up)",
        "fly-in-left" => "wipe(right)",
        "fly-in-right" => "wipe(left)",
        "fly-in-up" => "wipe(up)",
        "fly-in-down" => "wipe(down)",
        "zoom" => isEntrance ? "box(out)" : "box(in)",
        _ => "fade",
    };

    /// <summary>
    /// The extended path: an effect that OOXML timing can't express leaves the slide without
    /// exported animation, with a warning naming the entry, instead of failing the export.
    /// </summary>
    private static string BuildV2(
        IReadOnlyList<PptxAnimationDto> animations,
        IReadOnlyDictionary<string, int> shapes,
        IImportDiagnostics? logger)
    {
        // Only PptxAnimationNotSupportedException is caught; an entry without an id is reported as
        // "?".
        try
        {
            return BuildV2Core(animations, shapes);
        }
        catch (PptxAnimationNotSupportedException exception)
        {
            logger?.LogWarning("PPTX: анимации слайда не экспортированы — {0} (запись {1}).",
                exception.Message, exception.EntryId ?? "?");
            return string.Empty;
        }
    }

    /// <summary>
    /// Validates all entries, builds the schedule and rejects bad reference graphs before any XML
    /// is produced. It then emits the main sequence and one interactive sequence per source,
    /// followed by the build list.
    /// </summary>
    private static string BuildV2Core(
        IReadOnlyList<PptxAnimationDto> animations,
        IReadOnlyDictionary<string, int> shapes)
    {
        var effects = animations.OrderBy(a => a.Order).ToArray();
        // Captured by the local helpers below, so every error they raise names the entry being
        // handled at that moment.
        string? currentEntryId = null;
        // Validation runs over every entry before scheduling, so a bad value is reported against
        // its own entry and never reaches AnimationSchedule.
        foreach (var effect in effects)
        {
            currentEntryId = effect.Id;
            ValidateValues(effect, shapes);
        }
        var source = CreateSourceSchedule(effects, shapes);
        // Any schedule diagnostic aborts the slide, and the first diagnostic's entry is the one
        // reported.
        if (source.Diagnostics.Length > 0)
        {
            currentEntryId = source.Diagnostics[0].EntryId;
            throw Error("Invalid reference graph or interactive source");
        }

        // Duplicate ids are rejected before the ToDictionary calls below, which need unique keys.
        // The first id seen twice, in Order, is the one reported.
        if (effects.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != effects.Length)
        {
            currentEntryId = effects.GroupBy(effect => effect.Id, StringComparer.Ordinal)
                .First(group => group.Count() > 1).Key;
            throw Error("Duplicate action identity");
        }
        var byId = effects.ToDictionary(a => a.Id, StringComparer.Ordinal);
        // Each effect gets a fixed node id in Order, starting at 2 after the root's 1. With three
        // effects the ids are 2, 3 and 4, and the counter continues at 5 for structural nodes.
        // These ids are also the grpId values used in the build list.
        var nextId = 2;
        var nodeIds = effects.ToDictionary(a => a.Id, _ => nextId++, StringComparer.Ordinal);
        XNamespace p = "http://schemas.openxmlformats.org/presentationml/2006/main";
        var scopes = new XElement(p + "childTnLst");
        // The main sequence is written only when the schedule has non-interactive entries.
        // Interactive sequences follow, ordered by the Order of their first entry and configured
        // by that entry's Interaction.
        if (!source.Entry.IsEmpty)
            EmitSequence(source.Entry, null);
        foreach (var sequence in source.InteractiveById.Values
            .OrderBy(s => byId[s.Entries[0].Entry.Id].Order))
            EmitSequence(sequence.Entries, byId[sequence.Entries[0].Entry.Id].Interaction);

        // XElement drops null content, so the evt attribute and the tn target appear only when
        // they are given.
        XElement Cond(string? evt, double delay, int? target) => new(
            p + "cond",
            evt is null ? null : new XAttribute("evt", evt),
            new XAttribute("delay", Units(delay)),
            !target.HasValue ? null : new XElement(p + "tn", new XAttribute("val", target.Value)));
        // Time values are whole milliseconds from zero up to AnimationEntry.MaxTiming.
        long Units(double value) => ValueUnits(value, 1, (long)AnimationEntry.MaxTiming.TotalMilliseconds, currentEntryId);
        long OoxmlUnits(double value, int factor, long maximum) => ValueUnits(value, factor, maximum, currentEntryId);
        long OoxmlAngle(double value) => AngleUnits(value, currentEntryId);
        PptxAnimationNotSupportedException Error(string reason) =>
            new(reason) { EntryId = currentEntryId };

        // Every behaviour gets a fresh id, the entry's duration, hold fill and base additivity on
        // its target shape. Rotation animates "r", and scale animates ScaleX and ScaleY.
        XElement Behavior(PptxAnimationDto effect)
        {
            var common = new XElement(p + "cTn", new XAttribute("id", nextId++), new XAttribute("dur", Units(effect.Duration)), new XAttribute("fill", "hold"), new XElement(p + "stCondLst", new XElement(p + "cond", new XAttribute("delay", 0))));
            var child = new XElement(p + "cBhvr", new XAttribute("additive", "base"), common, new XElement(p + "tgtEl", new XElement(p + "spTgt", new XAttribute("spid", shapes[effect.ElementId]))));
            if (effect.Rotation is not null || effect.Scale is not null)
                child.Add(new XElement(p + "attrNameLst", effect.Rotation is not null ? [new XElement(p + "attrName", "r")] : [new XElement(p + "attrName", "ScaleX"), new XElement(p + "attrName", "ScaleY")]));
            // Angles are written in 60000ths of a degree, so 90 becomes 5400000.
            if (effect.Rotation is { } rotation)
                return new XElement(p + "animRot", new XAttribute("from", OoxmlAngle(rotation.From)), new XAttribute("to", OoxmlAngle(rotation.To)), child);
            if (effect.Scale is null)
            {
                // Emphasis without an explicit scale gets the same 100%–110% auto-reversing pulse
                // as the simple writer.
                if (effect.Type == "emphasis")
                {
                    child.Element(p + "cTn")!.Add(new XAttribute("autoRev", 1));
                    return new XElement(p + "animScale", child, new XElement(p + "from", new XAttribute("x", 100000), new XAttribute("y", 100000)), new XElement(p + "to", new XAttribute("x", 110000), new XAttribute("y", 110000)));
                }

                // Emphasis has already returned, so the type here is "in" or "out" and serves
                // directly as the transition value.
                return new XElement(p + "animEffect", new XAttribute("transition", effect.Type), new XAttribute("filter", MapFilter(effect.Effect, effect.Type == "in")), child);
            }
            // Scale factors are multiplied by 100000, so 1.5 is written as 150000.
            return new XElement(p + "animScale", child, new XElement(p + "from", new XAttribute("x", OoxmlUnits(effect.Scale.FromX, 100000, int.MaxValue)), new XAttribute("y", OoxmlUnits(effect.Scale.FromY, 100000, int.MaxValue))), new XElement(p + "to", new XAttribute("x", OoxmlUnits(effect.Scale.ToX, 100000, int.MaxValue)), new XAttribute("y", OoxmlUnits(effect.Scale.ToY, 100000, int.MaxValue))));
        }
        // Emits one seq. A null interaction means the slide's main sequence; otherwise the
        // sequence is triggered by clicks on the source shape.
        void EmitSequence(IEnumerable<EntrySchedule> source, AnimationInteractionOptions? interaction)
        {
            var schedule = source.ToArray();
            // Click ordinals must never decrease between neighbours. 0,1,1,2 passes, but 0,2,1
            // fails at the entry holding 1.
            if (schedule.Zip(schedule.Skip(1)).FirstOrDefault(pair => pair.First.ClickOrdinal > pair.Second.ClickOrdinal).Second.Entry is { } late)
            {
                currentEntryId = late.Id;
                throw Error("Interleaved click groups would change precedence");
            }
            // The sequence id is taken before its children, so it is lower than every id inside
            // it.
            var sequenceId = nextId++;
            var timeline = new XElement(p + "childTnLst");
            var sequenceTiming = new XElement(p + "cTn", new XAttribute("id", sequenceId), new XAttribute("nodeType", interaction is null ? "mainSeq" : "interactiveSeq"));
            if (interaction is null)
                sequenceTiming.Add(new XAttribute("dur", "indefinite"));
            else
            {
                // An interactive sequence starts when its source shape is clicked. The restart
                // mode defaults to whenNotActive, and endSync ends the sequence once all its
                // children have ended.
                sequenceTiming.Add(new XAttribute("fill", "hold"), new XAttribute("evtFilter", "cancelBubble"));
                sequenceTiming.Add(new XAttribute("restart", interaction.Restart switch { AnimationRestartMode.Always => "always", AnimationRestartMode.Never => "never", _ => "whenNotActive" }));
                sequenceTiming.Add(new XElement(p + "stCondLst", new XElement(p + "cond", new XAttribute("evt", "onClick"), new XAttribute("delay", 0), new XElement(p + "tgtEl", new XElement(p + "spTgt", new XAttribute("spid", shapes[interaction.SourceElementId]))))));
                sequenceTiming.Add(new XElement(p + "endSync", new XAttribute("evt", "end"), new XAttribute("delay", 0), new XElement(p + "rtn", new XAttribute("val", "all"))));
            }
            // Maps each entry to the one before it in this sequence, with null for the first. This
            // is how after-previous and with-previous find their targets.
            var previous = new Dictionary<string, string?>(StringComparer.Ordinal);
            string? prior = null;
            foreach (var item in schedule)
            {
                previous.Add(item.Entry.Id, prior);
                prior = item.Entry.Id;
            }
            var byEntry = schedule.ToDictionary(item => item.Entry.Id, StringComparer.Ordinal);
            // The ordinals were checked to be non-decreasing, so each click group here is one
            // contiguous run. Ordinal 0 is the auto-start group that begins at zero.
            foreach (var click in schedule.GroupBy(e => e.ClickOrdinal))
            {
                var group = click.ToArray();
                var clickStart = click.Key > 0 ? group[0].StartTime : TimeSpan.Zero;
                // A later click group has to begin with an entry that parks there; otherwise
                // writing it as its own click container would change the effect order.
                if (click.Key > 0 && !group[0].ParksHere)
                {
                    currentEntryId = group[0].Entry.Id;
                    throw Error("A forward click anchor would reorder effects");
                }
                var clickIds = group.Select(e => e.Entry.Id).ToHashSet(StringComparer.Ordinal);
                var children = new XElement(p + "childTnLst");
                foreach (var effect in group)
                {
                    var animation = byId[effect.Entry.Id];
                    currentEntryId = animation.Id;
                    var trigger = animation.Trigger;
                    // Previous-relative triggers use the predecessor within this sequence, and
                    // animation-relative ones use ReferenceEntryId.
                    var reference = trigger is "after-previous" or "with-previous" ? previous[animation.Id] : animation.ReferenceEntryId;
                    XElement stop;
                    // Click, auto or unreferenced entries start at their own delay from the click
                    // container's start.
                    if (animation.Trigger == "click")
                        stop = Cond(null, animation.Delay, null);
                    else if (animation.Trigger == "auto" || reference is null)
                        stop = Cond(null, animation.Delay, null);
                    else
                    {
                        // A reference may only point inside the same click group, because
                        // conditions cannot reach across click containers.
                        if (!clickIds.Contains(reference)) throw Error("Cross-click reference");
                        trigger = animation.Trigger;
                        // "After" triggers wait for the target's end and keep their own delay.
                        // "With" triggers start from the target's begin, offset by the difference
                        // in delays: own 500 and target 200 gives 300 after onBegin.
                        var afterTargetCompletes = trigger is "after-animation" or "after-previous";
                        var delay = afterTargetCompletes ? animation.Delay : animation.Delay - byId[reference].Delay;
                        // From here on, trigger holds the target's trigger, which decides whether
                        // the target sits directly in the click container.
                        trigger = byId[reference].Trigger;
                        var targetContainer = trigger is "click" or "auto";
                        var sameContainer = targetContainer && byEntry[reference].StartTime == clickStart;
                        // A negative offset from onBegin cannot be written. If the target shares
                        // this container, the delay is rewritten as an absolute offset from the
                        // click start: own 300 against target 800 gives -500, so StartTime plus
                        // Delay minus clickStart is used instead.
                        stop = !afterTargetCompletes && delay < 0 && sameContainer
                            ? Cond(null, (effect.StartTime + effect.Entry.Delay - clickStart).TotalMilliseconds, null)
                            : Cond(afterTargetCompletes ? "onEnd" : "onBegin", delay, nodeIds[reference]);
                    }
                    // ValidateValues has already rejected entries without Timing.
                    var timing = animation.Timing!;
                    // id and grpId both take the pre-assigned node id, which ties the node to its
                    // bldP entry. repeatCount is in thousandths, so 2 becomes 2000, and any count
                    // that rounds below 1 unit is rejected.
                    var node = new XElement(p + "cTn", new XAttribute("id", nodeIds[animation.Id]), new XAttribute("presetID", 0), new XAttribute("presetSubtype", 0), new XAttribute("grpId", nodeIds[animation.Id]), new XAttribute("presetClass", animation.Type == "in" ? "entr" : animation.Type == "out" ? "exit" : "emph"), new XAttribute("nodeType", animation.Trigger == "click" ? "clickEffect" : animation.Trigger is "after-animation" or "after-previous" ? "afterEffect" : "withEffect"), new XAttribute("fill", timing.Fill == AnimationFillMode.Hold ? "hold" : "remove"), new XAttribute("repeatCount", OoxmlUnits(timing.RepeatCount, 1000, uint.MaxValue)), new XAttribute("autoRev", timing.AutoReverse ? 1 : 0), new XElement(p + "stCondLst", stop), new XElement(p + "childTnLst", Behavior(animation)));
                    // Each effect is wrapped in its own par with a fresh id, starting at delay 0
                    // inside the click container.
                    children.Add(new XElement(p + "par", new XElement(p + "cTn", new XAttribute("id", nextId++), new XAttribute("fill", "hold"), new XElement(p + "stCondLst", new XElement(p + "cond", new XAttribute("delay", 0))), new XElement(p + "childTnLst", new XElement(p + "par", node)))));
                }
                // The click container is added after its children, so its id is higher than
                // theirs. Groups past ordinal 0 wait indefinitely for the next click.
                timeline.Add(new XElement(p + "par", new XElement(p + "cTn", new XAttribute("id", nextId++), new XAttribute("fill", "hold"), new XElement(p + "stCondLst", new XElement(p + "cond", new XAttribute("delay", click.Key > 0 ? "indefinite" : "0"))), children)));
            }
            sequenceTiming.Add(timeline);
            // Only the main sequence seeks on advance; an interactive sequence uses "none".
            var sequence = new XElement(p + "seq", new XAttribute("concurrent", 1), new XAttribute("nextAc", interaction is null ? "seek" : "none"), sequenceTiming);
            if (interaction is null)
            {
                // The main sequence steps back and forward on slide navigation events, while an
                // interactive sequence advances on clicks of its source shape.
                foreach (var (listName, evt) in new[] { ("prevCondLst", "onPrev"), ("nextCondLst", "onNext") })
                    sequence.Add(new XElement(p + listName, new XElement(p + "cond", new XAttribute("evt", evt), new XAttribute("delay", 0), new XElement(p + "tgtEl", new XElement(p + "sldTgt")))));
            }
            else
            {
                sequence.Add(new XElement(p + "nextCondLst", new XElement(p + "cond", new XAttribute("evt", "onClick"), new XAttribute("delay", 0), new XElement(p + "tgtEl", new XElement(p + "spTgt", new XAttribute("spid", shapes[interaction.SourceElementId]))))));
            }
            scopes.Add(sequence);
        }
        // The build list holds one bldP per effect, linking its shape to the node's grpId.
        var xml = new XElement(
            p + "timing",
            new XAttribute(XNamespace.Xmlns + "p", p.NamespaceName),
            new XElement(p + "tnLst", new XElement(p + "par", new XElement(p + "cTn", new XAttribute("id", 1), new XAttribute("dur", "indefinite"), new XAttribute("restart", "never"), new XAttribute("nodeType", "tmRoot"), scopes))),
            new XElement(p + "bldLst", effects.Select(effect => new XElement(p + "bldP", new XAttribute("spid", shapes[effect.ElementId]), new XAttribute("grpId", nodeIds[effect.Id]), new XAttribute("animBg", 1)))));
        // Written unformatted so no whitespace nodes end up in the timing XML.
        return xml.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Throws for the first unsupported feature or unrepresentable value. The conversions are run
    /// only for their checks, and their results are discarded.
    /// </summary>
    private static void ValidateValues(
        PptxAnimationDto effect,
        IReadOnlyDictionary<string, int> shapes)
    {
        // Rejects a missing Timing, an unknown type or trigger, an element with no shape, an entry
        // with both rotation and scale, or an additive rotation.
        if (effect.Timing is null
            || effect.Type is not ("in" or "out" or "emphasis")
            || !(shapes.ContainsKey(effect.ElementId)
                && (effect.Rotation is null || effect.Scale is null))
            || effect.Rotation?.Additive == true
            || effect.Trigger is not ("auto" or "click" or "after-previous"
                or "with-previous" or "after-animation" or "with-animation"))
        {
            throw new PptxAnimationNotSupportedException("Unsupported or missing behavior/target")
            {
                EntryId = effect.Id,
            };
        }

        // Duration and delay must be whole milliseconds within MaxTiming, and the repeat count
        // must be representable in thousandths.
        ValueUnits(effect.Duration, 1, (long)AnimationEntry.MaxTiming.TotalMilliseconds, effect.Id);
        ValueUnits(effect.Delay, 1, (long)AnimationEntry.MaxTiming.TotalMilliseconds, effect.Id);
        ValueUnits(effect.Timing.RepeatCount, 1000, uint.MaxValue, effect.Id);
        if (effect.Rotation is { } rotation)
        {
            AngleUnits(rotation.From, effect.Id);
            AngleUnits(rotation.To, effect.Id);
        }
        if (effect.Scale is { } scale)
        {
            foreach (var value in new[] { scale.FromX, scale.FromY, scale.ToX, scale.ToY })
                ValueUnits(value, 100000, int.MaxValue, effect.Id);
        }
    }

    /// <summary>
    /// One degree is 60000 units. The result must be a whole number and fit in an int: 0.5° gives
    /// 30000 and passes, while 0.000001° gives 0.06 and is rejected.
    /// </summary>
    private static long AngleUnits(double value, string? entryId)
    {
        var raw = value * 60000d;
        var rounded = Math.Round(raw);
        if (!IsIntegral(raw, rounded) || rounded is < int.MinValue or > int.MaxValue)
            throw new PptxAnimationNotSupportedException("Rotation exceeds OOXML range") { EntryId = entryId };
        return (long)rounded;
    }

    /// <summary>
    /// The scaled value must be a whole number, non-negative and no larger than maximum. A duration
    /// of 1.5 ms rounds to 2, differs by 0.5 and is rejected. With factor 1000, anything rounding
    /// below 1 fails.
    /// </summary>
    private static long ValueUnits(double value, int factor, long maximum, string? entryId)
    {
        var raw = value * factor;
        var rounded = Math.Round(raw);
        if (!IsIntegral(raw, rounded) || raw < 0 || rounded > maximum || (factor == 1000 && rounded < 1))
            throw new PptxAnimationNotSupportedException("Value is not representable in OOXML units") { EntryId = entryId };
        return (long)rounded;
    }

    /// <summary>
    /// Allows a rounding slack of 1e-7 or two ulps, whichever is larger, so products like 0.1 ×
    /// 1000 still count as whole. NaN and infinity never count.
    /// </summary>
    private static bool IsIntegral(double units, double rounded)
    {
        var ulp = Math.Abs(Math.BitIncrement(units) - units);
        return double.IsFinite(units) && Math.Abs(units - rounded) <= Math.Max(1e-7, 2 * ulp);
    }

    /// <summary>
    /// Builds AnimationEntry objects for the scheduler, which resolves click ordinals, start times
    /// and interactive sources.
    /// </summary>
    private static AnimationSchedule CreateSourceSchedule(
        IReadOnlyList<PptxAnimationDto> effects, IReadOnlyDictionary<string, int> shapes)
    {
        var entries = new List<AnimationEntry>(effects.Count);
        // Для PPTX ключ — пересчитываемый порядок слайда, а не id выбранного действия.
        foreach (var effect in effects.OrderBy(effect => effect.Order))
        {
            // Entries outside these ranges or without Timing are left out of the schedule rather
            // than raising an error.
            if (!double.IsFinite(effect.Duration) || !double.IsFinite(effect.Delay)
                || effect.Duration < 0 || effect.Delay < 0
                || effect.Duration > AnimationEntry.MaxTiming.TotalMilliseconds
                || effect.Delay > AnimationEntry.MaxTiming.TotalMilliseconds || effect.Timing is null) continue;
            // Unrecognised triggers map to Auto, and the DTO id becomes the entry id so
            // diagnostics and schedule entries can be matched back to DTOs.
            entries.Add(new AnimationEntry(effect.ElementId, effect.Effect, AnimationPresetKind.Pptx,
                TimeSpan.FromMilliseconds(effect.Duration), TimeSpan.FromMilliseconds(effect.Delay),
                effect.Trigger switch { "click" => AnimationTrigger.Click, "after-previous" => AnimationTrigger.AfterPrevious,
                    "with-previous" => AnimationTrigger.WithPrevious, "after-animation" => AnimationTrigger.AfterAnimation,
                    "with-animation" => AnimationTrigger.WithAnimation, _ => AnimationTrigger.Auto },
                id: effect.Id)
            {
                Timing = effect.Timing,
                Interaction = effect.Interaction,
                ReferenceEntryId = effect.ReferenceEntryId,
            });
        }

        // Entries are keyed by their Kind. Only elements present in the shape map count as known
        // targets.
        return AnimationSchedule.Build(entries, entry => entry.Kind, shapes.Keys.ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>Один валидированный эффект для записи — анимация и элемент.</summary>
    private sealed record ResolvedEffect(PptxAnimationDto Animation, int ShapeId);

    /// <summary>
    /// Группа эффектов: начинается эффектом «по клику» или «после предыдущего»,
    /// остальные эффекты запускаются вместе с ней.
    /// </summary>
    private sealed record EffectGroup(bool AfterPrevious, List<ResolvedEffect> Effects);
}

/// <summary>An animation entry that PPTX timing markup cannot represent.</summary>
internal sealed class PptxAnimationNotSupportedException(string message) : Exception(message)
{
    /// <summary>
    /// The entry that caused the failure, when one is known; BuildV2 reports null as "?".
    /// </summary>
    public string? EntryId { get; init; }
}
