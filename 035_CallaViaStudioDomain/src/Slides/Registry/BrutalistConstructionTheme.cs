/*
 * Assembles one immutable SlideTheme description with its colour palettes, layout presets, fit and
 * avoid guidance, and recommended transition timing. Build gathers its own strings and arrays,
 * then calls BuildPalettes and BuildLayouts. BuildLayouts calls one factory method per layout
 * preset. The only shared state is the three font-family constants, which every slot reads, so no
 * call order is required. Each Build call allocates new objects rather than returning a cached
 * instance.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Slides.Registry;

/// <summary>Brutalist / construction theme: warning palette, heavy type, hard-cut, declarative.</summary>
internal static class BrutalistConstructionTheme
{
    /// <summary>
    /// Font families shared by every LayoutSlot below: Display for headings and values, Body only
    /// for the B02 supporting line, Mono for stamps, labels and attributions. Changing one constant
    /// retypes every slot that uses it across all seven layouts.
    /// </summary>
    private const string Display = "Inter Tight";
    private const string Body = "Inter";
    private const string Mono = "JetBrains Mono";

    /// <summary>
    /// Returns a new SlideTheme on each call, since the palettes, layouts and string arrays are all
    /// constructed inside. Callers comparing by reference will not see two calls as the same
    /// object.
    /// </summary>
    public static SlideTheme Build()
    {
        // Machine-facing identifier in kebab case, set beside a separate human-readable display
        // name.
        var name = "brutalist-construction";
        var displayName = "Brutalist Construction";
        var description = "Manifesto, declarative, industrial warning. Hard cuts between sections. Type screams. Palette is one warning colour plus black — no softening, no subtlety, no apology.";

        // Both helpers are pure and independent, so swapping these two lines changes nothing.
        var palettes = BuildPalettes();
        var layouts = BuildLayouts();

        // ToImmutableArray copies the array contents into the theme. Later writes to the temporary
        // array could not reach the theme, and nothing else holds that array anyway.
        var fitFor = new[] { "manifesto", "declarative", "industrial", "brutalist", "construction" }.ToImmutableArray();
        // These rules travel as plain strings. Nothing in this class checks them. Some do match
        // the values below: every Display slot uses weight 600 or 700, matching the 600 minimum,
        // and every Mono slot uses 0.04 spacing, matching the 0.04em figure.
        var doNotFor = new[]
        {
            "no rounded anything, ever — corners are 0",
            "no soft pastels — saturated warning colours or concrete grey only",
            "no light font weights — minimum 600 weight on display, no thin serifs",
            "no decorative ornament — black bars are the only divider",
            "no soft transitions between sections — hard cuts, no gradients",
            "no centered body paragraphs — left-align everything",
            "no AI-default indigo (#6366f1 family) — saturation only via warning palettes",
            "no fabricated metrics — every number must come from real data",
            "no emoji as bullets — black square ▪ or no bullet at all",
            "no lorem ipsum, no placeholder text, no sample content",
            "type may bleed off edges intentionally — do not pad to avoid it",
            "ALL CAPS uses 0.04em letter-spacing (TIGHT) — brutalism is not Swiss precision",
        }.ToImmutableArray();

        // A hard cut: no transition and no transition frames within the 380 scene frames.
        return new SlideTheme(
            name: name,
            displayName: displayName,
            description: description,
            palettes: palettes,
            layouts: layouts,
            fitFor: fitFor,
            doNotFor: doNotFor,
            recommendedTransition: "none.in",
            recommendedTransitionFrames: 0,
            recommendedSceneFrames: 380);
    }

    /// <summary>
    /// Four palettes, in a fixed order. accentGreen, accentOrange and accentRed hold the same three
    /// values in all four, so only the dominant, secondary, background, surface and text roles
    /// vary. Black Stamp inverts the others, with a light #f0f0f0 background against a dark accent.
    /// </summary>
    private static ImmutableArray<Palette> BuildPalettes()
    {
        // ImmutableArray.Create keeps argument order, so "concrete-orange" is index 0 and
        // "black-stamp" is index 3. Any code that picks a palette by position depends on this
        // sequence.
        return ImmutableArray.Create(
            new Palette(
                name: "concrete-orange",
                displayName: "Concrete Orange",
                fitFor: "manifesto / hazard / urgent declaration",
                accentDominant: ColorRgba.FromHex("#ff6600"),
                accentSecondary: ColorRgba.FromHex("#ff8533"),
                background: ColorRgba.FromHex("#0a0a0a"),
                surface: ColorRgba.FromHex("#2a1e10"),
                text: ColorRgba.FromHex("#0a0a0a"),
                textMuted: ColorRgba.FromHex("#0a0a0a"),
                accentGreen: ColorRgba.FromHex("#1f7a3e"),
                accentOrange: ColorRgba.FromHex("#c25f00"),
                accentRed: ColorRgba.FromHex("#8b1f1f")),

            new Palette(
                name: "yellow-warning",
                displayName: "Yellow Warning",
                fitFor: "caution / heads-up / important-but-not-emergency",
                accentDominant: ColorRgba.FromHex("#ffd60a"),
                accentSecondary: ColorRgba.FromHex("#ffe04a"),
                background: ColorRgba.FromHex("#0a0a0a"),
                surface: ColorRgba.FromHex("#2a1e10"),
                text: ColorRgba.FromHex("#0a0a0a"),
                textMuted: ColorRgba.FromHex("#0a0a0a"),
                accentGreen: ColorRgba.FromHex("#1f7a3e"),
                accentOrange: ColorRgba.FromHex("#c25f00"),
                accentRed: ColorRgba.FromHex("#8b1f1f")),

            new Palette(
                name: "concrete-grey",
                displayName: "Concrete Grey",
                fitFor: "muted manifesto / raw material / honest declaration",
                accentDominant: ColorRgba.FromHex("#9ea3a6"),
                accentSecondary: ColorRgba.FromHex("#b8bdc0"),
                background: ColorRgba.FromHex("#0a0a0a"),
                surface: ColorRgba.FromHex("#3a3e40"),
                text: ColorRgba.FromHex("#0a0a0a"),
                textMuted: ColorRgba.FromHex("#ff6600"),
                accentGreen: ColorRgba.FromHex("#1f7a3e"),
                accentOrange: ColorRgba.FromHex("#c25f00"),
                accentRed: ColorRgba.FromHex("#8b1f1f")),

            new Palette(
                name: "black-stamp",
                displayName: "Black Stamp",
                fitFor: "late-night manifesto / industrial signage / dark room",
                accentDominant: ColorRgba.FromHex("#0a0a0a"),
                accentSecondary: ColorRgba.FromHex("#1a1a1a"),
                background: ColorRgba.FromHex("#f0f0f0"),
                surface: ColorRgba.FromHex("#8a8a8a"),
                text: ColorRgba.FromHex("#f0f0f0"),
                textMuted: ColorRgba.FromHex("#ff6600"),
                accentGreen: ColorRgba.FromHex("#1f7a3e"),
                accentOrange: ColorRgba.FromHex("#c25f00"),
                accentRed: ColorRgba.FromHex("#8b1f1f")));
    }

    /// <summary>
    /// Seven presets in B01 to B07 order. A new preset needs both its factory method and an entry
    /// here, or it never reaches the theme.
    /// </summary>
    private static ImmutableArray<LayoutPreset> BuildLayouts()
    {
        return ImmutableArray.Create(
            B01_Manifesto(),
            B02_RawDivider(),
            B03_NumberOnly(),
            B04_ListWall(),
            B05_QuoteSlab(),
            B06_StampSheet(),
            B07_Closing());
    }

    /// <summary>
    /// Cover layout. Reading each Rect2D as left, top, width and height, the declaration runs from
    /// 0.04 to 0.99 across. That is wider than the 0.92 used by most other slots, which leaves room
    /// for the right-edge bleed described below. The date slot's top of 0.92 is shared with B03's
    /// source line.
    /// </summary>
    private static LayoutPreset B01_Manifesto()
    {
        return new LayoutPreset(
            id: "B01_Manifesto",
            displayName: "B01 Manifesto",
            description: "Single declarative title spanning edge-to-edge. May bleed off the right edge — that's the point. Date stamp bottom-right.",
            slots: ImmutableArray.Create(
                new LayoutSlot("stamp", new Rect2D(0.04, 0.06, 0.5, 0.025), Mono, 0.012f, 600, PaletteRole.Foreground, SlotAlign.Left, 0.04f, true, "small stamp top-left: ISSUE NO, edition number, etc."),
                new LayoutSlot("declaration", new Rect2D(0.04, 0.35, 0.95, 0.45), Display, 0.18f, 700, PaletteRole.Foreground, SlotAlign.Left, -0.02f, true, "ONE declaration. 1-4 words. Type may bleed off the right edge."),
                new LayoutSlot("date", new Rect2D(0.04, 0.92, 0.92, 0.025), Mono, 0.011f, 510, PaletteRole.Foreground, SlotAlign.Left, 0.04f, true, "date stamp / edition / author")),
            category: LayoutCategory.Cover);
    }

    /// <summary>
    /// Divider layout with three stacked slots. The label ends at 0.125, the headline covers 0.36
    /// to 0.68, and the supporting line covers 0.78 to 0.85, leaving wide empty bands between them.
    /// "under" is the only slot in the theme set in the Body font.
    /// </summary>
    private static LayoutPreset B02_RawDivider()
    {
        return new LayoutPreset(
            id: "B02_RawDivider",
            displayName: "B02 Raw Divider",
            description: "Section break: small label + huge headline + supporting line. No decoration except the type itself. Use sparingly between acts.",
            slots: ImmutableArray.Create(
                new LayoutSlot("label", new Rect2D(0.04, 0.10, 0.5, 0.025), Mono, 0.012f, 600, PaletteRole.Foreground, SlotAlign.Left, 0.04f, true, "section label: ACT II, PART 03, MANIFESTO LINE 04"),
                new LayoutSlot("headline", new Rect2D(0.04, 0.36, 0.92, 0.32), Display, 0.16f, 700, PaletteRole.Foreground, SlotAlign.Left, -0.015f, true, "2-5 words. Biggest type in the deck."),
                new LayoutSlot("under", new Rect2D(0.04, 0.78, 0.92, 0.07), Body, 0.018f, 510, PaletteRole.Foreground, SlotAlign.Left, 0.0f, false, "one supporting sentence")),
            category: LayoutCategory.Divider);
    }

    /// <summary>
    /// Data layout whose number slot carries a size value of 0.42, the largest in this class. Its
    /// rectangle spans 0.22 to 0.77 vertically, so it sits clear of both the stamp (0.10 to 0.14)
    /// and the source (0.92 to 0.945).
    /// </summary>
    private static LayoutPreset B03_NumberOnly()
    {
        return new LayoutPreset(
            id: "B03_NumberOnly",
            displayName: "B03 Number Only",
            description: "Single huge number with a stamp label. No annotation paragraph — the number IS the message. Real data only.",
            slots: ImmutableArray.Create(
                new LayoutSlot("stamp", new Rect2D(0.04, 0.10, 0.92, 0.04), Mono, 0.013f, 600, PaletteRole.Foreground, SlotAlign.Left, 0.04f, true, "label what this number measures, max 5 words"),
                new LayoutSlot("number", new Rect2D(0.04, 0.22, 0.92, 0.55), Display, 0.42f, 700, PaletteRole.Foreground, SlotAlign.Left, -0.025f, false, "the number, single value, may bleed off right edge"),
                new LayoutSlot("source", new Rect2D(0.04, 0.92, 0.92, 0.025), Mono, 0.011f, 510, PaletteRole.Foreground, SlotAlign.Left, 0.04f, true, "source attribution, mandatory")),
            category: LayoutCategory.Data);
    }

    /// <summary>
    /// Content layout of a title and five equal lines. The line tops step by 0.14 (0.24, 0.38,
    /// 0.52, 0.66, 0.80) with a height of 0.10, leaving a 0.04 gap, so the last line ends at 0.90.
    /// Adding a sixth line at this step would reach 1.04, past the 0 to 1 range every other
    /// rectangle keeps.
    /// </summary>
    private static LayoutPreset B04_ListWall()
    {
        return new LayoutPreset(
            id: "B04_ListWall",
            displayName: "B04 List Wall",
            description: "Stacked declarative lines. Each line a separate slot for hierarchy. No bullets — the rhythm of the stack is the structure.",
            slots: ImmutableArray.Create(
                new LayoutSlot("title", new Rect2D(0.04, 0.08, 0.92, 0.08), Display, 0.045f, 700, PaletteRole.Foreground, SlotAlign.Left, -0.01f, false, "section title, 2-5 words"),
                new LayoutSlot("line1", new Rect2D(0.04, 0.24, 0.92, 0.10), Display, 0.055f, 600, PaletteRole.Foreground, SlotAlign.Left, -0.005f, false, "declarative line 1, 4-9 words"),
                new LayoutSlot("line2", new Rect2D(0.04, 0.38, 0.92, 0.10), Display, 0.055f, 600, PaletteRole.Foreground, SlotAlign.Left, -0.005f, false, "declarative line 2"),
                new LayoutSlot("line3", new Rect2D(0.04, 0.52, 0.92, 0.10), Display, 0.055f, 600, PaletteRole.Foreground, SlotAlign.Left, -0.005f, false, "declarative line 3"),
                new LayoutSlot("line4", new Rect2D(0.04, 0.66, 0.92, 0.10), Display, 0.055f, 600, PaletteRole.Foreground, SlotAlign.Left, -0.005f, false, "declarative line 4 (optional)"),
                new LayoutSlot("line5", new Rect2D(0.04, 0.80, 0.92, 0.10), Display, 0.055f, 600, PaletteRole.Foreground, SlotAlign.Left, -0.005f, false, "declarative line 5 (optional)")),
            category: LayoutCategory.Content);
    }

    /// <summary>
    /// Quote layout with two slots. The attribution is 0.60 wide against the quote's 0.92, so it
    /// ends at 0.64 rather than running the full measure.
    /// </summary>
    private static LayoutPreset B05_QuoteSlab()
    {
        return new LayoutPreset(
            id: "B05_QuoteSlab",
            displayName: "B05 Quote Slab",
            description: "Heavy quote in display weight, attribution in mono. No curly quotes — straight only. The slab IS the quote.",
            slots: ImmutableArray.Create(
                new LayoutSlot("quote", new Rect2D(0.04, 0.22, 0.92, 0.50), Display, 0.075f, 700, PaletteRole.Foreground, SlotAlign.Left, -0.015f, false, "the quote with straight quotes only, 6-22 words"),
                new LayoutSlot("attribution", new Rect2D(0.04, 0.80, 0.60, 0.05), Mono, 0.013f, 510, PaletteRole.Foreground, SlotAlign.Left, 0.04f, true, "attribution: author / source / date")),
            category: LayoutCategory.Quote);
    }

    /// <summary>
    /// Data layout forming a 2×2 grid. Columns start at 0.04 and 0.52 with width 0.44, so the left
    /// column ends at 0.48, a 0.04 gutter follows, and the right column ends at 0.96. Each label's
    /// 0.04 height ends 0.02 above its value's top. The rows are 0.22 to 0.46 and 0.54 to 0.78.
    /// Slot names pair cellN_label with cellN_value, so renaming one side breaks the pairing by
    /// name.
    /// </summary>
    private static LayoutPreset B06_StampSheet()
    {
        return new LayoutPreset(
            id: "B06_StampSheet",
            displayName: "B06 Stamp Sheet",
            description: "Four-cell stamp grid. Each cell: mono label + display value. Industrial form / spec sheet feel.",
            slots: ImmutableArray.Create(
                new LayoutSlot("title", new Rect2D(0.04, 0.06, 0.92, 0.06), Display, 0.030f, 700, PaletteRole.Foreground, SlotAlign.Left, -0.005f, false, "form title, 2-5 words"),
                new LayoutSlot("cell1_label", new Rect2D(0.04, 0.22, 0.44, 0.04), Mono, 0.013f, 600, PaletteRole.Foreground, SlotAlign.Left, 0.04f, true, "cell 1 label"),
                new LayoutSlot("cell1_value", new Rect2D(0.04, 0.28, 0.44, 0.18), Display, 0.090f, 700, PaletteRole.Foreground, SlotAlign.Left, -0.015f, false, "cell 1 value"),
                new LayoutSlot("cell2_label", new Rect2D(0.52, 0.22, 0.44, 0.04), Mono, 0.013f, 600, PaletteRole.Foreground, SlotAlign.Left, 0.04f, true, "cell 2 label"),
                new LayoutSlot("cell2_value", new Rect2D(0.52, 0.28, 0.44, 0.18), Display, 0.090f, 700, PaletteRole.Foreground, SlotAlign.Left, -0.015f, false, "cell 2 value"),
                new LayoutSlot("cell3_label", new Rect2D(0.04, 0.54, 0.44, 0.04), Mono, 0.013f, 600, PaletteRole.Foreground, SlotAlign.Left, 0.04f, true, "cell 3 label"),
                new LayoutSlot("cell3_value", new Rect2D(0.04, 0.60, 0.44, 0.18), Display, 0.090f, 700, PaletteRole.Foreground, SlotAlign.Left, -0.015f, false, "cell 3 value"),
                new LayoutSlot("cell4_label", new Rect2D(0.52, 0.54, 0.44, 0.04), Mono, 0.013f, 600, PaletteRole.Foreground, SlotAlign.Left, 0.04f, true, "cell 4 label"),
                new LayoutSlot("cell4_value", new Rect2D(0.52, 0.60, 0.44, 0.18), Display, 0.090f, 700, PaletteRole.Foreground, SlotAlign.Left, -0.015f, false, "cell 4 value")),
            category: LayoutCategory.Data);
    }

    /// <summary>
    /// Closing layout, and the only preset whose slots use SlotAlign.Center. Every other slot in
    /// this class is left-aligned.
    /// </summary>
    private static LayoutPreset B07_Closing()
    {
        return new LayoutPreset(
            id: "B07_Closing",
            displayName: "B07 Closing",
            description: "Single word centered. THANKS, RESPECT, GO, NEXT. Stamp below. No softening.",
            slots: ImmutableArray.Create(
                new LayoutSlot("word", new Rect2D(0.04, 0.32, 0.92, 0.30), Display, 0.22f, 700, PaletteRole.Foreground, SlotAlign.Center, -0.025f, true, "ONE word, all caps. THANKS, RESPECT, GO, NEXT."),
                new LayoutSlot("stamp", new Rect2D(0.04, 0.72, 0.92, 0.04), Mono, 0.013f, 510, PaletteRole.Foreground, SlotAlign.Center, 0.04f, true, "stamp: author / edition / date")),
            category: LayoutCategory.Closing);
    }
}
