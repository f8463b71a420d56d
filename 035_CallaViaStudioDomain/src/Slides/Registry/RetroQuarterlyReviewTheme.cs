/*
 * Builds one fixed slide theme as plain data. Build gathers an id, a name, mood text, tags, a list
 * of negative style rules and animation settings. It combines these with the palettes from
 * BuildPalettes and the layout presets from BuildLayouts, and returns a single SlideTheme.
 * BuildLayouts calls seven preset methods, and each returns a LayoutPreset whose slots carry a
 * rectangle, a font constant, size, weight, palette role, alignment, letter spacing, caps flag and
 * default text. The only shared state is the three const font names that every slot picks from.
 * Nothing is cached: each call to Build constructs every palette, preset and slot anew, so callers
 * need no particular call order.
 */
namespace CallaVia.Studio.Domain.Slides.Registry;

// Retro Quarterly Review — editorial / print-report / annual-review.
// Cream paper, cobalt-blue + warm-orange accents, slab-serif headlines.
// NEGATIVE PROMPT blocks engine-default web-modern tropes
// (indigo / violet palettes, system sans on title, rounded cards, drop shadows).
internal static class RetroQuarterlyReviewTheme
{
    /// <summary>
    /// Headline face. Every slot named title or ending in _title, every numeral, every KPI number
    /// and the quote use this constant, which is how the first Negative rule about headlines
    /// reaches the layouts. Editing this string changes all of those slots at once.
    /// </summary>
    private const string Display = "Roboto Slab";
    /// <summary>
    /// Text face for kickers, period lines, lead and body paragraphs, the R01 stamp, the R04 source
    /// line and the R06 attribution.
    /// </summary>
    private const string Body = "Inter";
    /// <summary>
    /// Used for owner stamps, milestone periods, KPI labels, the quote context and the closing
    /// contact line. Every slot that uses it is also a caps slot with 0.08f letter spacing.
    /// </summary>
    private const string Mono = "JetBrains Mono";

    /// <summary>
    /// The only non-private member. The private builders below are reached only through this
    /// method, so this call is the one way to obtain the theme. The result carries no reference
    /// back to this class.
    /// </summary>
    public static SlideTheme Build()
    {
        // These are const locals passed once to SlideTheme. The palette and layout ids below are
        // separate strings that do not embed this id, so renaming the theme does not require
        // editing them.
        const string id = "retro-quarterly-review";
        const string name = "Retro Quarterly Review";
        // Prose summary handed to SlideTheme.Mood. It restates what the palettes, font constants
        // and Negative list already encode, so editing one of them without the others leaves the
        // description out of step with the data.
        const string mood = "Vintage business / quarterly review / roadmap. Bold cobalt + warm orange on cream paper. Slab serif headlines. Premium pacing, no web-modern tropes.";

        // The two builders read only const fields and share no state, so swapping the order of
        // these two calls would not change the result.
        var palettes = BuildPalettes();
        var layouts = BuildLayouts();

        // Six tags go to SlideTheme.Tags. ImmutableArray.Create keeps argument order, so the array
        // holds them exactly as listed.
        var tags = System.Collections.Immutable.ImmutableArray.Create(
            "retro", "quarterly-review", "roadmap", "vintage", "business", "editorial");

        // Eleven prohibitions are passed as SlideTheme.Negative. They are plain strings, and
        // nothing in this file checks the layouts against them. The slots below are still written
        // to match several of them: every caps slot sets LetterSpacingNorm to 0.08f as the last
        // rule asks, every headline slot uses Display, and every slot uses SlotAlign.Left. The
        // cobalt rule quotes the same hex string as paletteA's Foreground, so a palette edit must
        // be mirrored here by hand.
        var negative = System.Collections.Immutable.ImmutableArray.Create(
            "no system sans on headlines — slab serif only (Roboto Slab / Georgia fallback)",
            "no rounded corners on cards or dividers",
            "no gradient backgrounds, no drop shadows, no glow",
            "no AI-default indigo (#6366f1 family) — palette is cobalt #1d3a8a or navy only",
            "no saturated tech palettes (Mailtweet blue, Linear purple, etc.) — only this theme's palettes",
            "no emoji as feature bullets — black square ▪ or numbered roman if any",
            "no ghosted icon library — geometric divider bars only",
            "no fabricated metrics — every quarterly number must come from real data",
            "no lorem ipsum, no placeholder text, no sample content",
            "no centered body paragraphs except in BigQuote and Closing",
            "ALL CAPS uses 0.08em letter-spacing — print-era convention");

        // Named arguments map each local onto SlideTheme. The three animation values are literals
        // that nothing else in the theme derives from. The preset id is an ordinary string, and
        // this file does not check it.
        return new SlideTheme(
            Id: id,
            Name: name,
            Mood: mood,
            Palettes: palettes,
            Layouts: layouts,
            Negative: negative,
            EnterAnimationPresetId: "slide.in.bottom",
            EnterAnimationDurationMs: 110,
            HoldAnimationMs: 500,
            Tags: tags);
    }

    /// <summary>
    /// Returns three palettes in the fixed order A, B, C. Each Palette fills the same nine roles
    /// from hex strings through ColorRgba.FromHex, and that parsing runs again on every call. Slots
    /// never name a palette or a color; they carry only a PaletteRole. Adding or editing a palette
    /// therefore needs no layout change.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<Palette> BuildPalettes()
    {
        // Foreground and Accent hold the same hex string here, and the same is true in paletteB
        // and paletteC. Slots colored Accent (kickers, numerals, milestone periods, k1_number,
        // attribution) therefore get the same color as Foreground slots under every palette. They
        // differ only in font, size, weight and caps.
        var paletteA = new Palette(
            Id: "cobalt-cream",
            Name: "Cobalt + Cream",
            Use: "annual review / quarterly roadmap / board deck",
            Background: ColorRgba.FromHex("#f5efe0"),
            Surface: ColorRgba.FromHex("#ebe3d0"),
            Foreground: ColorRgba.FromHex("#1d3a8a"),
            Muted: ColorRgba.FromHex("#7a8aab"),
            Accent: ColorRgba.FromHex("#1d3a8a"),
            Accent2: ColorRgba.FromHex("#d35a16"),
            Accent3: ColorRgba.FromHex("#2f5a3d"),
            Highlight: ColorRgba.FromHex("#a36a1c"),
            Danger: ColorRgba.FromHex("#8b1f1f"));

        // Compared with paletteA, this palette changes Background, Surface, Foreground, Muted,
        // Accent and Accent2. Accent3, Highlight and Danger are identical strings in all three
        // palettes, so changing one of those roles means editing three constructor calls.
        var paletteB = new Palette(
            Id: "midnight-gold",
            Name: "Midnight + Gold",
            Use: "premium / end-of-year / annual-letter / luxury brand",
            Background: ColorRgba.FromHex("#f1ebd9"),
            Surface: ColorRgba.FromHex("#e6dec8"),
            Foreground: ColorRgba.FromHex("#0e1a3c"),
            Muted: ColorRgba.FromHex("#5a6585"),
            Accent: ColorRgba.FromHex("#0e1a3c"),
            Accent2: ColorRgba.FromHex("#b8841c"),
            Accent3: ColorRgba.FromHex("#2f5a3d"),
            Highlight: ColorRgba.FromHex("#a36a1c"),
            Danger: ColorRgba.FromHex("#8b1f1f"));

        // The same pattern holds: only the first six roles differ from the other palettes. Slots
        // in this file use only Accent, Foreground and Muted. Background, Surface, Accent2,
        // Accent3, Highlight and Danger are carried in each palette but never named by a slot
        // here.
        var paletteC = new Palette(
            Id: "charcoal-brick",
            Name: "Charcoal + Brick",
            Use: "longer-form report / case study / quarterly narrative",
            Background: ColorRgba.FromHex("#ede4d0"),
            Surface: ColorRgba.FromHex("#e0d4ba"),
            Foreground: ColorRgba.FromHex("#2a2a2a"),
            Muted: ColorRgba.FromHex("#6c6c6c"),
            Accent: ColorRgba.FromHex("#2a2a2a"),
            Accent2: ColorRgba.FromHex("#a83c1c"),
            Accent3: ColorRgba.FromHex("#2f5a3d"),
            Highlight: ColorRgba.FromHex("#a36a1c"),
            Danger: ColorRgba.FromHex("#8b1f1f"));

        // Create receives the palettes in this order, so SlideTheme.Palettes is A, B, C.
        return System.Collections.Immutable.ImmutableArray.Create(paletteA, paletteB, paletteC);
    }

    /// <summary>
    /// Collects the seven presets. Each preset method runs once per call and builds its slots from
    /// scratch. The presets have seven distinct LayoutCategory values (Cover, Content, Diagram,
    /// Data, Divider, Quote, Closing), so no category repeats. A new preset needs both a method and
    /// an entry in this list; a method not listed here never reaches the theme.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<LayoutPreset> BuildLayouts()
    {
        // The array order is R01 through R07, matching the numbers in the preset ids.
        return System.Collections.Immutable.ImmutableArray.Create(
            R01_HeroCover(),
            R02_PriorityTriptych(),
            R03_Roadmap(),
            R04_KpiStrip(),
            R05_SectionDivider(),
            R06_BigQuote(),
            R07_Closing());
    }

    // (1) R01 Hero Cover — top-left period kicker, left-anchored hero title, lead paragraph,
    //     bottom stamp line.
    private static LayoutPreset R01_HeroCover()
    {
        // Reading each Rect2D as left, top, width and height fractions of the slide, all four
        // slots start at x 0.06. The full-width slots end at 0.06 + 0.88 = 0.94, which leaves
        // equal 0.06 margins. Vertically they stack as period 0.10–0.125, title 0.30–0.60, lead
        // 0.66–0.76 and stamp 0.92–0.945, so no two overlap. The two caps slots use 0.08f spacing,
        // while the 0.105f Display title uses -0.015f to tighten its letters.
        return new LayoutPreset(
            Id: "R01_HeroCover",
            Name: "R01 Hero Cover",
            Brief: "Annual-report cover: small period kicker top-left, hero slab-serif title, lead paragraph, quarter stamp bottom-right.",
            Slots: System.Collections.Immutable.ImmutableArray.Create(
                new LayoutSlot(
                    Id: "period",
                    PercentRect: new Rect2D(0.06, 0.10, 0.50, 0.025),
                    FontFamily: Body,
                    FontSizeNorm: 0.012f,
                    FontWeight: 510,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "period: Q2 2026, FY2026, etc."),
                new LayoutSlot(
                    Id: "title",
                    PercentRect: new Rect2D(0.06, 0.30, 0.88, 0.30),
                    FontFamily: Display,
                    FontSizeNorm: 0.105f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.015f,
                    IsCaps: false,
                    DefaultText: "title, 3-7 words, slab serif"),
                new LayoutSlot(
                    Id: "lead",
                    PercentRect: new Rect2D(0.06, 0.66, 0.78, 0.10),
                    FontFamily: Body,
                    FontSizeNorm: 0.018f,
                    FontWeight: 400,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "lead paragraph, 2-3 sentences"),
                new LayoutSlot(
                    Id: "stamp",
                    PercentRect: new Rect2D(0.06, 0.92, 0.88, 0.025),
                    FontFamily: Body,
                    FontSizeNorm: 0.011f,
                    FontWeight: 510,
                    Color: PaletteRole.Muted,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "ISSUE · AUTHOR · DATE")),
            Category: LayoutCategory.Cover);
    }

    // (2) R02 Priority Triptych — three vertical-divider columns, each with numeral + title +
    //     one-sentence rationale + owner stamp.
    private static LayoutPreset R02_PriorityTriptych()
    {
        // Three columns of width 0.27 start at x 0.06, 0.365 and 0.670. That is a step of 0.305
        // with a 0.035 gap (0.365 − 0.33), and the last column ends at 0.94, the same right edge
        // as the full-width title. Every column stacks numeral 0.32–0.42, title 0.46–0.54, body
        // 0.58–0.76 and owner 0.82–0.85. Ids follow c{n}_{part}, and within a column only x and
        // DefaultText change, so a style edit must be repeated three times. The numerals default
        // to the literal strings I, II and III.
        return new LayoutPreset(
            Id: "R02_PriorityTriptych",
            Name: "R02 Priority Triptych",
            Brief: "Three priorities in a vertical-divider grid. Each cell: roman numeral / priority title / one-sentence rationale / owner stamp.",
            Slots: System.Collections.Immutable.ImmutableArray.Create(
                new LayoutSlot(
                    Id: "kicker",
                    PercentRect: new Rect2D(0.06, 0.08, 0.88, 0.03),
                    FontFamily: Body,
                    FontSizeNorm: 0.012f,
                    FontWeight: 510,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "section label: PRIORITIES, GOALS, etc."),
                new LayoutSlot(
                    Id: "title",
                    PercentRect: new Rect2D(0.06, 0.14, 0.88, 0.08),
                    FontFamily: Display,
                    FontSizeNorm: 0.045f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.01f,
                    IsCaps: false,
                    DefaultText: "section title, 3-6 words"),
                new LayoutSlot(
                    Id: "c1_numeral",
                    PercentRect: new Rect2D(0.06, 0.32, 0.27, 0.10),
                    FontFamily: Display,
                    FontSizeNorm: 0.060f,
                    FontWeight: 700,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.005f,
                    IsCaps: false,
                    DefaultText: "I"),
                new LayoutSlot(
                    Id: "c1_title",
                    PercentRect: new Rect2D(0.06, 0.46, 0.27, 0.08),
                    FontFamily: Display,
                    FontSizeNorm: 0.030f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.005f,
                    IsCaps: false,
                    DefaultText: "priority 1 title, 2-4 words"),
                new LayoutSlot(
                    Id: "c1_body",
                    PercentRect: new Rect2D(0.06, 0.58, 0.27, 0.18),
                    FontFamily: Body,
                    FontSizeNorm: 0.014f,
                    FontWeight: 400,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "priority 1 rationale, 1-2 sentences"),
                new LayoutSlot(
                    Id: "c1_owner",
                    PercentRect: new Rect2D(0.06, 0.82, 0.27, 0.03),
                    FontFamily: Mono,
                    FontSizeNorm: 0.011f,
                    FontWeight: 510,
                    Color: PaletteRole.Muted,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "OWNER · TEAM"),
                new LayoutSlot(
                    Id: "c2_numeral",
                    PercentRect: new Rect2D(0.365, 0.32, 0.27, 0.10),
                    FontFamily: Display,
                    FontSizeNorm: 0.060f,
                    FontWeight: 700,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.005f,
                    IsCaps: false,
                    DefaultText: "II"),
                new LayoutSlot(
                    Id: "c2_title",
                    PercentRect: new Rect2D(0.365, 0.46, 0.27, 0.08),
                    FontFamily: Display,
                    FontSizeNorm: 0.030f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.005f,
                    IsCaps: false,
                    DefaultText: "priority 2 title"),
                new LayoutSlot(
                    Id: "c2_body",
                    PercentRect: new Rect2D(0.365, 0.58, 0.27, 0.18),
                    FontFamily: Body,
                    FontSizeNorm: 0.014f,
                    FontWeight: 400,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "priority 2 rationale"),
                new LayoutSlot(
                    Id: "c2_owner",
                    PercentRect: new Rect2D(0.365, 0.82, 0.27, 0.03),
                    FontFamily: Mono,
                    FontSizeNorm: 0.011f,
                    FontWeight: 510,
                    Color: PaletteRole.Muted,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "OWNER · TEAM"),
                new LayoutSlot(
                    Id: "c3_numeral",
                    PercentRect: new Rect2D(0.670, 0.32, 0.27, 0.10),
                    FontFamily: Display,
                    FontSizeNorm: 0.060f,
                    FontWeight: 700,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.005f,
                    IsCaps: false,
                    DefaultText: "III"),
                new LayoutSlot(
                    Id: "c3_title",
                    PercentRect: new Rect2D(0.670, 0.46, 0.27, 0.08),
                    FontFamily: Display,
                    FontSizeNorm: 0.030f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.005f,
                    IsCaps: false,
                    DefaultText: "priority 3 title"),
                new LayoutSlot(
                    Id: "c3_body",
                    PercentRect: new Rect2D(0.670, 0.58, 0.27, 0.18),
                    FontFamily: Body,
                    FontSizeNorm: 0.014f,
                    FontWeight: 400,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "priority 3 rationale"),
                new LayoutSlot(
                    Id: "c3_owner",
                    PercentRect: new Rect2D(0.670, 0.82, 0.27, 0.03),
                    FontFamily: Mono,
                    FontSizeNorm: 0.011f,
                    FontWeight: 510,
                    Color: PaletteRole.Muted,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "OWNER · TEAM")),
            Category: LayoutCategory.Content);
    }

    // (3) R03 Roadmap — horizontal timeline with four milestone columns (period / title / status).
    private static LayoutPreset R03_Roadmap()
    {
        // Four columns of width 0.20 start at x 0.06, 0.295, 0.530 and 0.765. The step is 0.235,
        // which keeps the same 0.035 gap as R02 (0.295 − 0.26). Each column stacks period
        // 0.34–0.38, milestone title 0.42–0.52 and status 0.58–0.68. Ids follow m{n}_{part}, and
        // columns differ only in x and DefaultText. Periods use Mono caps in Accent, titles use
        // 0.024f Display, and status lines use 0.014f Body, the same size as the R02 bodies.
        return new LayoutPreset(
            Id: "R03_Roadmap",
            Name: "R03 Roadmap",
            Brief: "Horizontal timeline: 4 milestone columns, each with quarter / milestone title / status line. Roadmap-style.",
            Slots: System.Collections.Immutable.ImmutableArray.Create(
                new LayoutSlot(
                    Id: "kicker",
                    PercentRect: new Rect2D(0.06, 0.08, 0.88, 0.03),
                    FontFamily: Body,
                    FontSizeNorm: 0.012f,
                    FontWeight: 510,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "ROADMAP / TIMELINE / PLAN"),
                new LayoutSlot(
                    Id: "title",
                    PercentRect: new Rect2D(0.06, 0.14, 0.88, 0.08),
                    FontFamily: Display,
                    FontSizeNorm: 0.045f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.01f,
                    IsCaps: false,
                    DefaultText: "timeline title, 3-7 words"),
                new LayoutSlot(
                    Id: "m1_period",
                    PercentRect: new Rect2D(0.06, 0.34, 0.20, 0.04),
                    FontFamily: Mono,
                    FontSizeNorm: 0.013f,
                    FontWeight: 510,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "Q1 / JAN / etc."),
                new LayoutSlot(
                    Id: "m1_title",
                    PercentRect: new Rect2D(0.06, 0.42, 0.20, 0.10),
                    FontFamily: Display,
                    FontSizeNorm: 0.024f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.005f,
                    IsCaps: false,
                    DefaultText: "milestone 1, 1-3 words"),
                new LayoutSlot(
                    Id: "m1_status",
                    PercentRect: new Rect2D(0.06, 0.58, 0.20, 0.10),
                    FontFamily: Body,
                    FontSizeNorm: 0.014f,
                    FontWeight: 400,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "status line, 1 sentence"),
                new LayoutSlot(
                    Id: "m2_period",
                    PercentRect: new Rect2D(0.295, 0.34, 0.20, 0.04),
                    FontFamily: Mono,
                    FontSizeNorm: 0.013f,
                    FontWeight: 510,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "Q2 / APR / etc."),
                new LayoutSlot(
                    Id: "m2_title",
                    PercentRect: new Rect2D(0.295, 0.42, 0.20, 0.10),
                    FontFamily: Display,
                    FontSizeNorm: 0.024f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.005f,
                    IsCaps: false,
                    DefaultText: "milestone 2"),
                new LayoutSlot(
                    Id: "m2_status",
                    PercentRect: new Rect2D(0.295, 0.58, 0.20, 0.10),
                    FontFamily: Body,
                    FontSizeNorm: 0.014f,
                    FontWeight: 400,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "status line"),
                new LayoutSlot(
                    Id: "m3_period",
                    PercentRect: new Rect2D(0.530, 0.34, 0.20, 0.04),
                    FontFamily: Mono,
                    FontSizeNorm: 0.013f,
                    FontWeight: 510,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "Q3 / JUL / etc."),
                new LayoutSlot(
                    Id: "m3_title",
                    PercentRect: new Rect2D(0.530, 0.42, 0.20, 0.10),
                    FontFamily: Display,
                    FontSizeNorm: 0.024f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.005f,
                    IsCaps: false,
                    DefaultText: "milestone 3"),
                new LayoutSlot(
                    Id: "m3_status",
                    PercentRect: new Rect2D(0.530, 0.58, 0.20, 0.10),
                    FontFamily: Body,
                    FontSizeNorm: 0.014f,
                    FontWeight: 400,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "status line"),
                new LayoutSlot(
                    Id: "m4_period",
                    PercentRect: new Rect2D(0.765, 0.34, 0.20, 0.04),
                    FontFamily: Mono,
                    FontSizeNorm: 0.013f,
                    FontWeight: 510,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "Q4 / OCT / etc."),
                new LayoutSlot(
                    Id: "m4_title",
                    PercentRect: new Rect2D(0.765, 0.42, 0.20, 0.10),
                    FontFamily: Display,
                    FontSizeNorm: 0.024f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.005f,
                    IsCaps: false,
                    DefaultText: "milestone 4"),
                new LayoutSlot(
                    Id: "m4_status",
                    PercentRect: new Rect2D(0.765, 0.58, 0.20, 0.10),
                    FontFamily: Body,
                    FontSizeNorm: 0.014f,
                    FontWeight: 400,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "status line")),
            Category: LayoutCategory.Diagram);
    }

    // (4) R04 KPI Strip — three KPIs in a horizontal strip (number / label / note) plus source line.
    private static LayoutPreset R04_KpiStrip()
    {
        // Reuses the R02 column positions (x 0.06, 0.365, 0.670, width 0.27). Each column stacks
        // number 0.34–0.58, label 0.60–0.64 and note 0.66–0.74, and the source line sits at 0.92
        // across the full width. At 0.140f the numbers are the largest text in the file, above the
        // 0.130f R05 numeral. Only k1_number uses Accent, while k2 and k3 use Foreground; under
        // every palette here these two roles hold the same color. The "Real data only" in Brief is
        // text and is not enforced in code.
        return new LayoutPreset(
            Id: "R04_KpiStrip",
            Name: "R04 KPI Strip",
            Brief: "Three KPIs in a horizontal strip with slab numerals + caption labels. Real data only.",
            Slots: System.Collections.Immutable.ImmutableArray.Create(
                new LayoutSlot(
                    Id: "kicker",
                    PercentRect: new Rect2D(0.06, 0.08, 0.88, 0.03),
                    FontFamily: Body,
                    FontSizeNorm: 0.012f,
                    FontWeight: 510,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "KEY METRICS / RESULTS"),
                new LayoutSlot(
                    Id: "title",
                    PercentRect: new Rect2D(0.06, 0.14, 0.88, 0.08),
                    FontFamily: Display,
                    FontSizeNorm: 0.045f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.01f,
                    IsCaps: false,
                    DefaultText: "strip title"),
                new LayoutSlot(
                    Id: "k1_number",
                    PercentRect: new Rect2D(0.06, 0.34, 0.27, 0.24),
                    FontFamily: Display,
                    FontSizeNorm: 0.140f,
                    FontWeight: 700,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.020f,
                    IsCaps: false,
                    DefaultText: "metric 1 number"),
                new LayoutSlot(
                    Id: "k1_label",
                    PercentRect: new Rect2D(0.06, 0.60, 0.27, 0.04),
                    FontFamily: Mono,
                    FontSizeNorm: 0.013f,
                    FontWeight: 510,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "metric 1 label"),
                new LayoutSlot(
                    Id: "k1_note",
                    PercentRect: new Rect2D(0.06, 0.66, 0.27, 0.08),
                    FontFamily: Body,
                    FontSizeNorm: 0.014f,
                    FontWeight: 400,
                    Color: PaletteRole.Muted,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "metric 1 context"),
                new LayoutSlot(
                    Id: "k2_number",
                    PercentRect: new Rect2D(0.365, 0.34, 0.27, 0.24),
                    FontFamily: Display,
                    FontSizeNorm: 0.140f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.020f,
                    IsCaps: false,
                    DefaultText: "metric 2 number"),
                new LayoutSlot(
                    Id: "k2_label",
                    PercentRect: new Rect2D(0.365, 0.60, 0.27, 0.04),
                    FontFamily: Mono,
                    FontSizeNorm: 0.013f,
                    FontWeight: 510,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "metric 2 label"),
                new LayoutSlot(
                    Id: "k2_note",
                    PercentRect: new Rect2D(0.365, 0.66, 0.27, 0.08),
                    FontFamily: Body,
                    FontSizeNorm: 0.014f,
                    FontWeight: 400,
                    Color: PaletteRole.Muted,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "metric 2 context"),
                new LayoutSlot(
                    Id: "k3_number",
                    PercentRect: new Rect2D(0.670, 0.34, 0.27, 0.24),
                    FontFamily: Display,
                    FontSizeNorm: 0.140f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.020f,
                    IsCaps: false,
                    DefaultText: "metric 3 number"),
                new LayoutSlot(
                    Id: "k3_label",
                    PercentRect: new Rect2D(0.670, 0.60, 0.27, 0.04),
                    FontFamily: Mono,
                    FontSizeNorm: 0.013f,
                    FontWeight: 510,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "metric 3 label"),
                new LayoutSlot(
                    Id: "k3_note",
                    PercentRect: new Rect2D(0.670, 0.66, 0.27, 0.08),
                    FontFamily: Body,
                    FontSizeNorm: 0.014f,
                    FontWeight: 400,
                    Color: PaletteRole.Muted,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "metric 3 context"),
                new LayoutSlot(
                    Id: "source",
                    PercentRect: new Rect2D(0.06, 0.92, 0.88, 0.025),
                    FontFamily: Body,
                    FontSizeNorm: 0.011f,
                    FontWeight: 400,
                    Color: PaletteRole.Muted,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "DATA SOURCE · PERIOD")),
            Category: LayoutCategory.Data);
    }

    // (5) R05 Section Divider — large roman numeral, section title, one-line lead.
    private static LayoutPreset R05_SectionDivider()
    {
        // Three slots only. The numeral spans y 0.18–0.38 with width 0.40, the title 0.42–0.62
        // across 0.88, and the lead 0.72–0.79 in Muted rather than Foreground. The numeral
        // defaults to the literal II and is styled like the R02 numerals but larger (0.130f
        // against 0.060f). The title uses 0.085f with -0.020f spacing, the same pair R07's title
        // uses.
        return new LayoutPreset(
            Id: "R05_SectionDivider",
            Name: "R05 Section Divider",
            Brief: "Sparse section break: roman numeral + section title + one-line lead. Use between report acts.",
            Slots: System.Collections.Immutable.ImmutableArray.Create(
                new LayoutSlot(
                    Id: "numeral",
                    PercentRect: new Rect2D(0.06, 0.18, 0.40, 0.20),
                    FontFamily: Display,
                    FontSizeNorm: 0.130f,
                    FontWeight: 700,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.020f,
                    IsCaps: false,
                    DefaultText: "II"),
                new LayoutSlot(
                    Id: "title",
                    PercentRect: new Rect2D(0.06, 0.42, 0.88, 0.20),
                    FontFamily: Display,
                    FontSizeNorm: 0.085f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.020f,
                    IsCaps: false,
                    DefaultText: "section title, 2-5 words"),
                new LayoutSlot(
                    Id: "lead",
                    PercentRect: new Rect2D(0.06, 0.72, 0.78, 0.07),
                    FontFamily: Body,
                    FontSizeNorm: 0.018f,
                    FontWeight: 400,
                    Color: PaletteRole.Muted,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "one supporting sentence")),
            Category: LayoutCategory.Divider);
    }

    // (6) R06 Big Quote — left-aligned quote in display slab serif,
    //     attribution and context stamp below.
    private static LayoutPreset R06_BigQuote()
    {
        // Every slot starts at x 0.10 instead of the 0.06 used elsewhere. The quote spans
        // 0.10–0.90 (width 0.80), and the attribution and context span 0.10–0.80. Vertically:
        // quote 0.22–0.67, attribution 0.74–0.78, context 0.82–0.85. The attribution is the only
        // Accent slot in the file that is neither caps nor numeric, with 0 spacing. The context
        // line is Mono caps with 0.08f spacing.
        return new LayoutPreset(
            Id: "R06_BigQuote",
            Name: "R06 Big Quote",
            Brief: "Centerpiece quote in slab serif, with attribution stamp. Annual-letter mood.",
            Slots: System.Collections.Immutable.ImmutableArray.Create(
                new LayoutSlot(
                    Id: "quote",
                    PercentRect: new Rect2D(0.10, 0.22, 0.80, 0.45),
                    FontFamily: Display,
                    FontSizeNorm: 0.065f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.015f,
                    IsCaps: false,
                    DefaultText: "quote text, 6-22 words"),
                new LayoutSlot(
                    Id: "attribution",
                    PercentRect: new Rect2D(0.10, 0.74, 0.70, 0.04),
                    FontFamily: Body,
                    FontSizeNorm: 0.016f,
                    FontWeight: 510,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "— Author Name, Role"),
                new LayoutSlot(
                    Id: "context",
                    PercentRect: new Rect2D(0.10, 0.82, 0.70, 0.03),
                    FontFamily: Mono,
                    FontSizeNorm: 0.012f,
                    FontWeight: 400,
                    Color: PaletteRole.Muted,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "venue / date / publication")),
            Category: LayoutCategory.Quote);
    }

    // (7) R07 Closing — period kicker + slab title + lead paragraph + contact stamp.
    private static LayoutPreset R07_Closing()
    {
        // The period slot copies R01's period exactly in rectangle, font, size, weight, color,
        // spacing and caps; only DefaultText differs, so the kicker sits in the same place on
        // cover and closing slides. The contact slot shares R01's stamp rectangle and style but
        // uses Mono instead of Body. The title uses R05's 0.085f size and -0.020f spacing at y
        // 0.36–0.56, and the lead sits at 0.60–0.68. No two slots overlap.
        return new LayoutPreset(
            Id: "R07_Closing",
            Name: "R07 Closing",
            Brief: "Final slide: thanks / next-steps line, contact stamp. Premium pacing.",
            Slots: System.Collections.Immutable.ImmutableArray.Create(
                new LayoutSlot(
                    Id: "period",
                    PercentRect: new Rect2D(0.06, 0.10, 0.50, 0.025),
                    FontFamily: Body,
                    FontSizeNorm: 0.012f,
                    FontWeight: 510,
                    Color: PaletteRole.Accent,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "period / edition stamp"),
                new LayoutSlot(
                    Id: "title",
                    PercentRect: new Rect2D(0.06, 0.36, 0.88, 0.20),
                    FontFamily: Display,
                    FontSizeNorm: 0.085f,
                    FontWeight: 700,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: -0.020f,
                    IsCaps: false,
                    DefaultText: "closing line, 2-5 words"),
                new LayoutSlot(
                    Id: "lead",
                    PercentRect: new Rect2D(0.06, 0.60, 0.78, 0.08),
                    FontFamily: Body,
                    FontSizeNorm: 0.018f,
                    FontWeight: 400,
                    Color: PaletteRole.Foreground,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0f,
                    IsCaps: false,
                    DefaultText: "supporting sentence"),
                new LayoutSlot(
                    Id: "contact",
                    PercentRect: new Rect2D(0.06, 0.92, 0.88, 0.025),
                    FontFamily: Mono,
                    FontSizeNorm: 0.011f,
                    FontWeight: 510,
                    Color: PaletteRole.Muted,
                    Align: SlotAlign.Left,
                    LetterSpacingNorm: 0.08f,
                    IsCaps: true,
                    DefaultText: "CONTACT · TEAM · DATE")),
            Category: LayoutCategory.Closing);
    }
}
