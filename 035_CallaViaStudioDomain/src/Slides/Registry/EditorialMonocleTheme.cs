// Editorial Monocle E-Ink theme.
// Magazine-printed aesthetic for storytelling / narrative / editorial decks.
// 3 palettes, 7 layouts.

namespace CallaVia.Studio.Domain.Slides.Registry;

using System.Collections.Immutable;

/// <summary>
/// Builds the description of a print-styled slide theme as one immutable SlideTheme: id, name and
/// intended-use text, three colour palettes, seven slide layouts, a list of style rules to avoid,
/// entrance-animation settings and tags. Build is the only public entry point. It calls the private
/// builders for palettes, layouts and anti-patterns and passes their arrays to the SlideTheme
/// constructor. Each layout builder returns a LayoutPreset whose slots pair a bounding box with
/// font, weight, palette role, alignment, letter spacing and a hint describing the expected text.
/// No state is kept between calls, so every Build call constructs fresh objects from the same
/// literal values.
/// </summary>
internal static class EditorialMonocleTheme
{
    // Each string literal appears 7+ times across layouts. Extract local constants
    // so a future font upgrade or fallback swap touches one place instead of seven.
    private const string Display = "Playfair Display";
    /// <summary>
    /// Sans family used for kickers, labels, leads, body copy, captions, signatures and both image
    /// slots.
    /// </summary>
    private const string Body = "Inter";

    /// <summary>
    /// Assembles the theme in one pass. Callers see the palettes and layouts in exactly the order
    /// written in BuildPalettes and BuildLayouts, because the arrays are passed through unchanged.
    /// </summary>
    public static SlideTheme Build()
    {
        // The id and the display name are separate values, so the name can be reworded without
        // touching the id. The id uses the same lower-case hyphenated form as the palette ids.
        const string id = "editorial-monocle";
        const string name = "Editorial Monocle E-Ink";
        // Free-text guidance only; nothing in this class reads or checks it.
        const string intended = "Narrative, storytelling, personal voice. Ink-on-paper printing feel. NOT tech, NOT corporate dashboard.";

        // Both helpers return ImmutableArray values, so the theme cannot have palettes or layouts
        // added or removed after construction.
        ImmutableArray<Palette> palettes = BuildPalettes();
        ImmutableArray<LayoutPreset> layouts = BuildLayouts();

        // Tags are the one argument passed positionally to the SlideTheme constructor below.
        ImmutableArray<string> tags = ImmutableArray.Create(
            "narrative",
            "storytelling",
            "editorial",
            "magazine",
            "ink-on-paper");

        // Named arguments are followed by the positional tags argument. C# accepts this only while
        // every named argument sits in its own declared position, so reordering the named
        // arguments here breaks compilation unless tags is named too.
        return new SlideTheme(
            Id: id,
            Name: name,
            IntendedFor: intended,
            Palettes: palettes,
            Layouts: layouts,
            AntiPatterns: BuildAntiPatterns(),
            EntranceAnimation: "fade.in",
            AnimationIntervalMs: 100,
            AnimationDurationMs: 450,
            tags);
    }

    /// <summary>
    /// Rules stored as plain sentences; nothing here enforces them, but the values in this class
    /// keep several of them. Every Display slot uses weight 400, never bold. Every Uppercase slot
    /// uses 0.12em letter spacing, above the 0.06em floor. The Monocle Ink palette uses exactly the
    /// ink and paper hex values named here for its Foreground and Background. Any slot or palette
    /// edit should be checked against this list.
    /// </summary>
    private static ImmutableArray<string> BuildAntiPatterns() =>
        ImmutableArray.Create(
            "no gradients of any kind",
            "no drop-shadows or box-shadows",
            "no rounded corners on dividers/cards",
            "no SVG icon libraries (Heroicons / Feather / Lucide) — use a single hairline or none",
            "no emoji as feature bullets or icons",
            "no AI-default indigo (#6366f1 family) anywhere",
            "no lorem ipsum, no placeholder text, no fabricated metrics (10x faster, 99.99%)",
            "no sans-serif display headlines — serif (Playfair Display) only",
            "no bold display weight — light/regular for editorial gravitas",
            "no pure #000 / #fff — use ink #0a0a0b and paper #f1efea instead",
            "ALL CAPS text MUST have letter-spacing >= 0.06em (kicker convention 0.12em)");

    /// <summary>
    /// Three palettes with one shape. Background, surface, foreground, muted, border and accent
    /// differ per palette, while Success, Warning and Error carry the same three hex values in all
    /// of them. Status colours therefore look identical whichever palette is chosen. Slots refer to
    /// colours only through PaletteRole, so any palette can be paired with any layout without
    /// changing a slot.
    /// </summary>
    private static ImmutableArray<Palette> BuildPalettes() =>
        ImmutableArray.Create(
            new Palette(
                Id: "monocle-ink",
                Name: "Monocle Ink",
                BestFor: "default / general business / opinion piece",
                Background: ColorRgba.FromHex("#f1efea"),
                Surface: ColorRgba.FromHex("#e8e5de"),
                Foreground: ColorRgba.FromHex("#0a0a0b"),
                Muted: ColorRgba.FromHex("#5a5a5e"),
                Border: ColorRgba.FromHex("#18181a"),
                Accent: ColorRgba.FromHex("#b8341c"),
                Success: ColorRgba.FromHex("#2f5a3d"),
                Warning: ColorRgba.FromHex("#a36a1c"),
                Error: ColorRgba.FromHex("#8b1f1f")),
            new Palette(
                Id: "indigo-porcelain",
                Name: "Indigo Porcelain",
                BestFor: "research / science / thoughtful tech",
                Background: ColorRgba.FromHex("#f1f3f5"),
                Surface: ColorRgba.FromHex("#e6eaef"),
                Foreground: ColorRgba.FromHex("#0a1f3d"),
                Muted: ColorRgba.FromHex("#4a5a72"),
                Border: ColorRgba.FromHex("#1a3055"),
                Accent: ColorRgba.FromHex("#c44a1f"),
                Success: ColorRgba.FromHex("#2f5a3d"),
                Warning: ColorRgba.FromHex("#a36a1c"),
                Error: ColorRgba.FromHex("#8b1f1f")),
            new Palette(
                Id: "forest-ink",
                Name: "Forest Ink",
                BestFor: "sustainability / nature / slow craft",
                Background: ColorRgba.FromHex("#eef0ea"),
                Surface: ColorRgba.FromHex("#e2e6dd"),
                Foreground: ColorRgba.FromHex("#1a2e1f"),
                Muted: ColorRgba.FromHex("#4c5a4e"),
                Border: ColorRgba.FromHex("#2a4032"),
                Accent: ColorRgba.FromHex("#8b6f1c"),
                Success: ColorRgba.FromHex("#2f5a3d"),
                Warning: ColorRgba.FromHex("#a36a1c"),
                Error: ColorRgba.FromHex("#8b1f1f")));

    /// <summary>
    /// Fixed order, L01 through L07. Each helper builds a new LayoutPreset on every call, and all
    /// seven set Category to LayoutCategory.Content, including the cover and the act divider.
    /// </summary>
    private static ImmutableArray<LayoutPreset> BuildLayouts() =>
        ImmutableArray.Create(
            L01_HeroCover(),
            L02_ActDivider(),
            L03_BigNumbersGrid(),
            L04_QuoteImage(),
            L05_Pipeline(),
            L06_BigQuote(),
            L07_MixedMedia());

    /// <summary>
    /// Cover stacks five left-aligned slots down the slide, sharing a 0.06 left edge. The headline
    /// box runs from 0.06 with width 0.88 to 0.94, leaving a matching 0.06 margin on the right.
    /// Vertically, the kicker sits at 0.08, the headline spans 0.32 to 0.64, the subtitle spans
    /// 0.69 to 0.73, the lead spans 0.76 to 0.86 and the folio spans 0.93 to 0.95, so no two boxes
    /// overlap. The kicker and folio are the uppercase rows and use weight 510, which falls between
    /// the regular 400 and the 600 used elsewhere.
    /// </summary>
    private static LayoutPreset L01_HeroCover() =>
        new(
            Id: "L01_HeroCover",
            Name: "L01 Hero Cover",
            IntendedUse: "Magazine-style cover: small kicker top-left, large serif headline mid-screen, subtitle + lead, metadata row at bottom.",
            Slots: ImmutableArray.Create(
                new LayoutSlot(
                    Name: "kicker",
                    BoundingBox: new Rect2D(0.06, 0.08, 0.4, 0.025),
                    FontFamily: Body, FontSizeRatio: 0.012f, FontWeight: 510, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0.12f,
                    Uppercase: true, HintText: "issue or section label, 2-4 words max, e.g. ISSUE №07 — PRODUCTS"),
                new LayoutSlot(
                    Name: "headline",
                    BoundingBox: new Rect2D(0.06, 0.32, 0.88, 0.32),
                    FontFamily: Display, FontSizeRatio: 0.085f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.015f,
                    Uppercase: false, HintText: "the cover headline, 4-9 words, present tense, no period at end"),
                new LayoutSlot(
                    Name: "subtitle",
                    BoundingBox: new Rect2D(0.06, 0.69, 0.78, 0.04),
                    FontFamily: Display, FontSizeRatio: 0.022f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "subtitle: one sentence, 8-14 words"),
                new LayoutSlot(
                    Name: "lead",
                    BoundingBox: new Rect2D(0.06, 0.76, 0.62, 0.1),
                    FontFamily: Body, FontSizeRatio: 0.014f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "lead paragraph, 2-3 sentences, 25-45 words"),
                new LayoutSlot(
                    Name: "folio",
                    BoundingBox: new Rect2D(0.06, 0.93, 0.88, 0.02),
                    FontFamily: Body, FontSizeRatio: 0.010f, FontWeight: 510, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0.12f,
                    Uppercase: true, HintText: "metadata row: AUTHOR · DATE · 01/12")),
            Category: LayoutCategory.Content);

    /// <summary>
    /// Act divider uses three slots. The headline has FontSizeRatio 0.17, the largest in this
    /// theme; the next largest is 0.13 on the big-number cells. That keeps the hint's "biggest type
    /// in the deck" claim true as long as no other slot is raised above 0.17. The quote is muted
    /// serif at regular weight, matching its "italic-feel without italic" hint, since no slot here
    /// sets italics.
    /// </summary>
    private static LayoutPreset L02_ActDivider() =>
        new(
            Id: "L02_ActDivider",
            Name: "L02 Act Divider",
            IntendedUse: "Chapter break between acts: kicker number + giant serif headline + one-line quote underneath. Use sparingly (1-2 per deck).",
            Slots: ImmutableArray.Create(
                new LayoutSlot(
                    Name: "kicker",
                    BoundingBox: new Rect2D(0.06, 0.1, 0.4, 0.025),
                    FontFamily: Body, FontSizeRatio: 0.012f, FontWeight: 510, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0.12f,
                    Uppercase: true, HintText: "ACT II / PART 2 / CHAPTER 04 — pick one consistent scheme per deck"),
                new LayoutSlot(
                    Name: "headline",
                    BoundingBox: new Rect2D(0.06, 0.3, 0.88, 0.4),
                    FontFamily: Display, FontSizeRatio: 0.17f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.02f,
                    Uppercase: false, HintText: "1-4 words, biggest type in the deck. Acts as a hard reset between sections."),
                new LayoutSlot(
                    Name: "quote",
                    BoundingBox: new Rect2D(0.06, 0.78, 0.78, 0.07),
                    FontFamily: Display, FontSizeRatio: 0.018f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "one supporting sentence, italic-feel without italic")),
            Category: LayoutCategory.Content);

    /// <summary>
    /// Three identical columns of label, number and annotation, differing only in x. Each column is
    /// 0.27 wide and starts at 0.06, 0.365 and 0.670. Their right edges fall at 0.33, 0.635 and
    /// 0.94, giving two 0.035 gutters and the usual 0.06 outer margins. Vertically, the label spans
    /// 0.20 to 0.23, the number 0.27 to 0.47 and the annotation 0.50 to 0.60. Changing one column's
    /// width means shifting the other two x values to keep the gutters equal.
    /// </summary>
    private static LayoutPreset L03_BigNumbersGrid() =>
        new(
            Id: "L03_BigNumbersGrid",
            Name: "L03 Big Numbers Grid",
            IntendedUse: "Three KPI cells across the slide: label / big number / annotation per cell. Use ONLY for real user data — no fabricated metrics.",
            Slots: ImmutableArray.Create(
                new LayoutSlot(
                    Name: "cell1_label",
                    BoundingBox: new Rect2D(0.06, 0.2, 0.27, 0.03),
                    FontFamily: Body, FontSizeRatio: 0.012f, FontWeight: 510, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0.12f, Uppercase: true,
                    HintText: "label, 1-3 words"),
                new LayoutSlot(
                    Name: "cell1_number",
                    BoundingBox: new Rect2D(0.06, 0.27, 0.27, 0.2),
                    FontFamily: Display, FontSizeRatio: 0.13f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.02f, Uppercase: false,
                    HintText: "the number, no units inline (units go to annotation)"),
                new LayoutSlot(
                    Name: "cell1_annotation",
                    BoundingBox: new Rect2D(0.06, 0.5, 0.27, 0.1),
                    FontFamily: Body, FontSizeRatio: 0.013f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "context: unit + period, 4-8 words"),
                new LayoutSlot(
                    Name: "cell2_label",
                    BoundingBox: new Rect2D(0.365, 0.2, 0.27, 0.03),
                    FontFamily: Body, FontSizeRatio: 0.012f, FontWeight: 510, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0.12f, Uppercase: true,
                    HintText: "label, 1-3 words"),
                new LayoutSlot(
                    Name: "cell2_number",
                    BoundingBox: new Rect2D(0.365, 0.27, 0.27, 0.2),
                    FontFamily: Display, FontSizeRatio: 0.13f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.02f, Uppercase: false,
                    HintText: "the number"),
                new LayoutSlot(
                    Name: "cell2_annotation",
                    BoundingBox: new Rect2D(0.365, 0.5, 0.27, 0.1),
                    FontFamily: Body, FontSizeRatio: 0.013f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "context, 4-8 words"),
                new LayoutSlot(
                    Name: "cell3_label",
                    BoundingBox: new Rect2D(0.670, 0.2, 0.27, 0.03),
                    FontFamily: Body, FontSizeRatio: 0.012f, FontWeight: 510, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0.12f, Uppercase: true,
                    HintText: "label, 1-3 words"),
                new LayoutSlot(
                    Name: "cell3_number",
                    BoundingBox: new Rect2D(0.670, 0.27, 0.27, 0.2),
                    FontFamily: Display, FontSizeRatio: 0.13f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.02f, Uppercase: false,
                    HintText: "the number"),
                new LayoutSlot(
                    Name: "cell3_annotation",
                    BoundingBox: new Rect2D(0.670, 0.5, 0.27, 0.1),
                    FontFamily: Body, FontSizeRatio: 0.013f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "context, 4-8 words")),
            Category: LayoutCategory.Content);

    /// <summary>
    /// Two equal 0.42-wide columns. Text runs from 0.06 to 0.48 and the image from 0.52 to 0.94,
    /// leaving a 0.04 gap. The text slots stack kicker, headline (0.20 to 0.38), body (0.42 to
    /// 0.77) and callout (0.80 to 0.86). The callout is the only slot in this class with weight 600
    /// and the Accent role. The image slot is defined like a text slot, centred and muted, so it
    /// carries a font and hint text even though it stands for a picture.
    /// </summary>
    private static LayoutPreset L04_QuoteImage() =>
        new(
            Id: "L04_QuoteImage",
            Name: "L04 Quote + Image",
            IntendedUse: "Two-column: text on the left (kicker, headline, body, accent callout), image-placeholder on the right at 16:10.",
            Slots: ImmutableArray.Create(
                new LayoutSlot(
                    Name: "kicker",
                    BoundingBox: new Rect2D(0.06, 0.12, 0.42, 0.025),
                    FontFamily: Body, FontSizeRatio: 0.012f, FontWeight: 510, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0.12f, Uppercase: true,
                    HintText: "section label"),
                new LayoutSlot(
                    Name: "headline",
                    BoundingBox: new Rect2D(0.06, 0.20, 0.42, 0.18),
                    FontFamily: Display, FontSizeRatio: 0.045f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.01f,
                    Uppercase: false, HintText: "headline, 4-8 words"),
                new LayoutSlot(
                    Name: "body",
                    BoundingBox: new Rect2D(0.06, 0.42, 0.42, 0.35),
                    FontFamily: Body, FontSizeRatio: 0.014f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "body text, 3-5 sentences"),
                new LayoutSlot(
                    Name: "callout",
                    BoundingBox: new Rect2D(0.06, 0.80, 0.42, 0.06),
                    FontFamily: Body, FontSizeRatio: 0.014f, FontWeight: 600, Tint: PaletteRole.Accent, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "single accent line, 6-10 words"),
                new LayoutSlot(
                    Name: "image_slot",
                    BoundingBox: new Rect2D(0.52, 0.12, 0.42, 0.66),
                    FontFamily: Body, FontSizeRatio: 0.014f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Center, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "image-placeholder 16:10 — fill with real photo; AI must not invent a URL")),
            Category: LayoutCategory.Content);

    /// <summary>
    /// Full-width title on top, then three step columns using the same x positions and 0.27 width
    /// as the big-numbers grid. Each column's number, title and body boxes span 0.32 to 0.36, 0.40
    /// to 0.50 and 0.55 to 0.85. The step numbers are the only uppercase slots tinted with Accent
    /// rather than Muted.
    /// </summary>
    private static LayoutPreset L05_Pipeline() =>
        new(
            Id: "L05_Pipeline",
            Name: "L05 Pipeline",
            IntendedUse: "Three horizontal numbered steps. Each step: №X (kicker), title (display), description (body).",
            Slots: ImmutableArray.Create(
                new LayoutSlot(
                    Name: "title",
                    BoundingBox: new Rect2D(0.06, 0.12, 0.88, 0.06),
                    FontFamily: Display, FontSizeRatio: 0.030f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.01f,
                    Uppercase: false, HintText: "title for the whole pipeline, 3-6 words"),
                new LayoutSlot(
                    Name: "step1_num",
                    BoundingBox: new Rect2D(0.06, 0.32, 0.27, 0.04),
                    FontFamily: Body, FontSizeRatio: 0.014f, FontWeight: 510, Tint: PaletteRole.Accent, Align: SlotAlign.Left, LetterSpacingEm: 0.12f, Uppercase: true,
                    HintText: "№01"),
                new LayoutSlot(
                    Name: "step1_title",
                    BoundingBox: new Rect2D(0.06, 0.40, 0.27, 0.10),
                    FontFamily: Display, FontSizeRatio: 0.025f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.01f,
                    Uppercase: false, HintText: "step 1 title, 2-4 words"),
                new LayoutSlot(
                    Name: "step1_body",
                    BoundingBox: new Rect2D(0.06, 0.55, 0.27, 0.30),
                    FontFamily: Body, FontSizeRatio: 0.013f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "step 1 description, 2-3 sentences"),
                new LayoutSlot(
                    Name: "step2_num",
                    BoundingBox: new Rect2D(0.365, 0.32, 0.27, 0.04),
                    FontFamily: Body, FontSizeRatio: 0.014f, FontWeight: 510, Tint: PaletteRole.Accent, Align: SlotAlign.Left, LetterSpacingEm: 0.12f, Uppercase: true,
                    HintText: "№02"),
                new LayoutSlot(
                    Name: "step2_title",
                    BoundingBox: new Rect2D(0.365, 0.40, 0.27, 0.10),
                    FontFamily: Display, FontSizeRatio: 0.025f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.01f,
                    Uppercase: false, HintText: "step 2 title"),
                new LayoutSlot(
                    Name: "step2_body",
                    BoundingBox: new Rect2D(0.365, 0.55, 0.27, 0.30),
                    FontFamily: Body, FontSizeRatio: 0.013f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "step 2 description"),
                new LayoutSlot(
                    Name: "step3_num",
                    BoundingBox: new Rect2D(0.670, 0.32, 0.27, 0.04),
                    FontFamily: Body, FontSizeRatio: 0.014f, FontWeight: 510, Tint: PaletteRole.Accent, Align: SlotAlign.Left, LetterSpacingEm: 0.12f, Uppercase: true,
                    HintText: "№03"),
                new LayoutSlot(
                    Name: "step3_title",
                    BoundingBox: new Rect2D(0.670, 0.40, 0.27, 0.10),
                    FontFamily: Display, FontSizeRatio: 0.025f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.01f,
                    Uppercase: false, HintText: "step 3 title"),
                new LayoutSlot(
                    Name: "step3_body",
                    BoundingBox: new Rect2D(0.670, 0.55, 0.27, 0.30),
                    FontFamily: Body, FontSizeRatio: 0.013f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "step 3 description")),
            Category: LayoutCategory.Content);

    /// <summary>
    /// The quote block is inset further than other layouts, starting at 0.10 with width 0.80 and
    /// ending at 0.90. The translation, signature and date share that 0.10 left edge. The signature
    /// uses weight 510 in Foreground without uppercase, while the date below it is the uppercase,
    /// letter-spaced muted line. The translation slot is always present in the preset; its hint
    /// marks it as optional content rather than an optional slot.
    /// </summary>
    private static LayoutPreset L06_BigQuote() =>
        new(
            Id: "L06_BigQuote",
            Name: "L06 Big Quote",
            IntendedUse: "Centerpiece quote: large serif quote + (optional) translation + author signature + date.",
            Slots: ImmutableArray.Create(
                new LayoutSlot(
                    Name: "quote",
                    BoundingBox: new Rect2D(0.10, 0.20, 0.80, 0.40),
                    FontFamily: Display, FontSizeRatio: 0.058f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.015f,
                    Uppercase: false, HintText: "the quote with curly quotes, 8-22 words"),
                new LayoutSlot(
                    Name: "translation",
                    BoundingBox: new Rect2D(0.10, 0.65, 0.80, 0.08),
                    FontFamily: Body, FontSizeRatio: 0.018f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "optional translation if quote is foreign"),
                new LayoutSlot(
                    Name: "signature",
                    BoundingBox: new Rect2D(0.10, 0.78, 0.50, 0.04),
                    FontFamily: Body, FontSizeRatio: 0.014f, FontWeight: 510, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "— Author Name"),
                new LayoutSlot(
                    Name: "date",
                    BoundingBox: new Rect2D(0.10, 0.84, 0.50, 0.03),
                    FontFamily: Body, FontSizeRatio: 0.012f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0.12f, Uppercase: true,
                    HintText: "year or full date, e.g. 1923 or MAR 14 · 1923")),
            Category: LayoutCategory.Content);

    /// <summary>
    /// Text column starts at 0.06 and is 0.55 wide, ending at 0.61. The image slot starts at 0.66
    /// and is 0.28 wide, ending at 0.94, so the two are separated by 0.05. The image box is 0.78
    /// tall (0.10 to 0.88), making it the tallest slot in this class. Like the L04 image slot, it
    /// is declared with text properties and centred, muted styling.
    /// </summary>
    private static LayoutPreset L07_MixedMedia() =>
        new(
            Id: "L07_MixedMedia",
            Name: "L07 Mixed Media",
            IntendedUse: "Text block on the left (~58%), vertical 3:4 image-placeholder on the right (~38%). Magazine 8:4 ratio.",
            Slots: ImmutableArray.Create(
                new LayoutSlot(
                    Name: "kicker",
                    BoundingBox: new Rect2D(0.06, 0.10, 0.55, 0.025),
                    FontFamily: Body, FontSizeRatio: 0.012f, FontWeight: 510, Tint: PaletteRole.Muted, Align: SlotAlign.Left, LetterSpacingEm: 0.12f, Uppercase: true,
                    HintText: "section label"),
                new LayoutSlot(
                    Name: "headline",
                    BoundingBox: new Rect2D(0.06, 0.18, 0.55, 0.14),
                    FontFamily: Display, FontSizeRatio: 0.038f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: -0.01f,
                    Uppercase: false, HintText: "headline, 4-8 words"),
                new LayoutSlot(
                    Name: "body",
                    BoundingBox: new Rect2D(0.06, 0.36, 0.55, 0.50),
                    FontFamily: Body, FontSizeRatio: 0.014f, FontWeight: 400, Tint: PaletteRole.Foreground, Align: SlotAlign.Left, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "long-form body, 5-10 sentences"),
                new LayoutSlot(
                    Name: "image_slot",
                    BoundingBox: new Rect2D(0.66, 0.10, 0.28, 0.78),
                    FontFamily: Body, FontSizeRatio: 0.014f, FontWeight: 400, Tint: PaletteRole.Muted, Align: SlotAlign.Center, LetterSpacingEm: 0f, Uppercase: false,
                    HintText: "vertical 3:4 image-placeholder")),
            Category: LayoutCategory.Content);

}
