/*
 * Builds the theme record for the "swiss-international" slide theme from hard-coded data. Build
 * gathers the identity strings, the tone text, the keywords and the anti-pattern rules, and calls
 * BuildPalettes and BuildLayouts. BuildLayouts in turn calls seven preset methods, and each of
 * those returns one LayoutPreset made from an immutable array of LayoutSlot entries. The only
 * shared state is the three font-family constants, which every slot uses. Each call to Build
 * creates new objects, and no step depends on the result of an earlier call.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Slides.Registry;

/// <summary>
/// Holds no mutable state, so Build can be called any number of times and each call yields an
/// equal, freshly built theme.
/// </summary>
internal static class SwissInternationalTheme
{
    /// <summary>
    /// Font family for headline-scale text: titles, KPI numbers, loop nodes and the big-number
    /// figure all pass this constant.
    /// </summary>
    private const string Display = "Inter Tight";
    /// <summary>
    /// Font family for running text, labels, kickers, captions and source lines.
    /// </summary>
    private const string Body = "Inter";
    /// <summary>
    /// Monospaced family, used where characters should line up: folios, bar values, loop arrows and
    /// spec-sheet labels.
    /// </summary>
    private const string Mono = "JetBrains Mono";

    /// <summary>
    /// Assembles the theme in one pass: palettes and layouts are built first and then passed,
    /// together with the literal metadata, to the SlideTheme constructor by named arguments.
    /// </summary>
    public static SlideTheme Build()
    {
        // This id is the theme's key, and its name string is kept next to it; changing the id
        // changes what any lookup by id must use.
        var id = "swiss-international";
        var name = "Swiss International";
        // The tone is free text passed through as emotionalTone; nothing here parses it.
        var tone = "Data, analytical, comparative. Brutalist precision. Argues from numbers and direct comparison, not narrative.";

        // Palettes and layouts come back as immutable arrays in a fixed order, so their order is
        // the order the theme exposes.
        var palettes = BuildPalettes();
        var layouts = BuildLayouts();

        // These keywords are only stored on the theme as aestheticKeywords; nothing in this class
        // reads them.
        var aesthetic = ImmutableArray.Create(
            "data", "analytical", "swiss", "international-style", "grid", "precision");

        // The rules are stored as plain strings, and this class does not check the palettes or
        // slots below against them. Several slot values do line up with them: border, font and
        // alignment choices, and the 0.08 tracking that most uppercase-flagged slots carry.
        var antiPatterns = ImmutableArray.Create(
            "BORDER-RADIUS MUST BE 0 EVERYWHERE — any rounded corner instantly violates the theme",
            "no shadows, no gradients, no blur, no glow",
            "no serif fonts, no decorative or display-only fonts",
            "no Lobster / Pacifico / handwriting fonts",
            "no decorative arrows or emoji — use literal characters (→ ← ↑ ↓) only when geometric",
            "no AI-default indigo (#6366f1 family); palette is IKB / Lemon / Orange only",
            "no curved lines on diagrams — straight orthogonal lines, 45deg or 90deg only",
            "no soft white #ffffff backgrounds when bold accent palette is active — use the palette background literally",
            "no fabricated numbers — every value must come from the user; bars/charts must scale to real data",
            "no centered body text — left-align body, right-align only when comparing to a left-aligned column",
            "ALL CAPS text MUST have letter-spacing >= 0.08em (Swiss kicker convention)"
        );

        // Named arguments keep each value tied to its parameter, so reordering the constructor's
        // parameters would not silently swap the defaults below.
        return new SlideTheme(
            id: id,
            name: name,
            emotionalTone: tone,
            palettes: palettes,
            layouts: layouts,
            antiPatterns: antiPatterns,
            defaultEnterAnimation: "slide.in.bottom",
            defaultEnterDurationMs: 80,
            defaultSnippetFps: 400,
            aestheticKeywords: aesthetic
        );
    }

    /// <summary>
    /// Returns three palettes in a fixed order: klein, lemon, orange. All three share the same
    /// success, warning and danger colors and the same foreground. Only the first one gives
    /// accentAlt a color different from accent.
    /// </summary>
    private static ImmutableArray<Palette> BuildPalettes()
    {
        // 1. Klein Blue IKB.
        var klein = new Palette(
            id: "klein-blue-ikb",
            name: "Klein Blue IKB",
            mood: "research / engineering / methodical analysis",
            background: ColorRgba.FromHex("#fafafa"),
            backgroundAlt: ColorRgba.FromHex("#f0f0f0"),
            foreground: ColorRgba.FromHex("#0a0a0a"),
            muted: ColorRgba.FromHex("#6a6a6a"),
            accent: ColorRgba.FromHex("#0a0a0a"),
            accentAlt: ColorRgba.FromHex("#002fa7"),  // IKB
            success: ColorRgba.FromHex("#1f7a3e"),
            warning: ColorRgba.FromHex("#c25f00"),
            danger: ColorRgba.FromHex("#b8001f")
        );

        // 2. Lemon Yellow — high-energy 'pitch deck / urgent signal' variant.
        var lemon = new Palette(
            id: "lemon-yellow",
            name: "Lemon Yellow",
            mood: "pitch / urgency / signal-the-room",
            background: ColorRgba.FromHex("#fff200"),
            backgroundAlt: ColorRgba.FromHex("#fff67a"),
            foreground: ColorRgba.FromHex("#0a0a0a"),
            muted: ColorRgba.FromHex("#3a3a3a"),
            accent: ColorRgba.FromHex("#0a0a0a"),
            accentAlt: ColorRgba.FromHex("#0a0a0a"),
            success: ColorRgba.FromHex("#1f7a3e"),
            warning: ColorRgba.FromHex("#c25f00"),
            danger: ColorRgba.FromHex("#b8001f")
        );

        // 3. Safety Orange — operational/industrial variant.
        var orange = new Palette(
            id: "safety-orange",
            name: "Safety Orange",
            mood: "operations / risk / hazard / construction-adjacent",
            background: ColorRgba.FromHex("#ff6600"),
            backgroundAlt: ColorRgba.FromHex("#ff8533"),
            foreground: ColorRgba.FromHex("#0a0a0a"),
            muted: ColorRgba.FromHex("#3a1f0a"),
            accent: ColorRgba.FromHex("#0a0a0a"),
            accentAlt: ColorRgba.FromHex("#0a0a0a"),
            success: ColorRgba.FromHex("#1f7a3e"),
            warning: ColorRgba.FromHex("#c25f00"),
            danger: ColorRgba.FromHex("#b8001f")
        );

        // The order here decides which palette comes first in the theme's array.
        return ImmutableArray.Create(klein, lemon, orange);
    }

    /// <summary>
    /// Collects the seven layout presets. Each call builds a new preset, so the layouts share no
    /// slot instances.
    /// </summary>
    private static ImmutableArray<LayoutPreset> BuildLayouts()
    {
        // Order runs S01 to S07, matching the numeric prefix in each preset id.
        return ImmutableArray.Create(
            S01_Cover(),
            S02_TitleBody(),
            S03_KpiTower(),
            S04_HBarChart(),
            S05_LoopDiagram(),
            S06_BigNumber(),
            S07_SpecSheet()
        );
    }

    /// <summary>
    /// Cover preset. Unlike the later methods, it passes the id, name and description inline rather
    /// than through locals.
    /// </summary>
    private static LayoutPreset S01_Cover()
    {
        // Every rectangle value lies between 0 and 1. A full-width slot starts at 0.04 with width
        // 0.92 and so ends at 0.96, which gives equal side margins. The title sits low (y 0.55,
        // height 0.32, bottom at 0.87) and uses the largest font-size argument in this preset,
        // 0.165. The subtitle then starts at 0.88, just below it.
        var slots = ImmutableArray.Create(
            new LayoutSlot("topic", new Rect2D(0.04, 0.06, 0.5, 0.025), Body, 0.011f, 510, PaletteRole.Foreground, SlotAlign.Left, 0.08f, true, "topic label, 2-4 words"),
            new LayoutSlot("title", new Rect2D(0.04, 0.55, 0.92, 0.32), Display, 0.165f, 590, PaletteRole.Foreground, SlotAlign.Left, -0.02f, false, "the title, 2-6 words"),
            new LayoutSlot("subtitle", new Rect2D(0.04, 0.88, 0.6, 0.04), Body, 0.014f, 400, PaletteRole.Muted, SlotAlign.Left, 0f, false, "author / date / context, one line"),
            new LayoutSlot("folio", new Rect2D(0.7, 0.93, 0.26, 0.025), Mono, 0.011f, 400, PaletteRole.Muted, SlotAlign.Right, 0.08f, true, "page count, e.g. №01/12")
        );

        // Every preset in this class is registered as LayoutCategory.Content, the cover included.
        return new LayoutPreset("S01_Cover", "S01 Cover", "Cover: topic label top-left, massive title bottom-left, page indicator bottom-right.", slots, LayoutCategory.Content);
    }

    /// <summary>
    /// General two-column text layout.
    /// </summary>
    private static LayoutPreset S02_TitleBody()
    {
        var id = "S02_TitleBody";
        var name = "S02 Title + Body";
        var desc = "Workhorse layout: small kicker, title, 2-column body, folio bottom-right.";

        // The two body columns split the width evenly: the left spans 0.04 to 0.48 and the right
        // spans 0.52 to 0.96, which leaves a 0.04 gutter equal to the outer margins. Both run from
        // y 0.30 to 0.88. The folio starts at 0.93, below that.
        var slots = ImmutableArray.Create(
            new LayoutSlot("kicker", new Rect2D(0.04, 0.06, 0.5, 0.025), Body, 0.011f, 510, PaletteRole.Accent, SlotAlign.Left, 0.08f, true, "section label"),
            new LayoutSlot("title", new Rect2D(0.04, 0.12, 0.92, 0.10), Display, 0.045f, 510, PaletteRole.Foreground, SlotAlign.Left, -0.01f, false, "title, 4-9 words"),
            new LayoutSlot("body_l", new Rect2D(0.04, 0.30, 0.44, 0.58), Body, 0.014f, 400, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "left column body, 4-7 sentences"),
            new LayoutSlot("body_r", new Rect2D(0.52, 0.30, 0.44, 0.58), Body, 0.014f, 400, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "right column body, 4-7 sentences"),
            new LayoutSlot("folio", new Rect2D(0.70, 0.93, 0.26, 0.025), Mono, 0.011f, 400, PaletteRole.Muted, SlotAlign.Right, 0.08f, true, "page indicator")
        );

        return new LayoutPreset(id, name, desc, slots, LayoutCategory.Content);
    }

    /// <summary>
    /// Three stacked KPI rows, each with a number on the left and a label and note on the right.
    /// </summary>
    private static LayoutPreset S03_KpiTower()
    {
        var id = "S03_KpiTower";
        var name = "S03 KPI Tower";
        var desc = "Vertical tower of three KPI rows. Each row: huge number left, label right. Hairline divider between rows.";

        // Rows repeat on a stride of 0.23 (y 0.20, 0.43, 0.66). Within a row, the number spans
        // height 0.16; in row 1 that is 0.20 to 0.36. The label sits at +0.02 (0.22 to 0.27) and
        // the note at +0.09 (0.29 to 0.36), so the note ends level with the number's bottom. Only
        // the first number takes PaletteRole.Accent; the other two use Foreground. To add a row,
        // keep the same offsets and stride.
        var slots = ImmutableArray.Create(
            new LayoutSlot("title", new Rect2D(0.04, 0.06, 0.92, 0.06), Display, 0.025f, 510, PaletteRole.Foreground, SlotAlign.Left, -0.005f, false, "tower title, 2-5 words"),
            // KPI row 1
            new LayoutSlot("kpi1_number", new Rect2D(0.04, 0.20, 0.40, 0.16), Display, 0.130f, 590, PaletteRole.Accent, SlotAlign.Left, -0.02f, false, "row 1 big number"),
            new LayoutSlot("kpi1_label", new Rect2D(0.50, 0.22, 0.46, 0.05), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0.08f, true, "row 1 label, 2-4 words uppercase"),
            new LayoutSlot("kpi1_note", new Rect2D(0.50, 0.29, 0.46, 0.07), Body, 0.013f, 400, PaletteRole.Muted, SlotAlign.Left, 0f, false, "row 1 context, 6-12 words"),
            // KPI row 2
            new LayoutSlot("kpi2_number", new Rect2D(0.04, 0.43, 0.40, 0.16), Display, 0.130f, 590, PaletteRole.Foreground, SlotAlign.Left, -0.02f, false, "row 2 big number"),
            new LayoutSlot("kpi2_label", new Rect2D(0.50, 0.45, 0.46, 0.05), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0.08f, true, "row 2 label"),
            new LayoutSlot("kpi2_note", new Rect2D(0.50, 0.52, 0.46, 0.07), Body, 0.013f, 400, PaletteRole.Muted, SlotAlign.Left, 0f, false, "row 2 context"),
            // KPI row 3
            new LayoutSlot("kpi3_number", new Rect2D(0.04, 0.66, 0.40, 0.16), Display, 0.130f, 590, PaletteRole.Foreground, SlotAlign.Left, -0.02f, false, "row 3 big number"),
            new LayoutSlot("kpi3_label", new Rect2D(0.50, 0.68, 0.46, 0.05), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0.08f, true, "row 3 label"),
            new LayoutSlot("kpi3_note", new Rect2D(0.50, 0.75, 0.46, 0.07), Body, 0.013f, 400, PaletteRole.Muted, SlotAlign.Left, 0f, false, "row 3 context")
        );

        return new LayoutPreset(id, name, desc, slots, LayoutCategory.Content);
    }

    /// <summary>
    /// Three-row horizontal bar chart with a mandatory source footer.
    /// </summary>
    private static LayoutPreset S04_HBarChart()
    {
        var id = "S04_HBarChart";
        var name = "S04 H-Bar Chart";
        var desc = "Three horizontal bars with labels left and values right. Bars MUST scale to real data — fabricated bar lengths are forbidden.";

        // Labels occupy x 0.04 to 0.22 and values x 0.86 to 0.96. The band between them has no
        // slot, so the bars themselves are not declared here. Rows step by 0.16 (y 0.28, 0.44,
        // 0.60). Values use the Mono font and align right, so their digits line up at the 0.96
        // edge.
        var slots = ImmutableArray.Create(
            new LayoutSlot("title", new Rect2D(0.04, 0.06, 0.92, 0.06), Display, 0.030f, 510, PaletteRole.Foreground, SlotAlign.Left, -0.005f, false, "chart title, 3-6 words"),
            new LayoutSlot("axis_unit", new Rect2D(0.04, 0.16, 0.92, 0.03), Body, 0.011f, 400, PaletteRole.Muted, SlotAlign.Left, 0.08f, true, "unit of measurement, e.g. THOUSANDS USD"),
            // Bar 1
            new LayoutSlot("bar1_label", new Rect2D(0.04, 0.28, 0.18, 0.06), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "bar 1 label, 1-3 words"),
            new LayoutSlot("bar1_value", new Rect2D(0.86, 0.28, 0.10, 0.06), Mono, 0.018f, 510, PaletteRole.Foreground, SlotAlign.Right, 0f, false, "bar 1 numeric value"),
            // Bar 2
            new LayoutSlot("bar2_label", new Rect2D(0.04, 0.44, 0.18, 0.06), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "bar 2 label"),
            new LayoutSlot("bar2_value", new Rect2D(0.86, 0.44, 0.10, 0.06), Mono, 0.018f, 510, PaletteRole.Foreground, SlotAlign.Right, 0f, false, "bar 2 numeric value"),
            // Bar 3
            new LayoutSlot("bar3_label", new Rect2D(0.04, 0.60, 0.18, 0.06), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "bar 3 label"),
            new LayoutSlot("bar3_value", new Rect2D(0.86, 0.60, 0.10, 0.06), Mono, 0.018f, 510, PaletteRole.Foreground, SlotAlign.Right, 0f, false, "bar 3 numeric value"),
            // Source footer
            new LayoutSlot("source", new Rect2D(0.04, 0.90, 0.92, 0.04), Body, 0.011f, 400, PaletteRole.Muted, SlotAlign.Left, 0f, false, "data source, mandatory")
        );

        return new LayoutPreset(id, name, desc, slots, LayoutCategory.Content);
    }

    /// <summary>
    /// Three nodes joined by two arrow slots across one row.
    /// </summary>
    private static LayoutPreset S05_LoopDiagram()
    {
        var id = "S05_LoopDiagram";
        var name = "S05 Loop Diagram";
        var desc = "Three nodes in a horizontal loop: node label / arrow / next node. Arrows are literal straight characters, no curved SVG paths.";

        // The horizontal spans chain with no gaps: node1 runs from 0.04 to 0.28, arrow1 from 0.28
        // to 0.38, node2 from 0.38 to 0.62, arrow2 from 0.62 to 0.72, and node3 from 0.72 to 0.96.
        // Widening any one slot therefore needs the later x values shifted to avoid overlap. Only
        // node1 takes the Accent role.
        var slots = ImmutableArray.Create(
            new LayoutSlot("title", new Rect2D(0.04, 0.06, 0.92, 0.06), Display, 0.030f, 510, PaletteRole.Foreground, SlotAlign.Left, -0.005f, false, "loop title, 3-6 words"),
            new LayoutSlot("node1", new Rect2D(0.04, 0.36, 0.24, 0.16), Display, 0.040f, 510, PaletteRole.Accent, SlotAlign.Center, -0.01f, false, "node 1 name, 1-3 words"),
            new LayoutSlot("arrow1", new Rect2D(0.28, 0.42, 0.10, 0.06), Mono, 0.040f, 400, PaletteRole.Foreground, SlotAlign.Center, 0f, false, "literal arrow → only"),
            new LayoutSlot("node2", new Rect2D(0.38, 0.36, 0.24, 0.16), Display, 0.040f, 510, PaletteRole.Foreground, SlotAlign.Center, -0.01f, false, "node 2 name, 1-3 words"),
            new LayoutSlot("arrow2", new Rect2D(0.62, 0.42, 0.10, 0.06), Mono, 0.040f, 400, PaletteRole.Foreground, SlotAlign.Center, 0f, false, "literal arrow → only"),
            new LayoutSlot("node3", new Rect2D(0.72, 0.36, 0.24, 0.16), Display, 0.040f, 510, PaletteRole.Foreground, SlotAlign.Center, -0.01f, false, "node 3 name, 1-3 words"),
            new LayoutSlot("caption", new Rect2D(0.04, 0.62, 0.92, 0.20), Body, 0.014f, 400, PaletteRole.Foreground, SlotAlign.Center, 0f, false, "one-sentence summary of what loops, 12-22 words")
        );

        return new LayoutPreset(id, name, desc, slots, LayoutCategory.Content);
    }

    /// <summary>
    /// Single-figure layout built around one oversized number.
    /// </summary>
    private static LayoutPreset S06_BigNumber()
    {
        var id = "S06_BigNumber";
        var name = "S06 Big Number";
        var desc = "One number, full bleed. Label above, number center, source below.";

        // The number slot spans y 0.26 to 0.71 with a font-size argument of 0.360, the largest in
        // the theme. The unit slot starts at 0.72, just below it. The label above and the source
        // below both span the full 0.92 width.
        var slots = ImmutableArray.Create(
            new LayoutSlot("label", new Rect2D(0.04, 0.14, 0.92, 0.04), Body, 0.014f, 510, PaletteRole.Accent, SlotAlign.Left, 0.08f, true, "what this number measures, 3-6 words uppercase"),
            new LayoutSlot("number", new Rect2D(0.04, 0.26, 0.92, 0.45), Display, 0.360f, 590, PaletteRole.Foreground, SlotAlign.Left, -0.03f, false, "the number, single value, no units inline"),
            new LayoutSlot("unit", new Rect2D(0.04, 0.72, 0.60, 0.06), Body, 0.018f, 510, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "unit + period of measurement"),
            new LayoutSlot("source", new Rect2D(0.04, 0.90, 0.92, 0.04), Body, 0.011f, 400, PaletteRole.Muted, SlotAlign.Left, 0f, false, "data source, mandatory")
        );

        return new LayoutPreset(id, name, desc, slots, LayoutCategory.Content);
    }

    /// <summary>
    /// Six-row label/value table.
    /// </summary>
    private static LayoutPreset S07_SpecSheet()
    {
        var id = "S07_SpecSheet";
        var name = "S07 Spec Sheet";
        var desc = "Two-column spec sheet: label left in mono, value right. Six rows for a product spec or comparison.";

        // Rows step by 0.10 from y 0.20 to 0.70, each 0.04 tall. Labels span x 0.04 to 0.34 and
        // values x 0.36 to 0.96, which leaves a 0.02 gap. Labels are Mono, Muted and flagged true
        // with 0.05 tracking. Values are Body in Foreground.
        var slots = ImmutableArray.Create(
            new LayoutSlot("title", new Rect2D(0.04, 0.06, 0.92, 0.06), Display, 0.030f, 510, PaletteRole.Foreground, SlotAlign.Left, -0.005f, false, "spec sheet title, 2-5 words"),
            new LayoutSlot("row1_label", new Rect2D(0.04, 0.20, 0.30, 0.04), Mono, 0.013f, 400, PaletteRole.Muted, SlotAlign.Left, 0.05f, true, "spec 1 label"),
            new LayoutSlot("row1_value", new Rect2D(0.36, 0.20, 0.60, 0.04), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "spec 1 value"),
            new LayoutSlot("row2_label", new Rect2D(0.04, 0.30, 0.30, 0.04), Mono, 0.013f, 400, PaletteRole.Muted, SlotAlign.Left, 0.05f, true, "spec 2 label"),
            new LayoutSlot("row2_value", new Rect2D(0.36, 0.30, 0.60, 0.04), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "spec 2 value"),
            new LayoutSlot("row3_label", new Rect2D(0.04, 0.40, 0.30, 0.04), Mono, 0.013f, 400, PaletteRole.Muted, SlotAlign.Left, 0.05f, true, "spec 3 label"),
            new LayoutSlot("row3_value", new Rect2D(0.36, 0.40, 0.60, 0.04), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "spec 3 value"),
            new LayoutSlot("row4_label", new Rect2D(0.04, 0.50, 0.30, 0.04), Mono, 0.013f, 400, PaletteRole.Muted, SlotAlign.Left, 0.05f, true, "spec 4 label"),
            new LayoutSlot("row4_value", new Rect2D(0.36, 0.50, 0.60, 0.04), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "spec 4 value"),
            new LayoutSlot("row5_label", new Rect2D(0.04, 0.60, 0.30, 0.04), Mono, 0.013f, 400, PaletteRole.Muted, SlotAlign.Left, 0.05f, true, "spec 5 label"),
            new LayoutSlot("row5_value", new Rect2D(0.36, 0.60, 0.60, 0.04), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "spec 5 value"),
            new LayoutSlot("row6_label", new Rect2D(0.04, 0.70, 0.30, 0.04), Mono, 0.013f, 400, PaletteRole.Muted, SlotAlign.Left, 0.05f, true, "spec 6 label"),
            new LayoutSlot("row6_value", new Rect2D(0.36, 0.70, 0.60, 0.04), Body, 0.014f, 510, PaletteRole.Foreground, SlotAlign.Left, 0f, false, "spec 6 value")
        );

        // The slot names follow a rowN_label / rowN_value pattern for N from 1 to 6, and a seventh
        // row would have to follow the same pattern.
        return new LayoutPreset(id, name, desc, slots, LayoutCategory.Content);
    }
}
