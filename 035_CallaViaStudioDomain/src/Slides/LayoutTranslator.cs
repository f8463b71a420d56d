/*
 * Turns a slide spec into a Scene. TemplateResolver picks a template, and Materialize builds the
 * scene from it. That scene holds an optional background rectangle, one text element per resolved
 * slot, and, when animation is on, one staggered entry animation per text element. Element and
 * track ids come from the identity prefix when one is given. Otherwise each id gets a random
 * suffix, so it changes on every call.
 */
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Generation;

namespace CallaVia.Studio.Domain.Slides;

public static class LayoutTranslator
{
    public static Scene? TryTranslate(SlideSpec spec, SlideTheme theme, Size2D slideSize, LayoutZone? defaultZone = default, string? identityPrefix = null, bool animate = true)
    {
        // Resolution can fail to yield a template, and then no scene is built and null is
        // returned.
        var resolution = TemplateResolver.Resolve(spec, theme, slideSize, defaultZone, identityPrefix, animate, false, default);
        var template = resolution.Template;
        if (template is null)
            return null;

        return Materialize(template);
    }

    internal static Scene Materialize(ResolvedTemplate template, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once before building and again before each slot. A cancelled
        // token stops the work between elements, and the partly built scene is dropped.
        cancellationToken.ThrowIfCancellationRequested();
        var theme = template.Theme;
        var palette = template.Palette;
        var zone = template.Zone;
        var slideSize = template.Size;
        var identityPrefix = template.IdentityPrefix;

        var scene = new Scene(new SceneMetadata { Title = template.Title, Size = slideSize });
        // A full-slide zone colours the whole scene through its metadata. A partial zone instead
        // gets a filled rectangle over just its area.
        if (zone.IsFull)
            scene.Metadata.BackgroundColor = palette.Background;
        else
            scene.AddElement(CreateBackgroundElement(palette, zone.ToSlideBounds(slideSize), identityPrefix));

        // When the theme's entry preset id is not in the catalog, FadeInPreset is used instead.
        // With animation off, no preset exists and no entries are added.
        var preset = template.Animate
            ? CallaVia.Studio.Domain.Animations.Presets.AnimationPresetCatalog.FindById(theme.EntryPresetId) ?? new CallaVia.Studio.Domain.Animations.Presets.FadeInPreset()
            : null;
        var duration = template.Animate ? TimeSpan.FromMilliseconds(theme.EntryDurationMs) : TimeSpan.Zero;
        var stagger = template.Animate ? TimeSpan.FromMilliseconds(theme.EntryStaggerMs) : TimeSpan.Zero;
        var index = 0;
        foreach (var slot in template.Slots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var element = CreateTextElement(slot.Slot, slot.Content, palette, slideSize, zone, identityPrefix);
            scene.AddElement(element);
            if (preset is not null)
            {
                // Tracks get stable ids only when a prefix exists; otherwise trackId stays null.
                var trackId = identityPrefix is null ? null : $"{identityPrefix}/track/{slot.Slot.Role}";
                // Start offset is index times stagger. With an 80 ms stagger the third animated
                // slot starts at 160 ms, and each entry plays with the previous one.
                var entry = new AnimationEntry(element.Id, preset.Id, AnimationPresetKind.Unknown, duration, index * stagger, AnimationTrigger.WithPrevious, null, trackId, null, AnimationPlaybackMode.Lifecycle);
                PresetMaterializer.Apply(entry, preset, element);
                scene.AnimationStore.AddEntry(entry);
                // The index only advances for slots that got an animation, so the stagger counts
                // animated elements only.
                index++;
            }
        }
        return scene;
    }

    /// <summary>
    /// Builds the zone-sized backdrop. It is filled with the palette background and has a fully
    /// transparent stroke, and its ZIndex of -1000 keeps it beneath the text elements.
    /// </summary>
    private static SceneElement CreateBackgroundElement(Palette palette, Rect2D zoneBounds, string? identityPrefix)
    {
        const string name = "templateBackground";
        var background = palette.Background;
        var geometry = new GeometricProperties();
        using (geometry.BeginBatch())
        {
            geometry.StartX = zoneBounds.X;
            geometry.StartY = zoneBounds.Y;
            geometry.EndX = zoneBounds.X + zoneBounds.Width;
            geometry.EndY = zoneBounds.Y + zoneBounds.Height;
            geometry.HasFill = true;
            geometry.FillR = background.R;
            geometry.FillG = background.G;
            geometry.FillB = background.B;
            geometry.FillA = background.A;
            geometry.Thickness = 0.1f;
            geometry.ColorR = 0;
            geometry.ColorG = 0;
            geometry.ColorB = 0;
            geometry.ColorA = 0;
        }
        return new SceneElement(BuildElementId(identityPrefix, name), ElementType.Rectangle, zoneBounds, geometry)
        {
            Name = name,
            ZIndex = -1000,
        };
    }

    private static SceneElement CreateTextElement(
        LayoutSlot slot,
        string content,
        Palette palette,
        Size2D slideSize,
        LayoutZone zone,
        string? identityPrefix)
    {
        // Slot fractions are first mapped into the zone and then scaled to the slide. For example,
        // zone Right on a 1920-wide slide with slot X 0.1 gives (0.1×0.5+0.5)×1920 = 1056.
        var left = (slot.BoundsProportional.X * zone.Width + zone.X) * slideSize.Width;
        var top = (slot.BoundsProportional.Y * zone.Height + zone.Y) * slideSize.Height;
        var width = slot.BoundsProportional.Width * zone.Width * slideSize.Width;
        var height = slot.BoundsProportional.Height * zone.Height * slideSize.Height;

        var color = palette.Resolve(slot.ColorRole);
        // Font size scales with the zone's pixel height. A fraction of 0.05 on a full-height zone
        // of a 1080-high slide gives 54.
        var fontSize = (float)(slot.FontSizeFraction * zone.Height * slideSize.Height);
        var text = new TextProperties();
        using (text.BeginBatch())
        {
            // Uppercasing uses the invariant culture, so the result does not depend on the
            // machine's locale.
            text.Text = slot.Uppercase ? content.ToUpperInvariant() : content;
            text.FontFamily = slot.FontFamily;
            text.FontSize = fontSize;
            text.FontWeight = slot.FontWeight;
            text.ColorR = color.R;
            text.ColorG = color.G;
            text.ColorB = color.B;
            text.ColorA = color.A;
            text.HAlign = (int)slot.Align;
            text.WrapEnabled = true;
            // Only slots with a size fraction of at least 0.04 shrink their text to fit; smaller
            // text is left at its computed size.
            text.AutoFit = slot.FontSizeFraction >= 0.04f ? TextAutoFit.ShrinkText : TextAutoFit.None;
        }
        return new SceneElement(BuildElementId(identityPrefix, slot.Role), ElementType.Text, new Rect2D(left, top, width, height), text)
        {
            Name = slot.Role,
        };
    }

    /// <summary>
    /// With a prefix, the id is deterministic: "{prefix}/element/{role}". Without one, the id is
    /// "ai-" followed by the first 12 of the 32 hex digits of a new GUID.
    /// </summary>
    private static string BuildElementId(string? identityPrefix, string role)
    {
        if (identityPrefix is not null)
            return $"{identityPrefix}/element/{role}";
        Span<char> buffer = stackalloc char[32];
        Guid.NewGuid().TryFormat(buffer, out var written, "n");
        return "ai-" + buffer[..12].ToString();
    }
}
