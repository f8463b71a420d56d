/*
 * Builds the fixed definition of one slide theme: an id, a display name, usage heuristics, two
 * colour palettes, seven layout presets, plain-text styling rules, zoom defaults and a list of
 * hint words. Build is the only public entry point. It calls BuildPalettes and BuildLayouts, each
 * of which returns an ImmutableArray, and hands the results to the SlideTheme constructor. No
 * state is kept between calls, so each call makes fresh palette, layout and slot objects with the
 * same values. Every slot takes its font from the two shared family constants, so changing one of
 * them restyles every slot that uses it.
 */
namespace CallaVia.Studio.Domain.Slides.Registry;

/// <summary>
/// Source of truth for the "keynote-clean" theme — Apple-Keynote / modern-product
/// aesthetic on SF Pro / Inter.
/// </summary>
internal static class KeynoteCleanTheme
{
    /// <summary>
    /// Family for the large type: headlines, titles, cell icon glyphs, the quote, the thanks line
    /// and the big number.
    /// </summary>
    private const string Display = "SF Pro Display";
    /// <summary>
    /// Family for the small type: kickers, body text, subtitles, signatures, units, sources,
    /// contact lines and the image slot placeholder.
    /// </summary>
    private const string Body = "Inter";

    /// <summary>
    /// The first five arguments to SlideTheme are positional, so id, name, heuristics, palettes and
    /// layouts must stay in the order of its parameters. The rest are named and can move freely.
    /// Nothing is validated here; every value passes straight through.
    /// </summary>
    public static SlideTheme Build()
    {
        // This id is stored in the theme as is. The palette ids below reuse its "keynote-" prefix,
        // but only by hand, since nothing in the code derives one from the other.
        const string id = "keynote-clean";
        const string name = "Keynote Clean";
        // Free prose that the theme carries unchanged; no code here parses it.
        const string heuristics = "Product / marketing / launch. One dominant idea per slide. Massive negative space. Single accent at most.";

        // Both arrays are built before the constructor call. Their order is kept: the light
        // palette comes before the dark one, and layouts run K01 to K07.
        var palettes = BuildPalettes();
        var layouts  = BuildLayouts();

        // The ForbiddenTokens strings name layouts by code (K01, K04, K05) and quote hex colours
        // that equal the light palette's Foreground and Background. Nothing links these strings to
        // the presets or palettes, so renaming a layout id or changing those colours means editing
        // the text here by hand. The zoom frame counts and the WidthHints words are passed through
        // without being used in this class.
        return new SlideTheme(
            id, name, heuristics, palettes, layouts,
            ForbiddenTokens:
            [
                "no more than ONE accent colour visible per slide",
                "no decorative gradients, no shadows on text, no glow",
                "no rounded corners > 8 px — keep cards sharp",
                "no AI-default indigo (#6366f1 family); accent is brand blue / brand graphite only",
                "no more than 5 words per headline on K01/K04/K05",
                "no lorem ipsum, no fabricated metrics, no emoji as feature icons",
                "no centered body text — left-align except K04 Big Quote and K05 Big Number",
                "no >3 visible font sizes per slide",
                "no pure black on pure white — use ink #0d0d0f and paper #fbfbfd",
            ],
            DefaultZoomInPrompt: "zoom.in",
            DefaultZoomInFrames: 120,
            DefaultZoomOutFrames: 550,
            WidthHints: ["product", "marketing", "launch", "apple-style", "minimal", "keynote"]);
    }

    /// <summary>
    /// Each palette sets all ten colour roles from hex strings through ColorRgba.FromHex. The two
    /// palettes mirror each other: "#0d0d0f" is the light Foreground and also the dark Background.
    /// The layout slots in this class refer only to the Foreground, Muted and Accent roles.
    /// Surface, Border, Success, Warning and Error are set so the theme is complete, but none of
    /// the presets here selects them.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<Palette> BuildPalettes()
    {
        // K1 — light Apple "What's New" — Apple system colors + brand blue.
        var light = new Palette(
            Id:        "keynote-light",
            Name:      "Keynote Light",
            MoodCue:   "default product page / executive summary",
            Background: ColorRgba.FromHex("#fbfbfd"),
            Surface:    ColorRgba.FromHex("#f2f2f5"),
            Foreground: ColorRgba.FromHex("#0d0d0f"),
            Muted:      ColorRgba.FromHex("#6e6e73"),
            Border:    ColorRgba.FromHex("#d2d2d7"),
            Accent:    ColorRgba.FromHex("#0066cc"), // Apple Human Interface brand blue
            Success:   ColorRgba.FromHex("#1f7a3e"),
            Warning:   ColorRgba.FromHex("#c25f00"),
            Error:     ColorRgba.FromHex("#b8001f"));

        // K2 — dark "Apple Pro" — graphite palette + glow-blue accent.
        var dark = new Palette(
            Id:        "keynote-dark",
            Name:      "Keynote Dark",
            MoodCue:   "launch hero / dramatic reveal",
            Background: ColorRgba.FromHex("#0d0d0f"),
            Surface:    ColorRgba.FromHex("#1c1c1e"),
            Foreground: ColorRgba.FromHex("#f5f5f7"),
            Muted:      ColorRgba.FromHex("#86868b"),
            Border:    ColorRgba.FromHex("#3a3a3c"),
            Accent:    ColorRgba.FromHex("#5ac8fa"), // SF Pro glow blue, system #5AC8FA
            Success:   ColorRgba.FromHex("#34c759"),
            Warning:   ColorRgba.FromHex("#ff9f0a"),
            Error:     ColorRgba.FromHex("#ff453a"));

        // The two palettes are packed into a fixed-size immutable array, light first and dark
        // second, so callers cannot add, drop or reorder palettes.
        return System.Collections.Immutable.ImmutableArray.Create(light, dark);
    }

    private static System.Collections.Immutable.ImmutableArray<LayoutPreset> BuildLayouts()
    {
        // The array order is the order in which the presets appear in the theme. A new layout
        // needs both a factory method and an entry in this list; a factory that is not listed here
        // is never part of the theme.
        return System.Collections.Immutable.ImmutableArray.Create(
            K01_Cover(),
            K02_TitleBody(),
            K03_ThreeUpGrid(),
            K04_BigQuote(),
            K05_BigNumber(),
            K06_ImageRight(),
            K07_Thanks());
    }

    // K01 — Cover: single 5-word headline on negative space, small brand mark top-left, subtitle below.
    private static LayoutPreset K01_Cover() => new(
        LayoutId: "K01_Cover",
        Name: "K01 Cover",
        Purpose: "Product reveal cover: tiny brand kicker top-left, massive 5-word headline center.",
        Slots:
        [
            // Kicker — small uppercase letterspaced brand line at top-left
            new LayoutSlot("brand", new Rect2D(0.06, 0.10, 0.50, 0.025),
                FontFamily: Body, FontSize: 0.011f, FontWeight: 510,
                ColorRole: PaletteRole.Muted, Align: SlotAlign.Left,
                LetterSpacing: 0.1f, IsKicker: true,
                PlaceholderHint: "brand or product line, 1-3 words"),
            // Headline — the ONE word/phrase
            new LayoutSlot("headline", new Rect2D(0.06, 0.42, 0.88, 0.20),
                FontFamily: Display, FontSize: 0.100f, FontWeight: 600,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Left,
                LetterSpacing: -0.025f, PlaceholderHint: "the headline, MAX 5 WORDS"),
            // Subtitle — single short line under
            new LayoutSlot("kicker", new Rect2D(0.06, 0.70, 0.50, 0.040),
                FontFamily: Body, FontSize: 0.018f, FontWeight: 400,
                ColorRole: PaletteRole.Muted, Align: SlotAlign.Left,
                LetterSpacing: 0.0f, PlaceholderHint: "single subtitle line, 6-10 words"),
        ]);

    // K02 — Title + paragraph: classic workhorse with heavy negative space above title.
    private static LayoutPreset K02_TitleBody() => new(
        LayoutId: "K02_TitleBody",
        Name: "K02 Title + Body",
        Purpose: "Workhorse: title left-aligned, body 3-5 sentences left-aligned underneath. Negative space above title.",
        Slots:
        [
            new LayoutSlot("title", new Rect2D(0.06, 0.20, 0.88, 0.14),
                FontFamily: Display, FontSize: 0.055f, FontWeight: 600,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Left,
                LetterSpacing: -0.015f, PlaceholderHint: "title, 3-7 words"),
            new LayoutSlot("body", new Rect2D(0.06, 0.42, 0.70, 0.48),
                FontFamily: Body, FontSize: 0.018f, FontWeight: 400,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Left,
                LetterSpacing: 0.0f, PlaceholderHint: "body text, 3-5 sentences, left-aligned"),
        ]);

    // K03 — Three-up grid: 3 feature cells (icon, title, one-line body each).
    private static LayoutPreset K03_ThreeUpGrid() => new(
        LayoutId: "K03_ThreeUpGrid",
        Name: "K03 Three-Up Grid",
        Purpose: "Three feature cells across: per cell — icon-glyph slot (optional), title, one-sentence body.",
        Slots:
        [
            new LayoutSlot("title", new Rect2D(0.06, 0.10, 0.88, 0.08),
                FontFamily: Display, FontSize: 0.038f, FontWeight: 600,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Left,
                LetterSpacing: -0.01f, PlaceholderHint: "section title, 3-6 words"),
            new LayoutSlot("c1_icon", new Rect2D(0.06, 0.32, 0.27, 0.10),
                FontFamily: Display, FontSize: 0.045f, FontWeight: 600,
                ColorRole: PaletteRole.Accent, Align: SlotAlign.Left,
                LetterSpacing: -0.01f, PlaceholderHint: "ONE glyph or number, e.g. 01"),
            new LayoutSlot("c1_title", new Rect2D(0.06, 0.46, 0.27, 0.06),
                FontFamily: Display, FontSize: 0.024f, FontWeight: 600,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Left,
                LetterSpacing: -0.005f, PlaceholderHint: "cell 1 title, 1-3 words"),
            new LayoutSlot("c1_body", new Rect2D(0.06, 0.55, 0.27, 0.28),
                FontFamily: Body, FontSize: 0.015f, FontWeight: 400,
                ColorRole: PaletteRole.Muted, Align: SlotAlign.Left,
                LetterSpacing: 0.0f, PlaceholderHint: "cell 1 body, 1-2 sentences"),
            // Cell 2 — center column
            new LayoutSlot("c2_icon", new Rect2D(0.365, 0.32, 0.27, 0.10),
                FontFamily: Display, FontSize: 0.045f, FontWeight: 600,
                ColorRole: PaletteRole.Accent, Align: SlotAlign.Left,
                LetterSpacing: -0.01f, PlaceholderHint: "ONE glyph or number, e.g. 02"),
            new LayoutSlot("c2_title", new Rect2D(0.365, 0.46, 0.27, 0.06),
                FontFamily: Display, FontSize: 0.024f, FontWeight: 600,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Left,
                LetterSpacing: -0.005f, PlaceholderHint: "cell 2 title"),
            new LayoutSlot("c2_body", new Rect2D(0.365, 0.55, 0.27, 0.28),
                FontFamily: Body, FontSize: 0.015f, FontWeight: 400,
                ColorRole: PaletteRole.Muted, Align: SlotAlign.Left,
                LetterSpacing: 0.0f, PlaceholderHint: "cell 2 body"),
            // Cell 3 — right column
            new LayoutSlot("c3_icon", new Rect2D(0.670, 0.32, 0.27, 0.10),
                FontFamily: Display, FontSize: 0.045f, FontWeight: 600,
                ColorRole: PaletteRole.Accent, Align: SlotAlign.Left,
                LetterSpacing: -0.01f, PlaceholderHint: "ONE glyph or number, e.g. 03"),
            new LayoutSlot("c3_title", new Rect2D(0.670, 0.46, 0.27, 0.06),
                FontFamily: Display, FontSize: 0.024f, FontWeight: 600,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Left,
                LetterSpacing: -0.005f, PlaceholderHint: "cell 3 title"),
            new LayoutSlot("c3_body", new Rect2D(0.670, 0.55, 0.27, 0.28),
                FontFamily: Body, FontSize: 0.015f, FontWeight: 400,
                ColorRole: PaletteRole.Muted, Align: SlotAlign.Left,
                LetterSpacing: 0.0f, PlaceholderHint: "cell 3 body"),
        ]);

    // K04 — Big Quote: large single quote, signature below, optional context line.
    private static LayoutPreset K04_BigQuote() => new(
        LayoutId: "K04_BigQuote",
        Name: "K04 Big Quote",
        Purpose: "Centerpiece quote: large sans-serif quote, signature below. No translation slot (this is product not editorial).",
        Slots:
        [
            new LayoutSlot("quote", new Rect2D(0.10, 0.25, 0.80, 0.40),
                FontFamily: Display, FontSize: 0.060f, FontWeight: 510,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Left,
                LetterSpacing: -0.020f, PlaceholderHint: "the quote with straight quotes, 6-18 words"),
            new LayoutSlot("signature", new Rect2D(0.10, 0.72, 0.80, 0.040),
                FontFamily: Body, FontSize: 0.016f, FontWeight: 510,
                ColorRole: PaletteRole.Muted, Align: SlotAlign.Left,
                LetterSpacing: 0.0f, PlaceholderHint: "— Author Name, Role"),
            new LayoutSlot("context", new Rect2D(0.10, 0.80, 0.80, 0.040),
                FontFamily: Body, FontSize: 0.013f, FontWeight: 400,
                ColorRole: PaletteRole.Muted, Align: SlotAlign.Left,
                LetterSpacing: 0.0f, PlaceholderHint: "venue / date / publication, optional"),
        ]);

    // K05 — Big Number: one massive number centered, full-bleed concept.
    private static LayoutPreset K05_BigNumber() => new(
        LayoutId: "K05_BigNumber",
        Name: "K05 Big Number",
        Purpose: "One number, full bleed, centered. Use ONLY for real user data — no fabricated stats.",
        Slots:
        [
            new LayoutSlot("number", new Rect2D(0.06, 0.22, 0.88, 0.50),
                FontFamily: Display, FontSize: 0.420f, FontWeight: 600,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Center,
                LetterSpacing: -0.03f, PlaceholderHint: "the number, single value"),
            new LayoutSlot("unit", new Rect2D(0.06, 0.74, 0.88, 0.06),
                FontFamily: Body, FontSize: 0.022f, FontWeight: 400,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Center,
                LetterSpacing: 0.0f, PlaceholderHint: "what it measures, 4-8 words"),
            new LayoutSlot("source", new Rect2D(0.06, 0.90, 0.88, 0.04),
                FontFamily: Body, FontSize: 0.012f, FontWeight: 400,
                ColorRole: PaletteRole.Muted, Align: SlotAlign.Center,
                PlaceholderHint: "data source, mandatory"),
        ]);

    // K06 — Image + text: left text column, right image column. For product page sequences.
    private static LayoutPreset K06_ImageRight() => new(
        LayoutId: "K06_ImageRight",
        Name: "K06 Image Right",
        Purpose: "Text-left, image-right (~45% each). Use for feature-with-photo pages.",
        Slots:
        [
            new LayoutSlot("kicker", new Rect2D(0.06, 0.14, 0.42, 0.025),
                FontFamily: Body, FontSize: 0.011f, FontWeight: 510,
                ColorRole: PaletteRole.Accent, Align: SlotAlign.Left,
                LetterSpacing: 0.1f, IsKicker: true, PlaceholderHint: "section label"),
            new LayoutSlot("title", new Rect2D(0.06, 0.22, 0.42, 0.14),
                FontFamily: Display, FontSize: 0.045f, FontWeight: 600,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Left,
                LetterSpacing: -0.015f, PlaceholderHint: "title, 3-6 words"),
            new LayoutSlot("body", new Rect2D(0.06, 0.40, 0.42, 0.46),
                FontFamily: Body, FontSize: 0.016f, FontWeight: 400,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Left,
                LetterSpacing: 0.0f, PlaceholderHint: "body, 2-4 sentences"),
            new LayoutSlot("image_slot", new Rect2D(0.52, 0.10, 0.42, 0.80),
                FontFamily: Body, FontSize: 0.014f, FontWeight: 400,
                ColorRole: PaletteRole.Muted, Align: SlotAlign.Center,
                PlaceholderHint: "real image; AI must not invent a URL"),
        ]);

    // K07 — Thank you / final: small, final slide signal.
    private static LayoutPreset K07_Thanks() => new(
        LayoutId: "K07_Thanks",
        Name: "K07 Thanks",
        Purpose: "Final slide: brand line, single thank-you word/phrase, contact line. Most negative space of any layout.",
        Slots:
        [
            new LayoutSlot("brand", new Rect2D(0.06, 0.10, 0.50, 0.025),
                FontFamily: Body, FontSize: 0.011f, FontWeight: 510,
                ColorRole: PaletteRole.Muted, Align: SlotAlign.Left,
                LetterSpacing: 0.1f, IsKicker: true, PlaceholderHint: "brand line"),
            new LayoutSlot("thanks", new Rect2D(0.06, 0.42, 0.88, 0.20),
                FontFamily: Display, FontSize: 0.085f, FontWeight: 600,
                ColorRole: PaletteRole.Foreground, Align: SlotAlign.Left,
                LetterSpacing: -0.025f, PlaceholderHint: "thanks line, 1-3 words"),
            new LayoutSlot("contact", new Rect2D(0.06, 0.72, 0.60, 0.05),
                FontFamily: Body, FontSize: 0.018f, FontWeight: 400,
                ColorRole: PaletteRole.Muted, Align: SlotAlign.Left,
                LetterSpacing: 0.0f, PlaceholderHint: "contact: email / handle / url, real or omitted"),
        ]);
}
