/*
 * Turns a SlideSpec into a ResolvedTemplate by finding its layout and palette in the theme by
 * exact ordinal id. Lookup failures come back as error values, not exceptions; only null arguments
 * and cancellation throw. In strict mode the spec's slot keys are checked against the layout
 * before slots are built. In either mode, only text slots with non-blank content are kept, in
 * layout order. The title and zone fall back to the layout name and to the default zone.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Slides.Generation;

namespace CallaVia.Studio.Domain.Slides;

internal sealed record ResolvedTemplate(
    SlideTheme Theme,
    LayoutPreset Layout,
    Palette Palette,
    string Title,
    ImmutableArray<ResolvedTemplateSlot> Slots,
    Size2D Size,
    LayoutZone Zone,
    string? IdentityPrefix,
    bool Animate);

/// <summary>
/// Template is null whenever Error is not None. SlotRole is set only for SlotMissing and ImageSlot,
/// and names the offending spec key.
/// </summary>
internal readonly record struct TemplateResolution(
    ResolvedTemplate? Template,
    TemplateResolutionError Error,
    string? SlotRole = null);

internal static class TemplateResolver
{
    public static TemplateResolution Resolve(
        SlideSpec spec,
        SlideTheme theme,
        Size2D size,
        LayoutZone? defaultZone = null,
        string? identityPrefix = null,
        bool animate = true,
        bool strictSlots = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(theme);
        cancellationToken.ThrowIfCancellationRequested();

        // The first layout with a matching id wins, so later duplicates are never reached. An id
        // differing only in case does not match.
        LayoutPreset? layout = null;
        foreach (var candidate in theme.Layouts)
        {
            if (string.Equals(candidate.Id, spec.LayoutId, StringComparison.Ordinal))
            {
                layout = candidate;
                break;
            }
        }

        Palette? palette = null;
        foreach (var candidate in theme.LockedPalettes)
        {
            if (string.Equals(candidate.Id, spec.PaletteId, StringComparison.Ordinal))
            {
                palette = candidate;
                break;
            }
        }

        // Both lookups run before anything is returned, and their flags are OR-ed together. A spec
        // naming neither a known layout nor a known palette reports both at once.
        var error = (layout is null ? TemplateResolutionError.UnknownLayout : TemplateResolutionError.None) |
                    (palette is null ? TemplateResolutionError.UnknownPalette : TemplateResolutionError.None);
        if (error != TemplateResolutionError.None)
        {
            return new TemplateResolution(null, error);
        }

        if (strictSlots)
        {
            // Keys are visited in ordinal order so the reported role is deterministic. For
            // example, if unknown keys "title" and "body" are both present, "body" is returned.
            foreach (var role in spec.SlotContent.Keys.Order(StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Safe to dereference here because a null layout has already returned
                // UnknownLayout above.
                var slot = layout!.Slots.FirstOrDefault(candidate =>
                    string.Equals(candidate.Role, role, StringComparison.Ordinal));
                if (slot is null)
                {
                    return new TemplateResolution(null, TemplateResolutionError.SlotMissing, role);
                }

                if (IsImageSlot(slot))
                {
                    return new TemplateResolution(null, TemplateResolutionError.ImageSlot, role);
                }
            }
        }

        var slots = ImmutableArray.CreateBuilder<ResolvedTemplateSlot>();
        // Outside strict mode, spec keys with no matching slot are ignored. Image slots and blank
        // or whitespace content are skipped rather than reported.
        foreach (var slot in layout!.Slots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsImageSlot(slot) || !spec.SlotContent.TryGetValue(slot.Role, out var content) ||
                string.IsNullOrWhiteSpace(content))
            {
                continue;
            }

            slots.Add(new ResolvedTemplateSlot(slot, content));
        }

        // A spec zone overrides the caller's default. With neither set, the zone is Right.
        var zone = spec.Zone is null
            ? defaultZone ?? LayoutZone.Right
            : LayoutZone.Parse(spec.Zone);
        return new TemplateResolution(
            new ResolvedTemplate(
                theme,
                layout!,
                palette!,
                string.IsNullOrWhiteSpace(spec.Title) ? layout!.Name : spec.Title,
                slots.ToImmutable(),
                size,
                zone,
                identityPrefix,
                animate),
            TemplateResolutionError.None);
    }

    /// <summary>
    /// This is a case-insensitive substring test. Roles such as "HeroImage" or "IMAGE_LEFT" both
    /// count as image slots.
    /// </summary>
    private static bool IsImageSlot(LayoutSlot slot) =>
        slot.Role.Contains("image", StringComparison.OrdinalIgnoreCase);
}
