/*
 * Represents one start-condition choice in the animation editor and builds localized text for when
 * an animation starts. The internal Describe works out which animation order number a condition
 * refers to and gets the base text from the public Describe. When the entry has an interaction, it
 * puts the source element's name in front, and a click trigger's text is swapped for the branch
 * text.
 */
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.Animation;

/// <summary>Start condition choice in the editor.</summary>
public sealed record AnimationTriggerOption(
    AnimationTrigger Trigger,
    int? ReferenceOrder,
    string Label)
{
    public string DisplayName => Label;

    /// <summary>
    /// Human-readable summary of the animation's start condition.
    /// </summary>
    internal static string Describe(
        AnimationEntry entry,
        SceneAnimationStore store,
        IReadOnlyDictionary<string, string>? sourceNames)
    {
        // Sequential entries carry their reference order directly. Other entries look up the
        // referenced entry's Order in the store, which gives null when the store is null or no id
        // matches.
        int? referenceOrder = entry.PlaybackMode == AnimationPlaybackMode.Sequential
            ? entry.TriggerRefOrder
            : store?.Entries.FirstOrDefault(e => e.Id == entry.ReferenceEntryId)?.Order;

        var trigger = Describe(entry.Trigger, referenceOrder);
        var interaction = entry.Interaction;
        if (interaction is null)
        {
            return trigger;
        }

        var l = LocalizationManager.Instance;
        if (entry.Trigger == AnimationTrigger.OnClick)
        {
            trigger = l.Get("AnimationStartBranch");
        }

        // The "source unavailable" text is used when the interaction has no source id, no name map
        // was passed, or the id is not in the map.
        var source = interaction.SourceElementId is { } id && sourceNames is not null
            && sourceNames.TryGetValue(id, out var name)
            ? name
            : l.Get("AnimationTriggerSourceUnavailable");
        return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                   l.Get("AnimationTriggerSourceLabel"), source)
               + " · " + trigger;
    }

    /// <summary>
    /// Only WithAnimation and AfterAnimation use referenceOrder. Order 3 fills the template's
    /// placeholder with "3", and null shows a dash instead. Unknown enum values fall back to the
    /// enum's name.
    /// </summary>
    public static string Describe(AnimationTrigger trigger, int? referenceOrder)
    {
        var l = LocalizationManager.Instance;
        return trigger switch
        {
            AnimationTrigger.OnClick => l.Get("AnimationStartOnClick"),
            AnimationTrigger.WithPrevious => l.Get("AnimationStartWithPrevious"),
            AnimationTrigger.AfterPrevious => l.Get("AnimationStartAfterPrevious"),
            AnimationTrigger.Automatic => l.Get("AnimationStartAutomatic"),
            AnimationTrigger.WithAnimation => string.Format(System.Globalization.CultureInfo.CurrentCulture,
                l.Get("AnimationStartWithAnimation"), referenceOrder?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "—"),
            AnimationTrigger.AfterAnimation => string.Format(System.Globalization.CultureInfo.CurrentCulture,
                l.Get("AnimationStartAfterAnimation"), referenceOrder?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "—"),
            _ => trigger.ToString(),
        };
    }

    public override string ToString() => Label;
}
