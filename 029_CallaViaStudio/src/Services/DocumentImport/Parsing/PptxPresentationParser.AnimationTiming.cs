using System.Globalization;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using DocumentFormat.OpenXml.Presentation;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// Reports a timing the engine can't reproduce, once per slide in the warning list and each time
    /// in the log; returns false so readers can reject with one call.
    /// </summary>
    private bool UnsupportedTiming(int slide, string reason)
    {
        _animationWarningSlides.Add(slide);
        _logger.LogWarning("PPTX слайд {0}: анимация не перенесена полностью ({1}).", slide, reason);
        return false;
    }

    /// <summary>
    /// The click group an effect belongs to: its outermost time node below the main (or
    /// interactive) sequence; an effect outside any sequence is its own scope.
    /// </summary>
    private static CommonTimeNode AnimationScope(CommonTimeNode node)
    {
        foreach (var ancestor in new[] { node }.Concat(node.Ancestors<CommonTimeNode>()))
        {
            // cTn → par → childTnLst → cTn of the sequence, whose parent is the seq element.
            if (ancestor.Parent?.Parent?.Parent is CommonTimeNode container && container.Parent is SequenceTimeNode)
                return ancestor;
        }
        return node;
    }

    private static bool TryReadTimeNodeId(string? text, out uint id) =>
        uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id);

    /// <summary>Speed, acceleration and deceleration change the time base, which the model lacks.</summary>
    private static bool HasUnsupportedTimingControl(CommonTimeNode node) =>
        !IsDefaultNumber(node.Speed?.InnerText, 100000)
        || !IsDefaultNumber(node.Acceleration?.InnerText, 0)
        || !IsDefaultNumber(node.Deceleration?.InnerText, 0);

    /// <summary>A container with its own finite duration or repeat settings shapes its children's timing.</summary>
    private static bool HasNonDefaultContainerTiming(CommonTimeNode node) =>
        HasExtendedTimingMetadata(node) || node.Duration?.Value is not (null or "indefinite");

    /// <summary>
    /// Repeat count (in thousandths), auto-reverse and fill of an effect node; null when all are
    /// defaults. An indefinite repeat or a repeat duration is rejected.
    /// </summary>
    private bool TryReadExtendedAnimationTiming(CommonTimeNode node, int slide, out AnimationTimingOptions? timing)
    {
        timing = null;
        if (!HasExtendedTimingMetadata(node)) return true;
        if (node.RepeatDuration != null)
            return UnsupportedTiming(slide, "длительность повторения");
        var repeatText = node.RepeatCount?.Value;
        double repeat = 1;
        if (repeatText != null)
        {
            if (!uint.TryParse(repeatText, NumberStyles.None, CultureInfo.InvariantCulture, out var thousandths) || thousandths == 0)
                return UnsupportedTiming(slide, "бесконечное или некорректное повторение");
            repeat = thousandths / 1000d;
        }
        var autoReverse = node.AutoReverse?.InnerText is "1" or "true";
        var fill = node.Fill?.InnerText is "remove" ? AnimationFillMode.Reverse : AnimationFillMode.Hold;
        timing = new AnimationTimingOptions(repeat, autoReverse, fill);
        return true;
    }

    /// <summary>
    /// The effect's duration: its behaviour's own, else the effect node's; indefinite, missing or
    /// out-of-range durations are rejected.
    /// </summary>
    private bool TryReadAnimationDuration(CommonTimeNode node, DocumentFormat.OpenXml.OpenXmlElement? behavior, int slide, out double duration)
    {
        duration = 0;
        var text = behavior?.Descendants<CommonTimeNode>().FirstOrDefault()?.Duration?.Value ?? node.Duration?.Value;
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var ms) || ms <= 0)
            return UnsupportedTiming(slide, "неопределённая длительность");
        if (ms > AnimationEntry.MaxTiming.TotalMilliseconds)
            return UnsupportedTiming(slide, "длительность за пределами поддержанного диапазона");
        duration = ms;
        return true;
    }

    /// <summary>
    /// Turns an effect's delay into one measured from its click group: a start tied to another
    /// node (onBegin/onEnd) or to the previous effect (with/after previous) is rebased on that node
    /// once its own delay is known. Returns false for timing that can't be expressed.
    /// </summary>
    private bool TryNormalizeEffectTiming(CommonTimeNode effect, CommonTimeNode scope, CommonTimeNode group,
        CommonTimeNode? previous, PptxAnimationDto effectDto, IReadOnlyDictionary<CommonTimeNode, string> identities,
        IReadOnlyDictionary<uint, CommonTimeNode?> nodesById, IReadOnlyDictionary<int, Guid> shapes, int slide,
        out PptxAnimationDto absoluteDto, out CommonTimeNode? rebaseTarget)
    {
        absoluteDto = effectDto;
        rebaseTarget = null;
        double delay = ConditionDelay(effect);
        if (group != effect) delay += ConditionDelay(group);
        var referenced = new[] { effect }.Concat(effect.Ancestors<CommonTimeNode>().TakeWhile(node => node != scope))
            .SelectMany(node => node.StartConditionList?.Elements<Condition>() ?? [])
            .FirstOrDefault(condition => condition.Event != null);
        if (referenced is not null)
        {
            var idText = referenced.TimeNode?.Val?.Value.ToString(CultureInfo.InvariantCulture);
            if (referenced.Event?.InnerText is not ("onBegin" or "onEnd") || !TryReadTimeNodeId(idText, out var id)
                || !nodesById.TryGetValue(id, out var target) || target is null || !identities.ContainsKey(target))
                return UnsupportedTiming(slide, "событие запуска без однозначного узла");
            rebaseTarget = target;
            if (referenced.Event.InnerText == "onEnd")
                delay += BehaviorDuration(FindBehavior(target));
        }
        else if (previous is not null && effectDto.Trigger is "after-previous" or "with-previous")
        {
            rebaseTarget = previous;
            if (effectDto.Trigger == "after-previous")
                delay += BehaviorDuration(FindBehavior(previous));
        }
        if (delay > AnimationEntry.MaxTiming.TotalMilliseconds)
            return UnsupportedTiming(slide, "задержка за пределами поддержанного диапазона");
        absoluteDto = effectDto with { Delay = delay };
        return true;
    }

    /// <summary>Maps an effect family onto the engine's presets; unknown families snap to fade.</summary>
    private static class AnimationPresets
    {
        internal static IAnimationPreset SnapElementByFamily(string family) => Find(family switch
        {
            "fly" => "slide.in.bottom",
            "wipe" => "reveal.in",
            "zoom" => "zoom.in",
            "pulse" => "pulse.emphasis",
            _ => "fade.in",
        });

        internal static IAnimationPreset SnapTransitionByFamily(string family) => Find(family switch
        {
            "push" => "slide.in.right",
            "wipe" => "reveal.in",
            "zoom" => "zoom.in",
            _ => "fade.in",
        });

        private static IAnimationPreset Find(string id) =>
            AnimationPresetCatalog.FindById(id) ?? AnimationPresetCatalog.FindById("fade.in")!;
    }
}
