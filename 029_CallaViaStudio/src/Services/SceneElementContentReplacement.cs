/*
 * Creates a replacement SceneElement that keeps the source's Id and Bounds but takes a new element
 * type and property set. Every other listed setting and the source's filters are carried over, so
 * the new occurrence can stand in for the old one without mutating it.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

/// <summary>Builds a new element occurrence for immutable property replacement.</summary>
internal static class SceneElementContentReplacement
{
    public static SceneElement Create(
        SceneElement source,
        ElementType replacementType,
        IElementProperties replacementProperties)
    {
        // Both reference arguments are checked before construction, so a null fails with
        // ArgumentNullException.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(replacementProperties);
        var replacement = new SceneElement(source.Id, replacementType, source.Bounds, replacementProperties)
        {
            Rotation = source.Rotation,
            Pivot = source.Pivot,
            Clips = source.Clips,
            Opacity = source.Opacity,
            IsVisible = source.IsVisible,
            ZIndex = source.ZIndex,
            LayerHint = source.LayerHint,
            IsLocked = source.IsLocked,
            GroupId = source.GroupId,
            GroupName = source.GroupName,
            Name = source.Name,
            IsIncludedInCapture = source.IsIncludedInCapture,
            ShowInteractiveControls = source.ShowInteractiveControls,
            AudioVolume = source.AudioVolume,
            AudioMuted = source.AudioMuted,
            AudioMonitoring = source.AudioMonitoring,
            AudioTrackMask = source.AudioTrackMask,
            AudioSyncOffsetSeconds = source.AudioSyncOffsetSeconds
        };
        // Filters are applied through ReplaceFilters after the object initializer, not set as an
        // initializer property.
        replacement.ReplaceFilters(source.Filters);
        return replacement;
    }
}
