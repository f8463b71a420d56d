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

    // Other spellings used by the registry themes (order differs only to keep the overloads apart).
    public LayoutPreset(
        ImmutableArray<LayoutSlot> slots, string id, string displayName, string description,
        LayoutCategory category = LayoutCategory.Content)
        : this(id, displayName, description, slots, category)
    {
    }

    public LayoutPreset(
        string IntendedUse, ImmutableArray<LayoutSlot> Slots, string Id, string Name,
        LayoutCategory Category = LayoutCategory.Content)
        : this(Id, Name, IntendedUse, Slots, Category)
    {
    }

    public LayoutPreset(
        string LayoutId, ImmutableArray<LayoutSlot> Slots, string Purpose, string Name)
        : this(LayoutId, Name, Purpose, Slots)
    {
    }

    public LayoutPreset(
        string Brief, string Id, ImmutableArray<LayoutSlot> Slots, string Name,
        LayoutCategory Category = LayoutCategory.Content)
        : this(Id, Name, Brief, Slots, Category)
    {
    }
}
