using System.Text;

namespace CallaVia.Studio.Domain.Slides.Generation;

/// <summary>
/// Builds the per-call system prompt: the theme's layouts with their slot roles and hints, the
/// palettes the model may choose from (only the requested one when given), and the anti-patterns.
/// </summary>
public static class SystemPromptBuilder
{
    public static string Build(SlideTheme theme, string? paletteId)
    {
        ArgumentNullException.ThrowIfNull(theme);
        var sb = new StringBuilder();
        sb.AppendLine($"You write slides for the theme '{theme.Id}'. {theme.Description}");
        sb.AppendLine("Answer with slide specs only: layoutId, paletteId, title and the text for each slot role.");
        sb.AppendLine("Layouts:");
        foreach (LayoutPreset layout in theme.Layouts)
        {
            sb.AppendLine($"- {layout.Id} ({layout.Category}): {layout.Description}");
            foreach (LayoutSlot slot in layout.Slots)
            {
                sb.AppendLine($"  - {slot.Role}: {slot.PlaceholderHint}");
            }
        }

        sb.AppendLine("Palettes:");
        foreach (Palette palette in theme.LockedPalettes)
        {
            if (paletteId is null || string.Equals(palette.Id, paletteId, StringComparison.Ordinal))
            {
                sb.AppendLine($"- {palette.Id}: {palette.UseCase}");
            }
        }

        if (!theme.Antipatterns.IsDefaultOrEmpty)
        {
            sb.AppendLine("Never:");
            foreach (string rule in theme.Antipatterns)
            {
                sb.AppendLine($"- {rule}");
            }
        }

        return sb.ToString();
    }
}
