/*
 * Turns PowerPoint timing nodes into the importer's animation triggers, and reads rotation and
 * scale emphasis effects into simple from/to values. NormalizeAnimationGroups walks the effect
 * nodes scope by scope. It splits each scope into groups headed by the container just below the
 * scope. It rewrites each group's triggers so that one anchor starts the group and the other
 * members run with it. Each group is chained to the end of the one before it, which FindGroupEnd
 * finds by scheduling the group. The rotation and scale readers reject any markup beyond a single
 * plain transform and report it through UnsupportedTiming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using P = DocumentFormat.OpenXml.Presentation;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;
public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// Rewrites the entries of effects in place and may remove some. Groups are handled in
    /// enumeration order because each non-click anchor refers to the end of the previous group in
    /// the same scope. A node missing from effects is skipped; identities must hold every grouped
    /// node.
    /// </summary>
    private void NormalizeAnimationGroups(P.CommonTimeNode[] nodes, IReadOnlyDictionary<P.CommonTimeNode, string> identities, Dictionary<P.CommonTimeNode, PptxAnimationDto> effects, int slide)
    {
        foreach (var scope in nodes.Where(IsAnimationEffect).GroupBy(AnimationScope))
        {
            string? previousGroupEnd = null;
            foreach (var group in scope.GroupBy(node => AnimationGroup(node, scope.Key)))
            {
                var first = group.First();
                // Grouped is true when the group key is a container above the effect rather than
                // the effect itself.
                var grouped = group.Key != first;
                var anchor = grouped
                    ? group.FirstOrDefault(node => !HasExplicitTimeReference(node, group.Key))
                    : null;
                if (grouped)
                {
                    var gate = IsIndefiniteGate(group.Key);
                    if (!gate)
                    {
                        var anchors = group
                            .Where(node => !HasExplicitTimeReference(node, group.Key))
                            .ToArray();
                        // Outside a click gate, the anchor is the event-free member with the
                        // smallest delay. For example, delays 500, 0 and 200 pick the node with 0.
                        // If any such member has no DTO, the first event-free node is kept.
                        if (anchors.Length != 0 && anchors.All(effects.ContainsKey))
                        {
                            anchor = anchors.MinBy(node => effects[node].Delay);
                        }
                    }

                    var groupIds = group.Select(node => identities[node]).ToHashSet(StringComparer.Ordinal);
                    foreach (var node in group)
                    {
                        if (!effects.TryGetValue(node, out var dto))
                        {
                            continue;
                        }

                        if (HasExplicitTimeReference(node, group.Key))
                        {
                            // Inside a click gate, an event may only point at another member of
                            // the same group. Any other reference drops the effect after reporting
                            // it.
                            if (gate && (dto.ReferenceEntryId is null || !groupIds.Contains(dto.ReferenceEntryId)))
                            {
                                UnsupportedTiming(slide, "внешнее событие внутри группы с отдельным щелчком");
                                effects.Remove(node);
                            }
                        }
                        else if (node != anchor)
                        {
                            effects[node] = dto with
                            {
                                Trigger = "with-animation",
                                ReferenceEntryId = identities[anchor!]
                            };
                        }
                        else
                        {
                            effects[node] = dto with
                            {
                                Trigger = gate ? "click" : previousGroupEnd is null ? "auto" : "after-animation",
                                ReferenceEntryId = gate ? null : previousGroupEnd
                            };
                        }
                    }

                    // Gives the anchor the smallest of the group's existing Order values. The
                    // other members take the rest in ascending order, following group enumeration
                    // order, so the click entry comes first.
                    if (gate && anchor is not null && effects.ContainsKey(anchor))
                    {
                        var participants = group.Where(effects.ContainsKey).ToArray();
                        var orders = participants.Select(node => effects[node].Order).Order().ToArray();
                        var nextOrder = 0;
                        foreach (var node in new[] { anchor }.Concat(participants.Where(node => node != anchor)))
                        {
                            effects[node] = effects[node] with { Order = orders[nextOrder++] };
                        }
                    }
                }

                // For a group of one, the next group follows that effect directly. For a real
                // group, it follows the entry that the schedule says ends last.
                previousGroupEnd = grouped
                    ? FindGroupEnd(group.ToArray(), anchor, identities, effects)
                    : identities[first];
            }
        }
    }

    /// <summary>
    /// Returns the id of the member whose scheduled end time is latest. If the group cannot be
    /// scheduled, it returns a "missing-pptx-group:" marker built from the first member's identity,
    /// and the next anchor then references that marker.
    /// </summary>
    private string FindGroupEnd(P.CommonTimeNode[] group, P.CommonTimeNode? anchor, IReadOnlyDictionary<P.CommonTimeNode, string> identities, IReadOnlyDictionary<P.CommonTimeNode, PptxAnimationDto> effects)
    {
        var timingError = $"missing-pptx-group:{identities[group[0]]}";

        if (group.Any(node => !effects.ContainsKey(node)))
        {
            return timingError;
        }

        // A non-auto anchor cannot sit beside a member that still starts automatically, so such a
        // group is reported as unschedulable.
        if (anchor != null && effects[anchor].Trigger != "auto" && group.Any(node => node != anchor && effects[node].Trigger == "auto"))
        {
            return timingError;
        }

        var entries = new List<AnimationEntry>(group.Length);
        foreach (var node in group.OrderBy(node => effects[node].Order))
        {
            var pptx = effects[node];
            // The anchor is always built as Manual so the schedule starts the group from it,
            // whatever its own PPTX trigger says.
            var trigger = node == anchor
                ? AnimationTrigger.Manual
                : pptx.Trigger switch
                {
                    "with-animation" => AnimationTrigger.WithPrevious,
                    "after-animation" => AnimationTrigger.AfterPrevious,
                    "click" => AnimationTrigger.WithClick,
                    _ => AnimationTrigger.Manual,
                };
            
            entries.Add(new(
                pptx.ElementId,
                pptx.Effect,
                AnimationPresetKind.Custom,
                TimeSpan.FromMilliseconds(pptx.Duration),
                TimeSpan.FromMilliseconds(pptx.Delay),
                trigger,
                id: pptx.Id)
            {
                ReferenceEntryId = pptx.ReferenceEntryId,
                Timing = pptx.Timing ?? AnimationTimingOptions.Default
            });
        }

        var schedule = AnimationSchedule.Build(entries, _ => AnimationPresetKind.Custom);
        if (schedule.Diagnostics.Length > 0 || schedule.Entry.IsEmpty)
        {
            return timingError;
        }

        // The non-null assertion holds because the empty case returned above.
        return schedule.Entry.MaxBy(entry => entry.EndTime)!.Entry.Id;
    }

    /// <summary>
    /// Climbs from node until the next step would be scope, and returns the last ancestor reached.
    /// For scope S &gt; A &gt; B &gt; node, this gives A. A direct child of S gives itself. If
    /// scope is never met, the outermost CommonTimeNode ancestor is returned.
    /// </summary>
    private static P.CommonTimeNode AnimationGroup(P.CommonTimeNode node, P.CommonTimeNode scope)
    {
        if (node == scope)
        {
            return node;
        }

        var result = node;
        foreach (var ancestor in node.Ancestors<P.CommonTimeNode>())
        {
            if (ancestor == scope)
            {
                break;
            }

            result = ancestor;
        }

        return result;
    }

    /// <summary>
    /// Checks the node and each ancestor up to and including group. It returns true once any of
    /// their start conditions names an event, and ancestors above group are not inspected.
    /// </summary>
    private static bool HasExplicitTimeReference(P.CommonTimeNode node, P.CommonTimeNode group)
    {
        foreach (var current in new[] { node }.Concat(node.Ancestors<P.CommonTimeNode>()))
        {
            if (current.StartConditionList?.Elements<P.Condition>().Any(condition => condition.Event is not null) == true)
            {
                return true;
            }

            if (current == group)
            {
                break;
            }
        }

        return false;
    }

    /// <summary>
    /// True only for exactly one start condition that has no event, no children and delay
    /// "indefinite". NormalizeAnimationGroups treats that as a click gate.
    /// </summary>
    private static bool IsIndefiniteGate(P.CommonTimeNode node)
        => node.StartConditionList is { ChildElements.Count: 1 }
           && node.StartConditionList.GetFirstChild<P.Condition>() is { Event: null, HasChildren: false } condition
           && condition.Delay?.Value == "indefinite";

    private bool TryReadRotation(
        P.CommonTimeNode effect,
        P.AnimateRotation rotation,
        bool otherRotations,
        int slide,
        out PptxRotationAnimation? result)
    {
        result = null;
        // The null-forgiving read is safe only because IsSingleTransformBehavior returns false
        // when common is null.
        var common = rotation.CommonBehavior!;
        if (!IsSingleTransformBehavior(effect, rotation, common) || rotation.ChildElements.Count != 1)
        {
            return UnsupportedTiming(slide, "составное поведение вращения");
        }

        // Only from, to and by are accepted without a namespace, plus bounceEnd when
        // IsDefaultNumber accepts it as 0. Every common-behavior attribute must pass
        // IsSupportedTransformAttribute.
        if (rotation.GetAttributes().Any(attribute =>
                attribute.NamespaceUri.Length != 0
                || attribute.LocalName is not "by" and not "from" and not "to"
                && !(attribute.LocalName == "bounceEnd" && IsDefaultNumber(attribute.Value, 0u)))
            || common.GetAttributes().Any(attribute => !IsSupportedTransformAttribute(attribute)))
        {
            return UnsupportedTiming(slide, "параметры накопления или преобразования вращения");
        }

        var property = common.AttributeNameList?.Elements<P.AttributeName>().FirstOrDefault()?.InnerText;
        if (property is not null and not ("r" or "ppt_r" or "style.rotation"))
        {
            return UnsupportedTiming(slide, "свойство вращения");
        }

        // By is parsed only when to is absent, so to wins when both are present. At least one of
        // the two must give an angle.
        if (!TryReadAngle(rotation.From?.InnerText, out var first)
            || !TryReadAngle(rotation.To?.InnerText, out var last)
            || !TryReadAngle(last is null ? rotation.By?.InnerText : null, out var delta)
            || last is null && delta is null)
        {
            return UnsupportedTiming(slide, "неоднозначные или некорректные углы вращения");
        }

        // Additive sum rotation starts from whatever base other rotations leave, so it is refused
        // when otherRotations is set.
        var additive = common.GetAttributes().Any(attribute => attribute.LocalName == "additive" && attribute.Value == "sum");
        if (otherRotations && additive)
        {
            return UnsupportedTiming(slide, "вращение от динамической базы другого эффекта");
        }

        // A missing from counts as 0. Without to, the end is from + by, so from 30 and by 90 give
        // 30 → 120.
        result = new(first.GetValueOrDefault(), last ?? first.GetValueOrDefault() + delta!.Value, additive);
        return true;
    }

    private bool TryReadScale(P.CommonTimeNode effect, P.AnimateScale scale, int slide, out PptxScaleAnimation? result)
    {
        result = null;
        var common = scale.CommonBehavior!;
        // Besides cBhvr, only from, to and by may appear, and each local name at most once.
        if (!IsSingleTransformBehavior(effect, scale, common)
            || scale.ChildElements.Any(child => child.LocalName is not "cBhvr" and not "from" and not "to" and not "by")
            || scale.ChildElements.GroupBy(child => child.LocalName).Any(group => group.Count() != 1))
        {
            return UnsupportedTiming(slide, "составное поведение масштаба");
        }

        // The only element attribute allowed is zoomContents with a boolean-like value. Additive
        // sum on the common behavior is refused.
        if (scale.GetAttributes().Any(attribute =>
                attribute.NamespaceUri.Length != 0
                || attribute.LocalName != "zoomContents"
                || attribute.Value is not ("0" or "1" or "false" or "true"))
            || common.GetAttributes().Any(attribute => !IsSupportedTransformAttribute(attribute) || attribute.LocalName == "additive" && attribute.Value == "sum"))
        {
            return UnsupportedTiming(slide, "параметры накопления или преобразования масштаба");
        }

        var properties = common.AttributeNameList?.Elements<P.AttributeName>().ToArray() ?? [];
        // If property names are present, the first two must be ScaleX then ScaleY.
        if (properties.Length > 0 && (properties.Length < 2 || properties[0].InnerText != "ScaleX" || properties[1].InnerText != "ScaleY"))
        {
            return UnsupportedTiming(slide, "свойства масштаба");
        }

        var from = scale.ChildElements.FirstOrDefault(child => child.LocalName == "from");
        var to = scale.ChildElements.FirstOrDefault(child => child.LocalName == "to");
        var by = scale.ChildElements.FirstOrDefault(child => child.LocalName == "by");
        // The default passed for from is 1 when only by is present and 0 when to is present. To
        // takes precedence over by.
        if (to is null && by is null || !TryReadScalePair(from, to is null ? 1 : 0, out var firstX, out var firstY) || !TryReadScalePair(to ?? by, 0, out var secondX, out var secondY))
        {
            return UnsupportedTiming(slide, "некорректные значения масштаба");
        }

        if (to is null)
        {
            // A by pair is turned into an end value as by + from - 1. For example, from 2 and by
            // 1.5 give an end of 2.5.
            secondX += firstX - 1;
            secondY += firstY - 1;
        }

        // A negative factor at either end would flip the shape, so it is refused.
        if (firstX < 0 || firstY < 0 || secondX < 0 || secondY < 0)
        {
            return UnsupportedTiming(slide, "анимированное зеркальное отражение");
        }

        result = new(firstX, firstY, secondX, secondY);
        return true;
    }

    /// <summary>
    /// Requires the effect to be an "emph" preset that owns exactly one behavior, held directly in
    /// its child list. Its common behavior may contain only one CommonTimeNode, one target and at
    /// most one attribute list. The target must be a single shape target with no children.
    /// </summary>
    private static bool IsSingleTransformBehavior(P.CommonTimeNode effect, OpenXmlElement behavior, P.CommonBehavior? common)
        => common is not null
           && OwnedAnimationBehaviors(effect).Count() == 1
           && behavior.Parent is P.ChildTimeNodeList
           && behavior.Parent.Parent == effect
           && effect.PresetClass?.InnerText == "emph"
           && common.Elements<P.CommonTimeNode>().Count() == 1
           && common.Elements<P.TargetElement>().Count() == 1
           && common.Elements<P.AttributeNameList>().Count() <= 1
           && common.TargetElement!.ChildElements.Count == 1
           && common.TargetElement.GetFirstChild<P.ShapeTarget>() is { HasChildren: false }
           && common.ChildElements.All(child => child is P.CommonTimeNode or P.TargetElement or P.AttributeNameList);
}
