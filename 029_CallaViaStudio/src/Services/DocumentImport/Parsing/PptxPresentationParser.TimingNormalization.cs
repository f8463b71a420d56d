/*
 * Decides which PowerPoint timing-tree nodes need extended timing handling, and turns per-effect
 * timing into absolute delays. The static predicates inspect a CommonTimeNode's parent container,
 * start conditions, repeat, auto-reverse and fill attributes. TryReadBehaviorTiming applies them
 * to the time nodes nested in an effect's behaviors. NormalizeAnimationTiming indexes nodes by id
 * and normalizes each effect against the previous effect in its scope. It then adds each target's
 * delay to the effects that start relative to it, in dependency order, before group normalization.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// True for an excl parent, for a seq other than mainSeq or interactiveSeq, and for an
    /// indefinite gate that is not its own group. A par or seq child qualifies when it is
    /// interactive, carries extra metadata, or has several or event-based start conditions; a
    /// non-effect container also qualifies with non-default timing or a delay. A cBhvr node
    /// qualifies with extra metadata, unless it is a legacy pulse, or with a non-default start.
    /// </summary>
    private static bool RequiresExtendedTiming(CommonTimeNode node) =>
        HasUnsupportedTimingControl(node) || node.Parent?.LocalName == "excl" ||
        (node.Parent?.LocalName == "seq" && node.NodeType?.InnerText is not ("mainSeq" or "interactiveSeq")) ||
        (IsIndefiniteGate(node) && AnimationGroup(node, AnimationScope(node)) != node) ||
        (node.Parent?.LocalName is "par" or "seq" &&
          (node.NodeType?.InnerText == "interactiveSeq" || HasExtendedTimingMetadata(node) ||
            (!IsAnimationEffect(node) && HasNonDefaultContainerTiming(node)) ||
            node.StartConditionList?.ChildElements.Count > 1 ||
            node.StartConditionList?.Elements<Condition>().Any(c => c.Event != null || c.HasChildren) == true ||
            (!IsAnimationEffect(node) && HasDelayedStart(node)))) ||
        (node.Parent?.LocalName == "cBhvr" &&
         ((!IsLegacyPulseTiming(node) && HasExtendedTimingMetadata(node)) || HasNonDefaultBehaviorStart(node)));

    /// <summary>
    /// Absent attributes count as default, and repeatCount 1000 is the default. So
    /// repeatCount="2000", autoRev="1" or fill="remove" each make this true.
    /// </summary>
    private static bool HasExtendedTimingMetadata(CommonTimeNode node) =>
        !IsDefaultNumber(node.RepeatCount?.Value, 1000) || node.RepeatDuration != null ||
        (node.AutoReverse?.InnerText is not (null or "0" or "false")) ||
        (node.Fill?.InnerText is not (null or "hold" or "freeze"));

    /// <summary>
    /// An "indefinite" delay is not counted as delayed here, and neither is a missing or "0" delay.
    /// </summary>
    private static bool HasDelayedStart(CommonTimeNode node) =>
        node.StartConditionList?.Elements<Condition>().Any(c =>
            c.Delay?.Value is { } delay && delay != "indefinite" && !IsDefaultNumber(delay, 0)) == true;

    /// <summary>
    /// Unlike HasDelayedStart, an "indefinite" delay counts as non-default here, because it fails
    /// to parse as a number.
    /// </summary>
    private static bool HasNonDefaultBehaviorStart(CommonTimeNode node) =>
        node.StartConditionList?.Elements<Condition>().Any(c => c.Event != null || c.HasChildren ||
            !IsDefaultNumber(c.Delay?.Value, 0)) == true;

    /// <summary>
    /// Missing text counts as the default, and unparseable text returns false. For example,
    /// ("1000", 1000) gives true and ("500", 0) gives false.
    /// </summary>
    private static bool IsDefaultNumber(string? text, uint expected) =>
        text == null || uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value == expected;

    private static bool IsLegacyPulseTiming(CommonTimeNode node)
    {
        // The node must sit in the cBhvr of an animScale, two levels up.
        AnimateScale? scale = node?.Parent?.Parent as AnimateScale;
        CommonTimeNode? effect = scale?.Ancestors<CommonTimeNode>().FirstOrDefault(IsAnimationEffect);
        // Every condition must hold: a single transform behavior in the effect, no attributes on
        // the scale or its behavior, exactly three children, auto-reverse on, and default repeat
        // and fill.
        if (effect == null || scale == null || !IsSingleTransformBehavior(effect, scale, scale.CommonBehavior) ||
            scale.HasAttributes || scale.CommonBehavior.HasAttributes || scale.CommonBehavior.AttributeNameList != null ||
            scale.ChildElements.Count != 3 || node.AutoReverse?.InnerText is not ("1" or "true") ||
            !IsDefaultNumber(node.RepeatCount?.Value, 1000) || node.RepeatDuration != null ||
            node.Fill?.InnerText is not (null or "hold" or "freeze"))
            return false;
        var from = scale.ChildElements.FirstOrDefault(e => e.LocalName == "from");
        var to = scale.ChildElements.FirstOrDefault(e => e.LocalName == "to");
        // Only this exact from/to pair matches. Any other pair leaves the node's auto-reverse
        // counted as extended metadata.
        return from != null && to != null && from.GetAttributes().Any(a => a.LocalName == "x" && a.Value == "100000") &&
               from.GetAttributes().Any(a => a.LocalName == "y" && a.Value == "100000") &&
               to.GetAttributes().Any(a => a.LocalName == "x" && a.Value == "110000") &&
               to.GetAttributes().Any(a => a.LocalName == "y" && a.Value == "110000");
    }

    private bool TryReadBehaviorTiming(CommonTimeNode effect, OpenXmlElement? behavior, int slide,
        ref AnimationTimingOptions? timing)
    {
        // Only the first time node under the given behavior may carry a repeat value; this picks
        // it out.
        CommonTimeNode? root = behavior?.Descendants<CommonTimeNode>().FirstOrDefault();
        // Walks every time node in the cBhvr elements of all behaviors the effect owns, not just
        // the given behavior.
        foreach (var node in OwnedAnimationBehaviors(effect).SelectMany(b => b.Elements<CommonBehavior>()).SelectMany(b => b.Elements<CommonTimeNode>()))
        {
            if (HasUnsupportedTimingControl(node) || HasNonDefaultBehaviorStart(node))
                return UnsupportedTiming(slide, "условие или скорость внутри поведения");
            if (IsLegacyPulseTiming(node)) continue;
            if (!TryReadExtendedAnimationTiming(node, slide, out var value)) return false;
            if (value != null)
            {
                // timing is passed by ref, so a value the caller already set also counts as a
                // second repetition and is rejected.
                if (node != root || timing != null)
                    return UnsupportedTiming(slide, "вложенные или составные повторения поведения");
                timing = value;
            }
        }
        return true;
    }

    private List<PptxAnimationDto> NormalizeAnimationTiming(CommonTimeNode[] nodes,
        IReadOnlyDictionary<CommonTimeNode, string> identities, Dictionary<CommonTimeNode, PptxAnimationDto> effects,
        IReadOnlyDictionary<int, Guid> shapes, int slide)
    {
        // Parseable ids map to their node only when unique. Duplicates map to null, so the
        // identity check below rejects every node sharing that id.
        var nodesById = nodes.Where(n => TryReadTimeNodeId(n.Id?.InnerText, out _))
            .GroupBy(n => uint.Parse(n.Id!.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture))
            .ToDictionary(g => g.Key, g => g.Count() == 1 ? g.First() : null);
        var scopes = new Dictionary<CommonTimeNode, CommonTimeNode>();
        var groups = new Dictionary<CommonTimeNode, CommonTimeNode>();
        var absolute = new Dictionary<CommonTimeNode, PptxAnimationDto>();
        var dependencies = new Dictionary<CommonTimeNode, CommonTimeNode>();
        foreach (var effect in nodes.Where(IsAnimationEffect))
        {
            CommonTimeNode scope = AnimationScope(effect);
            // TryAdd keeps the group computed for the first effect seen in each scope.
            groups.TryAdd(scope, AnimationGroup(effect, scope));
            // previous is the effect seen just before this one in the same scope. It is updated
            // even for effects that have no DTO.
            scopes.TryGetValue(scope, out CommonTimeNode? previous);
            scopes[scope] = effect;
            if (!effects.TryGetValue(effect, out var effectDto)) continue;
            if (!TryReadTimeNodeId(effect.Id?.InnerText, out var id) || !nodesById.TryGetValue(id, out var same) || same != effect)
            {
                UnsupportedTiming(slide, "неоднозначный id узла");
                continue;
            }
            if (TryNormalizeEffectTiming(effect, scope, groups[scope], previous, effectDto, identities,
                    nodesById, shapes, slide, out var absoluteDto, out var rebaseTarget))
            {
                absolute.Add(effect, absoluteDto);
                // rebaseTarget marks an effect whose delay is relative to another effect and must
                // be shifted once that target's delay is final.
                if (rebaseTarget != null) dependencies.Add(effect, rebaseTarget);
            }
        }
        var unresolved = new HashSet<CommonTimeNode>(dependencies.Keys);
        var dependents = new Dictionary<CommonTimeNode, List<CommonTimeNode>>();
        foreach (var (dependent, target) in dependencies)
        {
            if (!dependents.TryGetValue(target, out var items)) dependents.Add(target, items = []);
            items.Add(dependent);
        }
        // Seeds the queue with effects that need no rebasing. A dependent is enqueued only after
        // its target is final, so chained delays accumulate in order.
        var queue = new Queue<CommonTimeNode>(absolute.Keys.Where(n => !unresolved.Contains(n)));
        while (queue.TryDequeue(out var resolved))
        {
            if (!dependents.TryGetValue(resolved, out var applicable)) continue;
            foreach (var dependent in applicable)
            {
                // For example, a target delay of 500 and a dependent delay of 250 give 750 ms.
                double delay = absolute[dependent].Delay + absolute[resolved].Delay;
                absolute[dependent] = absolute[dependent] with { Delay = delay };
                if (delay > AnimationEntry.MaxTiming.TotalMilliseconds)
                {
                    UnsupportedTiming(slide, "задержка onBegin за пределами поддержанного диапазона");
                    // A dropped effect is never enqueued, so effects that depend on it are not
                    // shifted.
                    absolute.Remove(dependent);
                    continue;
                }
                unresolved.Remove(dependent);
                queue.Enqueue(dependent);
            }
        }
        NormalizeAnimationGroups(nodes, identities, absolute, slide);
        // The result follows each DTO's Order, not the order of nodes.
        return absolute.Values.OrderBy(e => e.Order).ToList();
    }
}
