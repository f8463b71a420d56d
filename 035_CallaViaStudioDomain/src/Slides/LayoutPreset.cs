using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Slides;

/// <summary>Slots + identity + fallback policy. Pure data, no rendering.</summary>
public sealed record LayoutPreset(
    string Id,
    string Name,
    string Description,
    ImmutableArray<LayoutSlot> Slots,
    LayoutCategory Category = LayoutCategory.Content,
    int? MinAcceptableSlots = null,
    string? DegradeTargetId  = null)
{
    /// <summary>The effective minimum acceptable slot count (default 1).</summary>
    public int EffectiveMinAcceptableSlots => MinAcceptableSlots ?? 1;
}
