/*
 * Scores scenes for placeholder text, empty slides and too many font sizes, returning findings
 * instead of throwing. ValidateMany runs Validate on each scene with its list position, and that
 * position appears in every detail as slide[n].
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Domain.Slides.Validation;

/// <summary>
/// Checks materialized slides for the signals the themes forbid: placeholder copy and empty slides
/// are structural (P0); too many distinct type sizes on one slide is a style-density warning (P1).
/// </summary>
public static class AntiSlopValidator
{
    private const int MaxFontSizesPerSlide = 3;

    /// <summary>
    /// Matches whole words without regard to case, plus bracketed prompts such as "[insert title]"
    /// or "[Your name]".
    /// </summary>
    private static readonly Regex s_placeholder = new(
        @"\blorem\s+ipsum\b|\bdolor\s+sit\s+amet\b|\bplaceholder\b|\bTODO\b|\[(?:insert|your)[^\]]*\]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static ImmutableArray<AntiSlopFinding> ValidateMany(IReadOnlyList<Scene> scenes)
    {
        var findings = ImmutableArray.CreateBuilder<AntiSlopFinding>();
        for (int index = 0; index < scenes.Count; index++)
        {
            findings.AddRange(Validate(scenes[index], index));
        }

        return findings.ToImmutable();
    }

    public static ImmutableArray<AntiSlopFinding> Validate(Scene scene, int index = 0)
    {
        var findings = ImmutableArray.CreateBuilder<AntiSlopFinding>();
        var texts = scene.Elements.Where(static e => e.Properties is TextProperties).ToList();
        // Counts every element, so a slide holding only an image is not empty even though it has
        // no text.
        if (scene.Elements.Count == 0)
        {
            findings.Add(new AntiSlopFinding(AntiSlopSeverity.P0, "EMPTY_SLIDE", $"slide[{index}] has no content."));
        }

        var sizes = new HashSet<double>();
        foreach (SceneElement element in texts)
        {
            var text = (TextProperties)element.Properties;
            // Each matching text element gets its own finding; a null text is treated as empty.
            if (s_placeholder.IsMatch(text.Text ?? string.Empty))
            {
                findings.Add(new AntiSlopFinding(AntiSlopSeverity.P0, "PLACEHOLDER_TEXT",
                    $"slide[{index}] contains placeholder copy; write real content.", element.Id));
            }

            // Rounding to one decimal merges near-equal sizes: 18.02 and 18 count once, while 18.2
            // counts separately.
            sizes.Add(Math.Round(text.FontSize, 1));
        }

        // Four distinct sizes trigger the warning; three do not.
        if (sizes.Count > MaxFontSizesPerSlide)
        {
            findings.Add(new AntiSlopFinding(AntiSlopSeverity.P1, "TOO_MANY_FONT_SIZES",
                $"slide[{index}] uses {sizes.Count} font sizes; keep at most {MaxFontSizesPerSlide}."));
        }

        return findings.ToImmutable();
    }
}
