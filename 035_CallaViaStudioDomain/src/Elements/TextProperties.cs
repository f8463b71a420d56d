/*
 * Holds the editable state of one text element: plain text, optional rich runs, paragraph layout
 * entries, per-paragraph list types and nesting levels, colours, insets, embedded fonts and an
 * optional frozen PDF appearance. Setters normalize their input, store it and call Notify, which
 * bumps a content version and raises Changed and PropertyChanged unless a BatchScope from
 * BeginBatch is open; the outermost scope then publishes once when it closes. Range edits snap
 * offsets to grapheme boundaries, rebuild the run list, and remap paragraph layout and list
 * metadata so they stay attached to surviving content. ExportProperties and ImportProperties
 * convert everything to and from a string-keyed dictionary of doubles, strings, bools, lists and
 * nested dictionaries. CreateRenderSnapshot and the layout snapshot methods give copies for
 * off-thread rendering and for proportional scaling.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// Where rich runs are assigned (SetRuns, ImportProperties), _text is set to the concatenation of
/// the run texts, so run offsets and text offsets can be walked together by summing run lengths, as
/// GetRunAt, FormatRange and ReplaceRunsRange do.
/// </summary>
public sealed class TextProperties : IElementProperties, INotifyPropertyChanged
{
    /// <summary>
    /// Caps the number of runs kept by SetRuns, ValidateRuns and ReplaceRunsRange and the number of
    /// paragraph entries in SetParagraphs and MapEditedParagraphs. Callers take MaximumRichRuns + 1
    /// items so an oversized input is detected without enumerating all of it.
    /// </summary>
    private const int MaximumRichRuns = 10_000;
    private string _text = "Текст";
    private string _fontFamily = "Arial";
    /// <summary>
    /// Default size 48 also drives the default inset on import: 48 × 0.3 = 14.4, which matches the
    /// _insetX and _insetY initial values.
    /// </summary>
    private float _fontSize = 48f;
    private int _fontWeight = 400;
    /// <summary>
    /// Null means no kerning threshold is set; ExportProperties writes the key only when this has a
    /// value.
    /// </summary>
    private float? _kerningMinimumSize;
    /// <summary>
    /// Zero turns the feature off; ExportProperties writes the key only when it is positive.
    /// </summary>
    private float _glyphAdvanceQuantum;
    private TextFontSlant _fontSlant = TextFontSlant.Normal;
    private bool _isUnderline;
    /// <summary>
    /// Text colour starts as opaque white (all four channels 255).
    /// </summary>
    private byte _colorR = 255;
    private byte _colorG = 255;
    private byte _colorB = 255;
    private byte _colorA = 255;
    /// <summary>
    /// Background channels, alpha included, start at 0 and are reset to 0 on import when their keys
    /// are absent.
    /// </summary>
    private byte _backgroundColorR;
    private byte _backgroundColorG;
    private byte _backgroundColorB;
    private byte _backgroundColorA;
    private bool _wrapEnabled = true;
    private TextAutoFit _autoFit = TextAutoFit.None;
    private float _insetX = 14.4f;
    private float _insetY = 14.4f;
    private float _insetOffsetX;
    private float _insetOffsetY;
    private bool _clipOverflow = true;
    /// <summary>
    /// Not clamped by its setter, only rejected when non-finite.
    /// </summary>
    private float _lineSpacing;
    /// <summary>
    /// Kept within 0.1..10 by its setter, with non-finite input falling back to 1.
    /// </summary>
    private float _naturalLineHeightMultiplier = 1f;
    private float _letterSpacing;
    /// <summary>
    /// 0 means automatic line height; positive values lie in 0.5..3.
    /// </summary>
    private float _lineHeightFactor;
    /// <summary>
    /// Remembers the last positive factor so switching automatic off restores it instead of an
    /// arbitrary default.
    /// </summary>
    private float _lastCustomLineHeightFactor = 1f;
    /// <summary>
    /// Horizontal and vertical alignment, both clamped to 0..2 by their setters and on import.
    /// </summary>
    private int _hAlign = 1;
    private int _vAlign = 1;
    private double _scrollOffsetY;
    private int _scrollbarMode;
    /// <summary>
    /// Replaced as whole references rather than edited in place by the methods here, so a reader
    /// that copies the field once sees one complete list.
    /// </summary>
    private volatile IReadOnlyList<TextRun>? _runs;
    private volatile IReadOnlyList<TextParagraph>? _paragraphs;
    /// <summary>
    /// Depth of open BatchScopes; Notify stays silent while this is above zero.
    /// </summary>
    private int _suppressCount;
    private bool _acceptsReturn = true;
    /// <summary>
    /// Advanced once per published Notify and once when the outermost batch closes; read through
    /// ContentVersion with Interlocked.
    /// </summary>
    private long _contentVersion;
    /// <summary>
    /// At most 64 entries, enforced by SetEmbeddedFonts.
    /// </summary>
    private volatile IReadOnlyList<TextFontResource> _embeddedFonts = [];
    private string _resourceBasePath = string.Empty;

    // Per-paragraph list types (Google-style). _paragraphListTypes is null when uniform.
    public const int MaximumListLevel = 8;

    /// <summary>
    /// Type is the uniform list type (0 none, 1 bullet, 2 numbered); Types holds one type per
    /// paragraph when they differ; Levels holds one nesting level per paragraph and is null when
    /// every level is 0. The three live in one immutable record so a single read of _lists yields a
    /// consistent combination.
    /// </summary>
    private sealed record ParagraphLists(
        int Type,
        IReadOnlyList<int>? Types = null,
        IReadOnlyList<int>? Levels = null);

    /// <summary>
    /// Starts with no list anywhere; swapped as a whole record whenever list metadata changes.
    /// </summary>
    private volatile ParagraphLists _lists = new(0);
    private bool _isStrikethrough;
    private Domain.MathInk.MathInkAnswerMetadata? _mathInkAnswer;
    /// <summary>
    /// A non-null value makes RequiresReplacementFont true, which blocks text, run and list edits
    /// until a replacement font is chosen.
    /// </summary>
    private volatile PdfTextAppearance? _pdfAppearance;

    public int ScrollbarMode
    {
        get => _scrollbarMode;
        set
        {
            // Out-of-range values are clamped rather than rejected, for example 5 becomes 2 and -1
            // becomes 0.
            value = Math.Clamp(value, 0, 2);
            if (_scrollbarMode == value) return;
            _scrollbarMode = value;
            Notify();
        }
    }

    public IReadOnlyList<TextParagraph>? Paragraphs => _paragraphs;

    /// <summary>
    /// Validates every entry against the current _text, so the text must already be in place;
    /// ImportProperties sets _text before calling this for that reason. Empty bullets are stored as
    /// null and an empty sequence clears the layout to null.
    /// </summary>
    public void SetParagraphs(IEnumerable<TextParagraph>? paragraphs)
    {
        // Taking one item past the limit lets the length check reject oversized input without
        // reading the rest of the sequence.
        var values = paragraphs?.Take(MaximumRichRuns + 1)
            .Select(p => p with { Bullet = string.IsNullOrEmpty(p.Bullet) ? null : p.Bullet }).ToArray();
        // The range test is written as Start > _text.Length - Length to avoid overflowing Start +
        // Length; with a 10-character text, Start 8 and Length 3 fails because 8 > 7. Margins,
        // indent, spacing, line metrics and size must be finite and within the listed bounds, and
        // bullets at most 128 characters.
        if (values is { Length: > MaximumRichRuns }
            || values?.Any(p => p.Start < 0 || p.Length < 0 || p.Start > _text.Length - p.Length
                || p.Alignment is < -1 or > 3
                || !float.IsFinite(p.LeftMargin) || !float.IsFinite(p.RightMargin) || !float.IsFinite(p.Indent)
                || !float.IsFinite(p.SpaceBefore) || !float.IsFinite(p.SpaceAfter)
                || Math.Abs(p.LeftMargin) > 10_000f || Math.Abs(p.RightMargin) > 10_000f
                || Math.Abs(p.Indent) > 10_000f
                || p.SpaceBefore is < 0 or > 10_000f || p.SpaceAfter is < 0 or > 10_000f
                || !float.IsFinite(p.LineMultiplier) || !float.IsFinite(p.LineHeight) || !float.IsFinite(p.FontSize)
                || p.LineMultiplier is < .1f or > 10f
                || p.LineHeight is < 0 or > 10_000f
                || p.FontSize is < 0 or > 10_000f
                || p.Bullet?.Length > 128) == true)
            throw new ArgumentException("Invalid paragraph layout.", nameof(paragraphs));
        // Entries must be in ascending order with at least one character between them: after (0,5)
        // the next Start must be 6 or more, so Start 5 is rejected as overlapping.
        if (values is not null)
            for (var i = 1; i < values.Length; i++)
                if (values[i].Start <= values[i - 1].Start + values[i - 1].Length)
                    throw new ArgumentException("Overlapping paragraphs.", nameof(paragraphs));
        // An empty array is stored as null so that HasRuns-style null checks elsewhere treat "no
        // entries" and "no layout" alike.
        _paragraphs = values is { Length: > 0 } ? System.Array.AsReadOnly(values) : null;
        Notify(nameof(Paragraphs));
    }

    /// <summary>
    /// Payload-free text-content hash invalidation. Fires on the same mutations that publish
    /// <see cref="PropertyChanged"/>.
    /// </summary>
    public event System.Action? Changed;
    /// <summary>
    /// Raised by Notify with the setter's name, or once per outermost batch and per
    /// ScaleLayoutFromSnapshot call with PropertyChangedCache.Empty.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Immutable copy for off-thread rendering. Drops subscriptions and edit batching because
    /// the preview callback cannot balance Dispose.
    /// </summary>
    public TextProperties CreateRenderSnapshot()
    {
        // Refuses to copy while a batch is open, because the fields may then hold a half-applied
        // set of values.
        if (Volatile.Read(ref _suppressCount) != 0)
            throw new InvalidDataException("Text render input has an uncommitted batch.");
        // MemberwiseClone is shallow, so the snapshot shares the run, paragraph, list and font
        // collection references with the original.
        var snapshot = (TextProperties)MemberwiseClone();
        snapshot.Changed = null;
        snapshot.PropertyChanged = null;
        // The snapshot starts with no open batch, so its own setters would notify immediately if
        // ever used.
        snapshot._suppressCount = 0;
        return snapshot;
    }

    /// <summary>
    /// Monotonic owner-side text content version. The final batch scope increments once per batch.
    /// </summary>
    public long ContentVersion => Interlocked.Read(ref _contentVersion);
    public IReadOnlyList<TextFontResource> EmbeddedFonts => _embeddedFonts;
    public float InsetOffsetX
    {
        get => _insetOffsetX;
        // Non-finite input becomes 0 and finite input is clamped to ±5000; changes that leave the
        // value equal do not notify.
        set { var v = float.IsFinite(value) ? Math.Clamp(value, -5000f, 5000f) : 0f; if (_insetOffsetX == v) return; _insetOffsetX = v; Notify(); }
    }

    public float InsetOffsetY
    {
        get => _insetOffsetY;
        set { var v = float.IsFinite(value) ? Math.Clamp(value, -5000f, 5000f) : 0f; if (_insetOffsetY == v) return; _insetOffsetY = v; Notify(); }
    }

    public string ResourceBasePath
    {
        get => Volatile.Read(ref _resourceBasePath);
        // A null value is stored as the empty string; reads and writes go through Volatile so
        // another thread sees the whole reference.
        set { if (string.Equals(Volatile.Read(ref _resourceBasePath), value, StringComparison.Ordinal)) return; Volatile.Write(ref _resourceBasePath, value ?? string.Empty); Notify(); }
    }

    public float NaturalLineHeightMultiplier
    {
        get => _naturalLineHeightMultiplier;
        // Non-finite input becomes 1 and finite input is clamped to 0.1..10.
        set { var v = float.IsFinite(value) ? Math.Clamp(value, .1f, 10f) : 1f; if (_naturalLineHeightMultiplier == v) return; _naturalLineHeightMultiplier = v; Notify(); }
    }

    /// <summary>
    /// Lists the export keys that hold file paths: with two embedded fonts this yields
    /// "embeddedFonts.f0.path" and "embeddedFonts.f1.path", followed by the two PDF appearance path
    /// keys when an appearance is set. These match the key layout written by ExportProperties.
    /// </summary>
    public IReadOnlyList<string> ResourcePropertyKeys =>
    [
        .. Enumerable.Range(0, _embeddedFonts.Count).Select(i => $"embeddedFonts.f{i}.path"),
        .. _pdfAppearance is null ? [] : new[] { "pdfTextImagePath", "pdfFragmentSourcePath" }
    ];

    /// <summary>
    /// Replaces the whole font list; a family or path that is null or whitespace, a weight outside
    /// 100..900, or more than 64 entries throws before anything is stored.
    /// </summary>
    public void SetEmbeddedFonts(IEnumerable<TextFontResource> fonts)
    {
        // Taking 65 items is enough to tell that the input exceeds 64 without reading further.
        var values = fonts.Take(65).ToArray();
        if (values.Length > 64 || values.Any(f => string.IsNullOrWhiteSpace(f.Family) || string.IsNullOrWhiteSpace(f.Path) || f.Weight is < 100 or > 900))
            throw new ArgumentException("Invalid embedded font resources.", nameof(fonts));
        _embeddedFonts = System.Array.AsReadOnly(values);
        Notify(nameof(EmbeddedFonts));
    }

    /// <summary>
    /// Assigning plain text discards rich runs and paragraph layout, because their offsets describe
    /// the old string, while per-paragraph list metadata is remapped to the new paragraphs.
    /// </summary>
    public string Text
    {
        get => _text;
        set
        {
            if (string.Equals(_text, value, StringComparison.Ordinal)) return;
            // Plain editing is blocked while a frozen PDF appearance exists; UseReplacementFont
            // clears it first.
            if (RequiresReplacementFont)
                throw new InvalidOperationException("Choose a replacement font before editing PDF text.");
            // Must run before _text is overwritten, because RemapParagraphLists diffs the old text
            // against the replacement.
            RemapParagraphLists(value);
            _text = value; if (_runs is not null) { _runs = null; Notify(nameof(Runs)); }
            if (_paragraphs is not null) { _paragraphs = null; Notify(nameof(Paragraphs)); }
            Notify(); Notify(nameof(FormattedText));
        }
    }

    public string FontFamily
    {
        get => _fontFamily;
        // Choosing a family drops any frozen PDF appearance. The equality test runs before the
        // whitespace check, so assigning the current family again returns without validating.
        set { if (string.Equals(_fontFamily, value, StringComparison.Ordinal)) return; ArgumentException.ThrowIfNullOrWhiteSpace(value); _fontFamily = value; SetPdfAppearance(null); Notify(); }
    }

    public float FontSize
    {
        get => _fontSize;
        // Non-finite input is ignored, values below 1 become 1, and changes of 0.01 or less are
        // ignored, so 48 → 48.005 does nothing.
        set { if (!float.IsFinite(value)) return; var v = Math.Max(1, value); if (Math.Abs(_fontSize - v) > 0.01f) { _fontSize = v; Notify(); } }
    }

    public int FontWeight
    {
        get => _fontWeight;
        // Values are clamped into 100..900 when stored.
        set { if (_fontWeight != value) { _fontWeight = Math.Clamp(value, 100, 900); Notify(); } }
    }

    public float? KerningMinimumSize
    {
        get => _kerningMinimumSize;
        set
        {
            // Null clears the threshold; a negative or non-finite value throws instead of being
            // clamped.
            if (value is { } n && (!float.IsFinite(n) || n < 0f)) throw new ArgumentOutOfRangeException(nameof(value));
            if (_kerningMinimumSize == value) return;
            _kerningMinimumSize = value;
            Notify();
        }
    }

    public float GlyphAdvanceQuantum
    {
        get => _glyphAdvanceQuantum;
        set
        {
            // Negative or non-finite input throws; 0 switches the quantum off.
            if (!float.IsFinite(value) || value < 0f)
                throw new ArgumentOutOfRangeException(nameof(value));
            if (_glyphAdvanceQuantum == value) return;
            _glyphAdvanceQuantum = value;
            Notify();
        }
    }

    public bool IsItalic
    {
        // Oblique counts as italic here, so setting IsItalic to true always stores Italic and
        // false always stores Normal.
        get => _fontSlant != TextFontSlant.Normal;
        set => FontSlant = value ? TextFontSlant.Italic : TextFontSlant.Normal;
    }

    public TextFontSlant FontSlant
    {
        get => _fontSlant;
        set
        {
            // Rejects numeric casts that are not TextFontSlant members.
            if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value));
            if (_fontSlant == value) return;
            var oldItalic = IsItalic;
            _fontSlant = value;
            Notify();
            // IsItalic is announced separately only when the slant crosses between Normal and a
            // slanted value; Italic ↔ Oblique changes raise only FontSlant. This extra event does
            // not advance the content version, Notify already did.
            if (oldItalic != IsItalic && Volatile.Read(ref _suppressCount) == 0)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsItalic)));
        }
    }

    public bool IsUnderline
    {
        get => _isUnderline;
        set { if (_isUnderline != value) { _isUnderline = value; Notify(); } }
    }

    public bool IsStrikethrough
    {
        get => _isStrikethrough;
        set
        {
            if (_isStrikethrough == value) return;
            _isStrikethrough = value;
            Notify();
        }
    }

    public byte ColorR
    {
        get => _colorR;
        // Each channel also announces ColorHex because that string is derived from all four
        // channels.
        set { if (_colorR != value) { _colorR = value; Notify(); Notify(nameof(ColorHex)); } }
    }

    public byte ColorG
    {
        get => _colorG;
        set { if (_colorG != value) { _colorG = value; Notify(); Notify(nameof(ColorHex)); } }
    }

    public byte ColorB
    {
        get => _colorB;
        set { if (_colorB != value) { _colorB = value; Notify(); Notify(nameof(ColorHex)); } }
    }

    public byte ColorA
    {
        get => _colorA;
        set { if (_colorA != value) { _colorA = value; Notify(); Notify(nameof(ColorHex)); } }
    }

    public byte BackgroundColorR
    {
        get => _backgroundColorR;
        // Each background channel also announces BackgroundColorHex, its derived string.
        set { if (_backgroundColorR != value) { _backgroundColorR = value; Notify(); Notify(nameof(BackgroundColorHex)); } }
    }

    public byte BackgroundColorG
    {
        get => _backgroundColorG;
        set { if (_backgroundColorG != value) { _backgroundColorG = value; Notify(); Notify(nameof(BackgroundColorHex)); } }
    }

    public byte BackgroundColorB
    {
        get => _backgroundColorB;
        set { if (_backgroundColorB != value) { _backgroundColorB = value; Notify(); Notify(nameof(BackgroundColorHex)); } }
    }

    public byte BackgroundColorA
    {
        get => _backgroundColorA;
        set { if (_backgroundColorA != value) { _backgroundColorA = value; Notify(); Notify(nameof(BackgroundColorHex)); } }
    }

    public bool WrapEnabled
    {
        get => _wrapEnabled;
        set { if (_wrapEnabled != value) { _wrapEnabled = value; Notify(); } }
    }

    public TextAutoFit AutoFit
    {
        get => _autoFit;
        // Undefined enum values fall back to None instead of throwing.
        set { var v = Enum.IsDefined(value) ? value : TextAutoFit.None; if (_autoFit != v) { _autoFit = v; Notify(); } }
    }

    public float InsetX
    {
        get => _insetX;
        set
        {
            // Out-of-range or non-finite insets are ignored rather than clamped, so an invalid
            // assignment leaves the previous inset in place.
            if (!float.IsFinite(value) || value < 0f || value > 10_000f) return;
            if (Math.Abs(_insetX - value) > 0.01f) { _insetX = value; Notify(); }
        }
    }

    public float InsetY
    {
        get => _insetY;
        set
        {
            if (!float.IsFinite(value) || value < 0f || value > 10_000f) return;
            if (Math.Abs(_insetY - value) > 0.01f) { _insetY = value; Notify(); }
        }
    }

    public bool ClipOverflow
    {
        get => _clipOverflow;
        set { if (_clipOverflow != value) { _clipOverflow = value; Notify(); } }
    }

    public float LineSpacing
    {
        get => _lineSpacing;
        // Only non-finite input is rejected; any finite spacing is accepted.
        set { if (!float.IsFinite(value)) return; if (Math.Abs(_lineSpacing - value) > 0.01f) { _lineSpacing = value; Notify(); } }
    }

    public float LetterSpacing
    {
        get => _letterSpacing;
        // Non-finite input is ignored and finite input is clamped to -100..500, the same range
        // ValidateRuns enforces per run.
        set { if (!float.IsFinite(value)) return; var v = Math.Clamp(value, -100f, 500f); if (Math.Abs(_letterSpacing - v) > 0.01f) { _letterSpacing = v; Notify(); } }
    }

    /// <summary>0 = engine automatic deterministic metric. Positive values clamp to editor slider range.</summary>
    public float LineHeightFactor
    {
        // Non-positive values select automatic (0) and positive ones are clamped to 0.5..3: -2
        // becomes 0, 0.2 becomes 0.5 and 5 becomes 3.
        get => _lineHeightFactor;
        set
        {
            if (!float.IsFinite(value)) return;
            var normalized = value <= 0f ? 0f : Math.Clamp(value, .5f, 3f);
            if (Math.Abs(_lineHeightFactor - normalized) <= .001f)
                return;
            // UseCustomLineHeight is announced only when the factor crosses between automatic and
            // custom.
            var wasCustom = _lineHeightFactor > 0f;
            _lineHeightFactor = normalized;
            // Automatic (0) leaves the remembered custom factor untouched so it can be restored
            // later.
            if (normalized > 0f) _lastCustomLineHeightFactor = normalized;
            Notify(nameof(LineHeightFactor));
            Notify(nameof(CustomLineHeightFactor));
            if (wasCustom != _lineHeightFactor > 0f) Notify(nameof(UseCustomLineHeight));
        }
    }

    /// <summary>Last positive factor, retained while Automatic is active for deterministic toggling.</summary>
    public float CustomLineHeightFactor
    { get => _lineHeightFactor > 0f ? _lineHeightFactor : _lastCustomLineHeightFactor; set => LineHeightFactor = value; }

    public bool UseCustomLineHeight
    {
        get => _lineHeightFactor > 0f;
        // Switching off stores 0 while _lastCustomLineHeightFactor keeps its value: from 1.5,
        // false gives 0 and true gives 1.5 again.
        set { if (value == UseCustomLineHeight) return; LineHeightFactor = value ? _lastCustomLineHeightFactor : 0f; }
    }

    /// <summary>0 = none, 1 = bullet (•), 2 = numbered (1. 2. 3.). List-wide convenience for the multi-line case.</summary>
    public int ListType
    {
        // Reads the uniform type from the current _lists record.
        get => _listType;
        set
        {
            var v = Math.Clamp(value, 0, 2);
            // Even when the uniform type is unchanged, an assignment collapses any per-paragraph
            // types and drops all levels, replacing them with one uniform record.
            if (_listType != v || _paragraphListTypes is not null || _lists.Levels is not null)
            {
                _lists = new(v);
                Notify(nameof(ListType));
                Notify(nameof(ParagraphListTypes));
                Notify(nameof(ParagraphListLevels));
                Notify(nameof(FormattedText));
            }
        }
    }

    public int HAlign
    {
        get => _hAlign;
        set
        {
            var v = Math.Clamp(value, 0, 2);
            // Paragraph layout entries carry their own alignment, so a new uniform value is also
            // written into every entry; the setter runs when any entry disagrees even if _hAlign
            // already matches.
            if (_hAlign != v || _paragraphs?.Any(p => p.Alignment != v) == true)
            {
                _hAlign = v;
                if (_paragraphs is { } paragraphs)
                    _paragraphs = System.Array.AsReadOnly(paragraphs.Select(p => p with { Alignment = v }).ToArray());
                Notify();
            }
        }
    }

    public int VAlign
    {
        get => _vAlign;
        // Values outside 0..2 are clamped.
        set { var v = Math.Clamp(value, 0, 2); if (_vAlign != v) { _vAlign = v; Notify(); } }
    }

    public double ScrollOffsetY
    {
        get => _scrollOffsetY;
        // Non-finite offsets become 0 and finite ones are clamped to 0..100000.
        set { var v = double.IsFinite(value) ? Math.Clamp(value, 0, 100_000) : 0; if (Math.Abs(_scrollOffsetY - v) > 0.01) { _scrollOffsetY = v; Notify(); } }
    }

    public bool AcceptsReturn
    {
        get => _acceptsReturn;
        set { if (_acceptsReturn != value) { _acceptsReturn = value; Notify(); } }
    }

    /// <summary>Text with list markers inserted based on ListType.</summary>
    public string FormattedText
    {
        get
        {
            // Reads _lists once so the type, per-paragraph types and levels used for formatting
            // come from the same record.
            var lists = _lists;
            return FormatListText(_text, lists.Type, lists.Types, lists.Levels);
        }
    }

    /// <summary>Format text with list markers based on list type (single uniform type).</summary>
    public static string FormatListText(string text, int listType) => listType switch
    {
        1 => string.Join("\n", text.ReplaceLineEndings("\n").Replace('\v', '\n').Split('\n').Select(l => "• " + l)),
        2 => string.Join("\n", text.ReplaceLineEndings("\n").Replace('\v', '\n').Split('\n').Select((l, i) => $"{i + 1}. {l}")),
        _ => text,
    };

    /// <summary>
    /// Channels are formatted in ARGB order: A=255, R=255, G=0, B=0 gives "#FFFF0000".
    /// </summary>
    public string ColorHex => $"#{_colorA:X2}{_colorR:X2}{_colorG:X2}{_colorB:X2}";
    public string BackgroundColorHex => $"#{_backgroundColorA:X2}{_backgroundColorR:X2}{_backgroundColorG:X2}{_backgroundColorB:X2}";

    /// <summary>
    /// Weights of 700 and above go to 400, anything lighter goes to 700: 600 becomes 700 and 800
    /// becomes 400.
    /// </summary>
    public void ToggleBold() => FontWeight = FontWeight >= 700 ? 400 : 700;
    public void ToggleItalic() => IsItalic = !IsItalic;
    public void ToggleUnderline() => IsUnderline = !IsUnderline;

    /// <summary>Set color from API values.</summary>
    public void SetColor(byte r, byte g, byte b, byte a = 255)
    {
        // The fields are written directly inside a batch, so the four channels produce one
        // publication when the scope closes, and that publication happens even if the colour was
        // unchanged.
        using var _ = BeginBatch();
        _colorR = r;
        _colorG = g;
        _colorB = b;
        _colorA = a;
    }

    public void SetBackgroundColor(byte r, byte g, byte b, byte a = 255)
    {
        // Same single-publication pattern as SetColor for the background channels.
        using var _ = BeginBatch();
        _backgroundColorR = r;
        _backgroundColorG = g;
        _backgroundColorB = b;
        _backgroundColorA = a;
    }

    /// <summary>Styled text runs for rich formatting. Null means use the whole Text with current formatting.</summary>
    public IReadOnlyList<TextRun>? Runs => _runs;

    /// <summary>Whether the text has styled runs (rich formatting).</summary>
    public bool HasRuns => _runs is { Count: > 0 };

    /// <summary>Set runs from a formatted range (e.g. from editor selection).</summary>
    public void SetRuns(IEnumerable<TextRun>? runs)
    {
        // Passing null is allowed while a PDF appearance exists because it only clears formatting.
        if (RequiresReplacementFont && runs is not null)
            throw new InvalidOperationException("Choose a replacement font before editing PDF text.");
        // Runs with empty text are dropped before validation, and one extra item is taken so the
        // run limit can be detected.
        var runArray = runs?.Where(r => !string.IsNullOrEmpty(r.Text)).Take(MaximumRichRuns + 1).ToArray();
        ValidateRuns(runArray);
        // A null or empty result clears the runs and notifies only if runs were present.
        if (runArray is null || runArray.Length == 0) { if (_runs is not null) { _runs = null; Notify(nameof(Runs)); } return; }
        // An explicit FontSlant wins over the older italic flags, which are cleared so they cannot
        // contradict it; ExportProperties regenerates them from the slant.
        for (var i = 0; i < runArray.Length; i++)
            if (runArray[i].FontSlant.HasValue)
                runArray[i] = runArray[i] with { Italic = false, ItalicOverride = null };
        _runs = runArray;
        // The text always follows the runs; if their concatenation differs, lists are remapped
        // against the old text and the paragraph layout is dropped, since its offsets no longer
        // hold.
        var text = string.Concat(runArray.Select(r => r.Text));
        if (!string.Equals(_text, text, StringComparison.Ordinal))
        {
            RemapParagraphLists(text);
            if (_paragraphs is not null) { _paragraphs = null; Notify(nameof(Paragraphs)); }
            _text = text; Notify(nameof(Text)); Notify(nameof(FormattedText));
        }
        Notify(nameof(Runs));
    }

    /// <summary>
    /// Null input passes; a collection over the run limit or any run with a weight outside
    /// 100..900, an undefined slant, a non-positive or non-finite size, a negative kerning
    /// threshold or letter spacing outside -100..500 throws.
    /// </summary>
    private static void ValidateRuns(IReadOnlyCollection<TextRun>? runs)
    {
        if (runs is { Count: > MaximumRichRuns })
            throw new ArgumentException("Rich text exceeds the formatting limit.", nameof(runs));
        if (runs?.Any(r => r.FontWeight is < 100 or > 900 || r.FontSlant is { } slant && !Enum.IsDefined(slant)
            || r.FontSize is { } size && (!float.IsFinite(size) || size <= 0)
            || r.KerningMinimumSize is { } kerning && (!float.IsFinite(kerning) || kerning < 0)
            || r.LetterSpacing is { } spacing && (!float.IsFinite(spacing) || spacing is < -100 or > 500)) == true)
            throw new ArgumentException("Invalid rich text formatting.", nameof(runs));
    }

    /// <summary>
    /// Exports properties as a dictionary for serialization.
    /// </summary>
    public Dictionary<string, object> ExportProperties()
    {
        // Captures _lists once so the list type, per-paragraph types and levels in the export
        // agree.
        var lists = _lists;
        // Numbers are exported as double and enums as their integer value cast to double, which is
        // the shape ImportProperties reads back with its "is double" checks.
        var d = new Dictionary<string, object>
        {
            ["text"] = _text,
            ["fontFamily"] = _fontFamily,
            ["fontSize"] = (double)_fontSize,
            ["fontWeight"] = (double)_fontWeight,
            ["isItalic"] = IsItalic,
            ["fontSlant"] = (double)(int)_fontSlant,
            ["isUnderline"] = _isUnderline,
            ["colorR"] = (double)_colorR,
            ["colorG"] = (double)_colorG,
            ["colorB"] = (double)_colorB,
            ["colorA"] = (double)_colorA,
            ["backgroundColorR"] = (double)_backgroundColorR,
            ["backgroundColorG"] = (double)_backgroundColorG,
            ["backgroundColorB"] = (double)_backgroundColorB,
            ["backgroundColorA"] = (double)_backgroundColorA,
            ["wrapEnabled"] = _wrapEnabled,
            ["autoFit"] = (double)(int)_autoFit,
            ["insetX"] = (double)_insetX,
            ["insetY"] = (double)_insetY,
            ["insetOffsetX"] = (double)_insetOffsetX,
            ["insetOffsetY"] = (double)_insetOffsetY,
            ["clipOverflow"] = _clipOverflow,
            ["lineSpacing"] = (double)_lineSpacing,
            ["naturalLineHeightMultiplier"] = (double)_naturalLineHeightMultiplier,
            ["letterSpacing"] = (double)_letterSpacing,
            ["lineHeightFactor"] = (double)_lineHeightFactor,
            ["listType"] = (double)lists.Type,
            ["hAlign"] = (double)_hAlign,
            ["vAlign"] = (double)_vAlign,
            ["scrollOffsetY"] = _scrollOffsetY,
            ["scrollbarMode"] = (double)_scrollbarMode,
            ["acceptsReturn"] = _acceptsReturn,
        };
        // Optional values are written only when set, so their keys are absent for the defaults.
        if (_kerningMinimumSize is { } kerning)
            d["kerningMinimumSize"] = (double)kerning;
        // Per-paragraph types and levels become lists of boxed doubles, matching the List<object>
        // shape ImportProperties expects.
        if (lists.Types is { } types)
            d["paragraphListTypes"] = types.Select(value => (object)(double)value).ToList();
        if (lists.Levels is { } levels)
            d["paragraphListLevels"] = levels.Select(value => (object)(double)value).ToList();
        if (IsStrikethrough)
            d["isStrikethrough"] = true;
        if (_glyphAdvanceQuantum > 0f)
            d["glyphAdvanceQuantum"] = (double)_glyphAdvanceQuantum;
        // Each layout entry becomes a nested dictionary; a null bullet is written as "" and turned
        // back into null by SetParagraphs on import.
        if (_paragraphs is { } paragraphs)
            d["paragraphs"] = paragraphs.Select(p => (object)new Dictionary<string, object>
            {
                ["start"] = (double)p.Start,
                ["length"] = (double)p.Length,
                ["alignment"] = (double)p.Alignment,
                ["leftMargin"] = (double)p.LeftMargin,
                ["rightMargin"] = (double)p.RightMargin,
                ["indent"] = (double)p.Indent,
                ["spaceBefore"] = (double)p.SpaceBefore,
                ["spaceAfter"] = (double)p.SpaceAfter,
                ["lineMultiplier"] = (double)p.LineMultiplier,
                ["lineHeight"] = (double)p.LineHeight,
                ["fontSize"] = (double)p.FontSize,
                ["bullet"] = p.Bullet ?? "",
            }).ToList();
        // Fonts are keyed "f0", "f1" and so on in list order; ImportProperties requires exactly
        // that sequence of keys.
        var embeddedFonts = _embeddedFonts;
        if (embeddedFonts.Count > 0)
        {
            var fonts = new Dictionary<string, object>();
            for (var i = 0; i < embeddedFonts.Count; i++)
                fonts[$"f{i}"] = new Dictionary<string, object> { ["family"] = embeddedFonts[i].Family, ["weight"] = (double)embeddedFonts[i].Weight, ["italic"] = embeddedFonts[i].Italic, ["path"] = embeddedFonts[i].Path };
            d["embeddedFonts"] = fonts;
        }
        // Only non-default run attributes are written, so a plain run exports as just its text.
        if (_runs is { Count: > 0 })
        {
            var runsList = new List<object>(_runs.Count);
            foreach (var r in _runs)
            {
                var rd = new Dictionary<string, object> { ["text"] = r.Text };
                if (r.Bold) rd["bold"] = true;
                if (r.Italic) rd["italic"] = true;
                if (r.Underline) rd["underline"] = true;
                if (r.FontWeight is { } runWeight)
                    rd["fontWeight"] = (double)runWeight;
                if (r.ItalicOverride is { } italicOverride)
                    rd["italicOverride"] = italicOverride;
                // A run with an explicit slant also writes italicOverride and italic, so a reader
                // that knows only the italic flags still sees slanted text; on import the slant
                // takes precedence and those flags are ignored.
                if (r.FontSlant is { } runSlant)
                {
                    rd["fontSlant"] = (double)(int)runSlant;
                    rd["italicOverride"] = runSlant != TextFontSlant.Normal;
                    if (runSlant != TextFontSlant.Normal) rd["italic"] = true;
                }
                if (r.UnderlineOverride is { } underlineOverride) rd["underlineOverride"] = underlineOverride;
                if (r.Strikethrough is { } runStrikethrough) rd["strikethrough"] = runStrikethrough;
                if (r.ColorHex is not null) rd["color"] = r.ColorHex;
                if (!string.IsNullOrWhiteSpace(r.FontFamily)) rd["fontFamily"] = r.FontFamily;
                if (r.FontSize is { } runSize) rd["fontSize"] = (double)runSize;
                if (r.KerningMinimumSize is { } runKerning) rd["kerningMinimumSize"] = (double)runKerning;
                if (r.LetterSpacing is { } runSpacing) rd["letterSpacing"] = (double)runSpacing;
                // A zero baseline shift is the default and is omitted.
                if (r.BaselineShift != 0) rd["baseline"] = (double)r.BaselineShift;
                runsList.Add(rd);
            }
            d["runs"] = runsList;
        }
        // PDF appearance and math ink metadata are appended last and each adds keys only when
        // present.
        ExportPdfAppearance(d);
        ExportMathInkAnswer(d);
        return d;
    }

    /// <summary>
    /// Imports properties from a dictionary (after deserialization).
    /// </summary>
    public void ImportProperties(Dictionary<string, object> dict)
    {
        // The frozen appearance is dropped first so the import starts without the edit lock;
        // ImportPdfAppearance restores it at the end when the dictionary carries one.
        _pdfAppearance = null;
        // Every setter below is silenced until this scope closes, giving one publication for the
        // whole import. The scope is also disposed when a validation throws, so a partially
        // imported state is still published once.
        using var _ = BeginBatch();
        // Offsets and the natural multiplier go through their setters and fall back to defaults
        // when the keys are absent.
        InsetOffsetX = dict.GetValueOrDefault("insetOffsetX") is double insetOffsetX ? (float)insetOffsetX : 0f;
        InsetOffsetY = dict.GetValueOrDefault("insetOffsetY") is double insetOffsetY ? (float)insetOffsetY : 0f;
        NaturalLineHeightMultiplier = dict.GetValueOrDefault("naturalLineHeightMultiplier") is double naturalLine ? (float)naturalLine : 1f;
        var embeddedFonts = new List<TextFontResource>();
        // The font map must hold entries f0..f{Count-1}: a map with keys f0 and f2 has Count 2, so
        // the lookup of f1 fails and the import throws.
        if (dict.TryGetValue("embeddedFonts", out var embeddedValue))
        {
            if (embeddedValue is not Dictionary<string, object> fonts || fonts.Count > 64)
                throw new InvalidDataException("Invalid embedded font map.");
            for (var fontIndex = 0; fontIndex < fonts.Count; fontIndex++)
            {
                if (fonts.TryGetValue($"f{fontIndex}", out var value)
                    && value is Dictionary<string, object> item
                    && item.GetValueOrDefault("family") is string family
                    && item.GetValueOrDefault("path") is string path
                    && item.GetValueOrDefault("weight") is double weight && double.IsFinite(weight)
                    && weight is >= 100 and <= 900
                    && item.GetValueOrDefault("italic") is bool italic)
                    embeddedFonts.Add(new(family, (int)weight, italic, path));
                else
                    throw new InvalidDataException("Invalid embedded font descriptor.");
            }
        }
        // An absent font map yields an empty list, which clears any fonts held before the import.
        SetEmbeddedFonts(embeddedFonts);
        // Text, family and size are written directly to the fields, bypassing the setter checks
        // and the list remapping the Text setter would do.
        if (dict.TryGetValue("text", out var textVal) && textVal is string ts) _text = ts;
        if (dict.TryGetValue("fontFamily", out var fontFamilyVal) && fontFamilyVal is string ff) _fontFamily = ff;
        // A non-finite size falls back to 48 and anything below 1 becomes 1.
        if (dict.TryGetValue("fontSize", out var fontSizeVal) && fontSizeVal is double fs) _fontSize = double.IsFinite(fs) ? (float)Math.Max(1, fs) : 48f;
        // Absent metrics become null (and 0 for the quantum), while negative or non-finite ones
        // throw through ReadNonNegativeTextMetric.
        KerningMinimumSize = ReadNonNegativeTextMetric(dict.GetValueOrDefault("kerningMinimumSize"));
        var importedAdvanceQuantum = ReadNonNegativeTextMetric(dict.GetValueOrDefault("glyphAdvanceQuantum"));
        GlyphAdvanceQuantum = importedAdvanceQuantum ?? 0f;
        // The weight is truncated to an integer and clamped to 100..900, with 400 for non-finite
        // input.
        if (dict.TryGetValue("fontWeight", out var fontWeightVal) && fontWeightVal is double fw) _fontWeight = double.IsFinite(fw) ? Math.Clamp((int)fw, 100, 900) : 400;
        // A recognised numeric fontSlant wins; an unrecognised value such as 1.5 falls back to the
        // isItalic flag, and with neither the current slant is kept.
        if (ReadFontSlant(dict.GetValueOrDefault("fontSlant")) is { } importedSlant)
            _fontSlant = importedSlant;
        else if (dict.GetValueOrDefault("isItalic") is bool italicValue)
            _fontSlant = italicValue ? TextFontSlant.Italic : TextFontSlant.Normal;
        if (dict.TryGetValue("isUnderline", out var underlineVal) && underlineVal is bool u) _isUnderline = u;
        // Strikethrough resets to false when the key is absent, unlike underline, which keeps its
        // current value.
        IsStrikethrough = dict.GetValueOrDefault("isStrikethrough") is bool strike && strike;
        // Text colour channels keep their current values when absent, while the background
        // channels below reset to 0.
        if (dict.TryGetValue("colorR", out var crVal) && crVal is double cr) _colorR = (byte)cr;
        if (dict.TryGetValue("colorG", out var cgVal) && cgVal is double cg) _colorG = (byte)cg;
        if (dict.TryGetValue("colorB", out var cbVal) && cbVal is double cb) _colorB = (byte)cb;
        if (dict.TryGetValue("colorA", out var caVal) && caVal is double ca) _colorA = (byte)ca;
        _backgroundColorR = dict.TryGetValue("backgroundColorR", out var bgrVal) && bgrVal is double bgr ? (byte)bgr : (byte)0;
        _backgroundColorG = dict.TryGetValue("backgroundColorG", out var bggVal) && bggVal is double bgg ? (byte)bgg : (byte)0;
        _backgroundColorB = dict.TryGetValue("backgroundColorB", out var bgbVal) && bgbVal is double bgb ? (byte)bgb : (byte)0;
        _backgroundColorA = dict.TryGetValue("backgroundColorA", out var bgaVal) && bgaVal is double bga ? (byte)bga : (byte)0;
        if (dict.TryGetValue("wrapEnabled", out var wrapVal) && wrapVal is bool wrap) _wrapEnabled = wrap;
        // An unknown or non-finite autoFit number falls back to None.
        if (dict.TryGetValue("autoFit", out var autoFitVal) && autoFitVal is double af) _autoFit = double.IsFinite(af) && Enum.IsDefined(typeof(TextAutoFit), (int)af) ? (TextAutoFit)(int)af : TextAutoFit.None;
        // Insets and clipping are one complete versioned viewport contract. Never default a
        // missing half independently: legacy non-clipped defaults would overlap centered text.
        var hasInsetX = dict.TryGetValue("insetX", out var insetXValue);
        // Whether each viewport key is present decides which of the three branches below applies.
        var hasInsetY = dict.TryGetValue("insetY", out var insetYValue);
        var hasClip = dict.TryGetValue("clipOverflow", out var clipValue);
        // With none of the three viewport keys present, the "html" marker selects the zero-inset
        // unclipped layout and its absence selects the default layout.
        if (!hasInsetX && !hasInsetY && !hasClip)
        {
            if (dict.TryGetValue("html", out var legacyHtml))
            {
                if (legacyHtml is not string)
                    throw new InvalidDataException("Legacy Web text marker is invalid.");
                // Preserve only the non-public pre-viewport Web contract without mutating Text.
                _insetX = 0f;
                _insetY = 0f;
                _clipOverflow = false;
            }
            else
            {
                // Missing viewport authorship means the current native text presentation contract.
                var defaultInset = _fontSize * .3f;
                _insetX = defaultInset;
                _insetY = defaultInset;
                _clipOverflow = true;
            }
        }
        else
        {
            // Legacy HTML text stored insets without a clipping flag.
            if (hasInsetX && hasInsetY && !hasClip
                && dict.GetValueOrDefault("html") is string
                && insetXValue is double legacyInsetX && double.IsFinite(legacyInsetX)
                    && legacyInsetX >= 0 && legacyInsetX <= 10_000
                && insetYValue is double legacyInsetY && double.IsFinite(legacyInsetY)
                    && legacyInsetY >= 0 && legacyInsetY <= 10_000)
            {
                // Both insets must be present, finite and within 0..10000 for this legacy branch;
                // clipping is then off.
                _insetX = (float)legacyInsetX;
                _insetY = (float)legacyInsetY;
                _clipOverflow = false;
            }
            else if (!hasInsetX || !hasInsetY || !hasClip
                || insetXValue is not double insetX || !double.IsFinite(insetX)
                    || insetX is < 0 or > 10_000
                || insetYValue is not double insetY || !double.IsFinite(insetY)
                    || insetY is < 0 or > 10_000
                || clipValue is not bool clip)
                throw new InvalidDataException("Text viewport contract is incomplete or invalid.");
            else
            {
                // Reaching here means all three keys are present and valid; any other partial or
                // malformed combination threw above.
                _insetX = (float)insetX;
                _insetY = (float)insetY;
                _clipOverflow = clip;
            }
        }
        // A non-finite spacing becomes 0; an absent key keeps the current value.
        if (dict.TryGetValue("lineSpacing", out var ls) && ls is double lss) _lineSpacing = double.IsFinite(lss) ? (float)lss : 0;
        // Letter spacing resets to 0 when absent, otherwise it is clamped to -100..500.
        _letterSpacing = dict.TryGetValue("letterSpacing", out var sp) && sp is double spd && double.IsFinite(spd) ? (float)Math.Clamp(spd, -100, 500) : 0;
        // The factor follows the same rule as the LineHeightFactor setter: non-positive or
        // non-finite gives 0, positive values are clamped to 0.5..3.
        if (dict.TryGetValue("lineHeightFactor", out var lh) && lh is double lhd)
            _lineHeightFactor = double.IsFinite(lhd) ? lhd <= 0 ? 0 : (float)Math.Clamp(lhd, .5, 3) : 0;
        // A positive imported factor also becomes the value restored by UseCustomLineHeight.
        if (_lineHeightFactor > 0f)
            _lastCustomLineHeightFactor = _lineHeightFactor;
        // An absent listType keeps the current uniform type; a present one is truncated and
        // clamped to 0..2.
        var importedListType = dict.TryGetValue("listType", out var ltv) && ltv is double lt
            ? double.IsFinite(lt) ? Math.Clamp((int)lt, 0, 2) : 0
            : _listType;
        // Provisionally drops per-paragraph types and levels; the final record is built after the
        // text is settled by the runs import.
        _lists = new(importedListType);
        // Both alignments reset to 0 when absent or non-finite.
        _hAlign = dict.TryGetValue("hAlign", out var hav) && hav is double ha
            ? double.IsFinite(ha) ? Math.Clamp((int)ha, 0, 2) : 0 : 0;
        _vAlign = dict.TryGetValue("vAlign", out var vav) && vav is double va
            ? double.IsFinite(va) ? Math.Clamp((int)va, 0, 2) : 0 : 0;
        // Scroll offset and scrollbar mode reset to 0 when absent and are clamped like their
        // setters.
        _scrollOffsetY = dict.TryGetValue("scrollOffsetY", out var scrollY) && scrollY is double sy
            ? double.IsFinite(sy) ? Math.Clamp(sy, 0, 100_000) : 0 : 0;
        _scrollbarMode = dict.TryGetValue("scrollbarMode", out var scrollbarMode) && scrollbarMode is double mode
            ? (int)(double.IsFinite(mode) ? Math.Clamp(mode, 0, 2) : 0) : 0;
        if (dict.TryGetValue("acceptsReturn", out var ar) && ar is bool arr) _acceptsReturn = arr;

        // Runs that are not dictionaries or have empty text are skipped; a missing, non-list or
        // empty runs value clears the runs.
        if (dict.TryGetValue("runs", out var runsVal))
        {
            if (runsVal is List<object> runsList && runsList.Count > 0)
            {
                // Capacity is capped at the run limit because no more than that many runs are ever
                // added.
                var trusted = new List<TextRun>(Math.Min(runsList.Count, MaximumRichRuns));
                StringBuilder? merged = null;
                foreach (var item in runsList)
                {
                    if (item is not Dictionary<string, object> rd) continue;
                    var txt = rd.GetValueOrDefault("text") as string ?? string.Empty;
                    if (txt.Length == 0) continue;
                    // Once the limit is reached, later run texts are appended to the last kept run
                    // and take its formatting, so no text is lost: with 10002 usable runs, run
                    // 10000 absorbs the texts of runs 10001 and 10002.
                    if (trusted.Count == MaximumRichRuns)
                    {
                        merged ??= new StringBuilder(trusted[^1].Text);
                        merged.Append(txt);
                        continue;
                    }
                    // A valid slant disables the italic and italicOverride flags of the run,
                    // mirroring how SetRuns clears them.
                    var slant = ReadFontSlant(rd.GetValueOrDefault("fontSlant"));
                    trusted.Add(new TextRun(
                        txt,
                        Bold: rd.GetValueOrDefault("bold") is bool b && b,
                        Italic: slant is null && rd.GetValueOrDefault("italic") is bool it && it,
                        Underline: rd.GetValueOrDefault("underline") is bool ul && ul,
                        ColorHex: rd.GetValueOrDefault("color") as string,
                        FontSize: rd.GetValueOrDefault("fontSize") is double fSize ? (float)fSize : null,
                        BaselineShift: rd.GetValueOrDefault("baseline") is double bl ? (float)bl : 0,
                        FontFamily: rd.GetValueOrDefault("fontFamily") is string rff && !string.IsNullOrWhiteSpace(rff) ? rff : null,
                        KerningMinimumSize: ReadNonNegativeTextMetric(rd.GetValueOrDefault("kerningMinimumSize")),
                        FontWeight: rd.GetValueOrDefault("fontWeight") is double weight && double.IsFinite(weight) && weight is >= 100 and <= 900 ? (int)weight : null,
                        ItalicOverride: slant is null && rd.GetValueOrDefault("italicOverride") is bool itOverride ? itOverride : null,
                        UnderlineOverride: rd.GetValueOrDefault("underlineOverride") is bool ulOverride ? ulOverride : null,
                        Strikethrough: rd.GetValueOrDefault("strikethrough") is bool strikethrough ? strikethrough : null,
                        FontSlant: slant)
                    { LetterSpacing = rd.GetValueOrDefault("letterSpacing") is double letterSpacing && double.IsFinite(letterSpacing) ? (float?)Math.Clamp(letterSpacing, -100, 500) : null });
                }
                // The merged text replaces the last run's text only after the loop, once all
                // overflow has been collected.
                if (merged is not null)
                    trusted[^1] = trusted[^1] with { Text = merged.ToString() };
                if (trusted.Count > 0)
                {
                    // With runs present the imported "text" key is overridden by their
                    // concatenation, keeping text and runs in step.
                    _runs = trusted;
                    _text = string.Concat(trusted.Select(r => r.Text));
                }
                else
                    _runs = null;
            }
            else _runs = null;
        }
        else _runs = null;

        // Per-paragraph list types: list of ints aligned with lines, or absent (uniform ListType).
        dict.TryGetValue("paragraphListTypes", out var ptVal);
        // The types list must have one integral entry in 0..2 per paragraph of the final text:
        // "a\nb\n" has three paragraphs (the last empty), so it needs exactly three entries.
        IReadOnlyList<int>? importedTypes = null;
        if (ptVal is List<object> ptList)
        {
            var paragraphCount = EnumerateParagraphs(_text).Count();
            if (ptList.Count != paragraphCount
                || ptList.Any(v => v is not double d || d < 0 || d > 2 || d != Math.Truncate(d)))
                throw new ArgumentException("Invalid paragraph list types.", nameof(dict));
            importedTypes = System.Array.AsReadOnly(ptList.Select(v => (int)(double)v).ToArray());
        }

        IReadOnlyList<int>? importedLevels = null;
        // Levels must be integers in 0..MaximumListLevel and form a valid hierarchy under the
        // imported types, checked by AreValidListLevels.
        if (dict.TryGetValue("paragraphListLevels", out var plVal))
        {
            if (plVal is not List<object> plList || plList.Any(v => v is not double d || d < 0 || d > MaximumListLevel || d != Math.Truncate(d)))
                throw new ArgumentException("Invalid paragraph list levels.", nameof(dict));
            var levels = plList.Select(v => (int)(double)v).ToArray();
            if (!AreValidListLevels(EnumerateParagraphs(_text).Count(), importedListType, importedTypes, levels))
                throw new ArgumentException("Invalid paragraph list hierarchy.", nameof(dict));
            // A zero run is the vector contract's uniform representation. Keep
            // legacy/shared payloads on typed storage but do not allocate an
            // all-zero array for every new text element.
            if (levels.Any(level => level != 0))
                importedLevels = System.Array.AsReadOnly(levels);
        }

        // The final list record is assembled only now, when the text it must match is known.
        _lists = new(importedListType, importedTypes, importedLevels);

        // Layout entries read missing numbers as 0, alignment as -1 and line multiplier as 1; a
        // non-dictionary item throws and SetParagraphs validates the rest against the imported
        // text.
        if (dict.TryGetValue("paragraphs", out var paragraphsVal) && paragraphsVal is List<object> paragraphs)
            SetParagraphs(paragraphs.Select(item => item is Dictionary<string, object> p
                ? new TextParagraph((int)ReadParagraphMetric(p, "start"), (int)ReadParagraphMetric(p, "length"), (int)ReadParagraphMetric(p, "alignment", -1),
                    ReadParagraphMetric(p, "leftMargin"), ReadParagraphMetric(p, "rightMargin"), ReadParagraphMetric(p, "indent"), ReadParagraphMetric(p, "spaceBefore"), ReadParagraphMetric(p, "spaceAfter"),
                    ReadParagraphMetric(p, "lineMultiplier", 1), ReadParagraphMetric(p, "lineHeight"), ReadParagraphMetric(p, "fontSize"), p.GetValueOrDefault("bullet") as string)
                : throw new InvalidDataException("Invalid text paragraph.")));
        else
            _paragraphs = null;
        // Math ink metadata is cleared when its key is absent, while an absent PDF appearance
        // leaves the cleared state from the start of the import.
        ImportPdfAppearance(dict);
        ImportMathInkAnswer(dict);
    }

    /// <summary>
    /// Each call must be matched by exactly one Dispose of the returned scope. Scopes nest: with
    /// two open, the first Dispose leaves the count at 1 and publishes nothing, and the second
    /// brings it to 0 and publishes once.
    /// </summary>
    public BatchScope BeginBatch()
    {
        Interlocked.Increment(ref _suppressCount);
        return new BatchScope(this);
    }

    private static TextFontSlant? ReadFontSlant(object? value)
    {
        // Only the exact numbers 0, 1 and 2 are recognised; a non-double or any other number such
        // as 1.5 yields null.
        if (value is not double slant) return null;
        if (slant == 0) return TextFontSlant.Normal;
        if (slant == 1) return TextFontSlant.Italic;
        if (slant == 2) return TextFontSlant.Oblique;
        return null;
    }

    private static float? ReadNonNegativeTextMetric(object? value)
    {
        // Absent or non-double values give null; negative, non-finite or above-float-range values
        // throw, so 1e39 is rejected rather than turned into infinity.
        if (value is not double metric) return null;
        if (!double.IsFinite(metric) || metric < 0 || metric > float.MaxValue)
            throw new InvalidDataException("Invalid non-negative text metric.");
        return (float)metric;
    }

    /// <summary>
    /// Performs no validation itself: a non-double value gives the fallback, and range checks are
    /// left to SetParagraphs.
    /// </summary>
    internal static float ReadParagraphMetric(Dictionary<string, object> values, string key, float fallback = 0f)
        => values.GetValueOrDefault(key) is double value ? (float)value : fallback;

    /// <summary>
    /// Being a struct, the scope carries only a reference to its owner; all counting lives in the
    /// owner's _suppressCount.
    /// </summary>
    public readonly struct BatchScope : IDisposable
    {
        private readonly TextProperties _props;
        public BatchScope(TextProperties props) => _props = props;
        public void Dispose()
        {
            // The decrement is atomic, so only the Dispose that observes 0 performs the
            // publication.
            var remaining = Interlocked.Decrement(ref _props._suppressCount);
            if (remaining < 0)
            {
                // A rejected editor command must not poison future notifications
                // when its cleanup runs twice.
                Interlocked.Exchange(ref _props._suppressCount, 0);
                return;
            }
            if (remaining == 0)
            {
                // The version advances once per outermost batch, however many fields changed
                // inside it.
                Interlocked.Increment(ref _props._contentVersion);
                // Under suppression Notify() never publishes, so the committed batch
                // publishes once here, only when unwinding to zero.
                ContentNotificationDispatch.Publish(_props.Changed);
                _props.PropertyChanged?.Invoke(_props, PropertyChangedCache.Empty);
            }
        }
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so Notify() inside the ColorR setter
    /// reports "ColorR".
    /// </summary>
    private void Notify([CallerMemberName] string? propertyName = null)
    {
        // While any batch is open nothing is published and the version is not advanced; the
        // closing scope does both once.
        if (Volatile.Read(ref _suppressCount) > 0) return;
        Interlocked.Increment(ref _contentVersion);
        ContentNotificationDispatch.Publish(Changed);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private int _listType => _lists.Type;
    private IReadOnlyList<int>? _paragraphListTypes => _lists.Types;
    public IReadOnlyList<int>? ParagraphListTypes => _paragraphListTypes;
    public IReadOnlyList<int>? ParagraphListLevels => _lists.Levels;

    /// <summary>
    /// Reads _lists once so the returned triple is consistent even if another thread swaps the
    /// record.
    /// </summary>
    public (int Type, IReadOnlyList<int>? Types, IReadOnlyList<int>? Levels) CaptureParagraphLists()
    {
        var lists = _lists;
        return (lists.Type, lists.Types, lists.Levels);
    }

    /// <summary>
    /// Falls back to the uniform type when there are no per-paragraph types or the index is outside
    /// them.
    /// </summary>
    public int GetParagraphListType(int paragraphIndex)
    {
        var lists = _lists;
        return paragraphIndex >= 0 && lists.Types is { Count: > 0 } types && paragraphIndex < types.Count
            ? types[paragraphIndex] : lists.Type;
    }

    /// <summary>
    /// Paragraphs without stored levels, or outside the stored range, are at level 0.
    /// </summary>
    public int GetParagraphListLevel(int paragraphIndex)
    {
        if (_lists.Levels is not { Count: > 0 } levels || paragraphIndex < 0 || paragraphIndex >= levels.Count)
            return 0;
        return levels[paragraphIndex];
    }

    /// <summary>
    /// Always yields at least one paragraph, including a trailing empty one: "" gives (0,0), "a\n"
    /// gives (0,1) and (2,0), and "a\r\nb" gives (0,1) and (3,1) because CRLF counts as a single
    /// break.
    /// </summary>
    public static IEnumerable<(int Start, int Length)> EnumerateParagraphs(string text)
    {
        var start = 0;
        while (true)
        {
            // Scans forward to the next break character or the end of the text.
            var end = start;
            while (end < text.Length && !IsParagraphBreak(text[end])) end++;
            yield return (start, end - start);
            if (end == text.Length) yield break;
            // Skips two characters for CRLF and one for every other break.
            start = end + (text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? 2 : 1);
        }
    }

    /// <summary>
    /// The same set of characters ends a paragraph for layout, list metadata and formatting.
    /// </summary>
    internal static bool IsParagraphBreak(char value) => value is '\n' or '\v' or '\f' or '\r' or '\u0085' or '\u2028' or '\u2029';

    public (int Type, bool Distinct) GetParagraphListValue(int start, int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        // The checked addition throws OverflowException instead of wrapping when start + length
        // exceeds int range; the range is then snapped outward to grapheme boundaries.
        var range = NormalizeTextRange(start, checked(start + length));
        var index = 0;
        var value = 0;
        var found = false;
        foreach (var paragraph in EnumerateParagraphs(Text))
        {
            // A caret touching a paragraph's end counts, but a selection ending exactly at a
            // paragraph's start does not. In "ab\ncd", the empty range at 2 overlaps only the
            // first paragraph, the range (0,3) overlaps only the first, and (2,2) overlaps both.
            if (paragraph.Start <= range.Start + range.Length
                && paragraph.Start + paragraph.Length >= range.Start
                && (range.Length == 0 || paragraph.Start < range.Start + range.Length))
            {
                var type = GetParagraphListType(index);
                // Returns as soon as two overlapped paragraphs disagree, reporting the earlier
                // value with Distinct set.
                if (found && type != value) return (value, true);
                value = type;
                found = true;
            }
            index++;
        }
        return (value, false);
    }

    /// <summary>
    /// Builds a complete per-paragraph type array, new type for overlapped paragraphs and current
    /// type elsewhere, and lets PublishParagraphListTypes collapse it to a uniform type when every
    /// entry matches.
    /// </summary>
    public void SetParagraphListType(int start, int length, int listType)
    {
        if (RequiresReplacementFont)
            throw new InvalidOperationException("Choose a replacement font before editing PDF text.");
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        var range = NormalizeTextRange(start, checked(start + length));
        var normalized = Math.Clamp(listType, 0, 2);
        var paragraphs = EnumerateParagraphs(Text).ToArray();
        var changed = new int[paragraphs.Length];
        for (var i = 0; i < paragraphs.Length; i++)
        {
            var paragraph = paragraphs[i];
            var overlaps = paragraph.Start <= range.Start + range.Length
                && paragraph.Start + paragraph.Length >= range.Start
                && (range.Length == 0 || paragraph.Start < range.Start + range.Length);
            changed[i] = overlaps ? normalized : GetParagraphListType(i);
        }
        PublishParagraphListTypes(changed);
    }

    /// <summary>
    /// True only when the position is the start of an empty paragraph that carries a list type; in
    /// "a\n", position 2 is the empty second paragraph.
    /// </summary>
    public bool IsEmptyListParagraph(int position)
    {
        var index = 0;
        foreach (var (start, length) in EnumerateParagraphs(Text))
        {
            if (position == start && length == 0) return GetParagraphListType(index) != 0;
            index++;
        }
        return false;
    }

    /// <summary>
    /// Uses the same overlap rule as GetParagraphListValue and returns true only when at least one
    /// paragraph overlaps and none of them is a plain paragraph.
    /// </summary>
    public bool IsListRange(int start, int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        var range = NormalizeTextRange(start, checked(start + length));
        var lists = _lists;
        var index = 0;
        var found = false;
        foreach (var paragraph in EnumerateParagraphs(Text))
        {
            if (paragraph.Start <= range.Start + range.Length
                && paragraph.Start + paragraph.Length >= range.Start
                && (range.Length == 0 || paragraph.Start < range.Start + range.Length))
            {
                if ((lists.Types?[index] ?? lists.Type) == 0) return false;
                found = true;
            }
            index++;
        }
        return found;
    }

    /// <summary>
    /// Indents (direction 1) or outdents (-1) the selected list paragraphs together with their
    /// deeper descendants. Returns false without changing anything when a selected paragraph is not
    /// a list, when indenting has no suitable preceding list item or would exceed MaximumListLevel,
    /// or when the result fails AreValidListLevels.
    /// </summary>
    public bool ChangeParagraphListLevel(int start, int length, int direction)
    {
        if (RequiresReplacementFont)
            throw new InvalidOperationException("Choose a replacement font before editing PDF text.");
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        if (direction is not (-1 or 1)) throw new ArgumentOutOfRangeException(nameof(direction));
        var range = NormalizeTextRange(start, checked(start + length));
        var lists = _lists;
        var paragraphs = EnumerateParagraphs(Text).ToArray();
        var types = new int[paragraphs.Length];
        var levels = new int[paragraphs.Length];
        var first = -1;
        var last = -1;
        // Starts at the deepest level so the Math.Min below finds the shallowest selected level.
        var minimum = MaximumListLevel;
        for (var i = 0; i < paragraphs.Length; i++)
        {
            // Builds working copies of every paragraph's effective type and level so the edit can
            // be checked before publishing.
            types[i] = lists.Types?[i] ?? lists.Type;
            levels[i] = lists.Levels?[i] ?? 0;
            var paragraph = paragraphs[i];
            if (paragraph.Start <= range.Start + range.Length && paragraph.Start + paragraph.Length >= range.Start
                && (range.Length == 0 || paragraph.Start < range.Start + range.Length))
            {
                if (types[i] == 0) return false;
                if (first < 0) first = i;
                last = i;
                minimum = Math.Min(minimum, levels[i]);
            }
        }
        // With levels [0,1,2,1] and only paragraph 1 selected, minimum is 1, paragraph 2 (level 2)
        // is pulled in as a descendant, and paragraph 3 (level 1) is a sibling and stays out.
        if (first < 0) return false;
        // Include descendants before shifting, but do not treat equal-level
        // siblings as children of the promoted/demoted paragraph.
        while (last + 1 < levels.Length && types[last + 1] != 0 && levels[last + 1] > minimum) last++;
        if (direction > 0)
        {
            // Indenting needs a preceding list paragraph at the same or deeper level to become the
            // parent, so the first paragraph of a list cannot be indented.
            if (first == 0 || types[first - 1] == 0 || levels[first - 1] < levels[first]) return false;
        }
        for (var i = first; i <= last; i++)
        {
            // One paragraph already at the deepest level blocks the whole indent.
            if (direction > 0 && levels[i] == MaximumListLevel) return false;
            // Outdenting a level-0 item turns it into a plain paragraph instead of producing level
            // -1.
            if (direction < 0 && levels[i] == 0) types[i] = 0;
            else levels[i] += direction;
        }
        // After an outdent, descendants whose parent disappeared are re-parented to a valid level.
        if (direction < 0) NormalizeListLevels(types, levels);
        if (!AreValidListLevels(types.Length, 0, types, levels)) return false;
        PublishParagraphLists(types, levels);
        return true;
    }

    /// <summary>
    /// Keeps the current levels alongside the new types; ToArray gives PublishParagraphLists its
    /// own array to normalize.
    /// </summary>
    private void PublishParagraphListTypes(int[] types) => PublishParagraphLists(types, _lists.Levels?.ToArray());

    /// <summary>
    /// Normalizes the levels array in place, then stores the types as a uniform value when they are
    /// all equal, and keeps levels only when one of them is non-zero. The types array must not be
    /// empty; callers build it from EnumerateParagraphs, which yields at least one paragraph.
    /// </summary>
    private void PublishParagraphLists(int[] types, int[]? levels)
    {
        NormalizeListLevels(types, levels);
        var uniform = types.All(value => value == types[0]);
        _lists = new(uniform ? types[0] : 0, uniform ? null : System.Array.AsReadOnly(types),
            levels is { } copied && copied.Any(level => level != 0) ? System.Array.AsReadOnly(copied) : null);
        Notify(nameof(ListType));
        Notify(nameof(ParagraphListTypes));
        Notify(nameof(ParagraphListLevels));
        Notify(nameof(FormattedText));
    }

    // A bullet or number is one numbering context per depth; a non-list paragraph
    // breaks continuation at that depth. Invalid promoted levels normalize downward.
    private static void NormalizeListLevels(IReadOnlyList<int> types, int[]? levels)
    {
        // Tracks, for each requested level, the normalized level of the latest list paragraph
        // there, with -1 for none.
        if (levels is null) return;
        Span<int> previous = stackalloc int[MaximumListLevel + 1];
        previous.Fill(-1);
        for (var i = 0; i < levels.Length; i++)
        {
            // A plain paragraph is forced to level 0 and breaks every nesting chain after it.
            if (types[i] == 0)
            {
                levels[i] = 0;
                previous.Fill(-1);
                continue;
            }
            var level = Math.Clamp(levels[i], 0, MaximumListLevel);
            // Looks for the nearest shallower level that still has an open item: with types [1,1]
            // and levels [0,2], the second item finds nothing at level 1, falls back to level 0,
            // and becomes level 1, giving [0,1]. A lone item at level 2 has no parent and becomes
            // 0.
            var parent = level - 1;
            while (parent >= 0 && previous[parent] < 0) parent--;
            var normalized = parent < 0 ? 0 : previous[parent] + 1;
            levels[i] = normalized;
            previous[level] = normalized;
            previous.Slice(level + 1).Fill(-1);
        }
    }

    /// <summary>
    /// Checks that levels has one entry per paragraph, plain paragraphs are at level 0, and each
    /// list paragraph is at most one level deeper than the previous list paragraph, with a plain
    /// paragraph resetting so the next item must be at 0. [0,1,1,0] passes, while [0,2] and [0,1,3]
    /// fail. Null levels are always valid.
    /// </summary>
    public static bool AreValidListLevels(int count, int listType, IReadOnlyList<int>? types, IReadOnlyList<int>? levels)
    {
        if (levels is null) return true;
        if (levels.Count != count) return false;
        var previous = -1;
        for (var i = 0; i < levels.Count; i++)
        {
            // Missing per-paragraph types fall back to the uniform listType.
            var type = types is not null && i < types.Count ? types[i] : listType;
            var level = levels[i];
            if (level is < 0 or > MaximumListLevel || (type == 0 ? level != 0 : level > previous + 1)) return false;
            previous = type == 0 ? -1 : level;
        }
        return true;
    }

    // Keep paragraph selectors attached to content through insertion, deletion,
    // and IME replacement.
    private void RemapParagraphLists(string replacement)
    {
        // Nothing to remap when the text is unchanged or when lists are uniform with no levels.
        var lists = _lists;
        if (string.Equals(replacement, _text, StringComparison.Ordinal)
            || (lists.Types is null && lists.Levels is null)) return;
        // Measures the common prefix and then a common suffix that may not overlap it: old
        // "ab\ncd" and new "ab\nXcd" give prefix 3 and suffix 2.
        var prefix = 0;
        while (prefix < _text.Length && prefix < replacement.Length && _text[prefix] == replacement[prefix]) prefix++;
        var suffix = 0;
        // The suffix is bounded by both remaining lengths so it cannot overlap the prefix in
        // either string.
        while (suffix < _text.Length - prefix && suffix < replacement.Length - prefix
            && _text[_text.Length - 1 - suffix] == replacement[replacement.Length - 1 - suffix])
            suffix++;
        _lists = MapParagraphLists(replacement, prefix, suffix, lists);
    }

    /// <summary>
    /// Maps each new paragraph start back into the old text: in the prefix it stays, in the suffix
    /// it shifts by the length difference, and inside the replaced middle it maps to the prefix
    /// end. Old "a\nb" edited to "a\nX\nb" gives prefix 2 and suffix 1; new starts 0, 2 and 4 map
    /// to old positions 0, 2 and 2, so both later paragraphs inherit old paragraph 1's list
    /// settings.
    /// </summary>
    private ParagraphLists MapParagraphLists(string replacement, int prefix, int suffix, ParagraphLists previous)
    {
        var oldParagraphs = EnumerateParagraphs(_text).ToArray();
        var newParagraphs = EnumerateParagraphs(replacement).ToArray();
        var sources = new int[newParagraphs.Length];
        // Marks which old paragraphs still have at least one new paragraph drawing from them; the
        // rest were deleted.
        var overlapped = new bool[oldParagraphs.Length];
        var scan = 0;
        for (var i = 0; i < sources.Length; i++)
        {
            var position = newParagraphs[i].Start;
            // The mapped positions rise monotonically, so scan only moves forward and the search
            // is linear overall.
            var mapped = position < prefix ? position
                : position >= replacement.Length - suffix ? position + _text.Length - replacement.Length : prefix;
            while (scan + 1 < oldParagraphs.Length && oldParagraphs[scan + 1].Start <= mapped) scan++;
            sources[i] = scan;
            overlapped[scan] = true;
        }
        // Each new paragraph copies the type of its source old paragraph.
        var types = previous.Types is null ? null : sources.Select(source => previous.Types[source]).ToArray();
        int[]? levels = null;
        // Before copying levels, each old item is raised one level for every ancestor that was
        // deleted: old levels [0,1,2] with paragraph 1 removed leaves paragraph 2 with one missing
        // ancestor, so it is promoted to 1.
        if (previous.Levels is { } sourceLevels)
        {
            var promoted = new int[oldParagraphs.Length];
            Span<int> previousAtLevel = stackalloc int[MaximumListLevel + 1];
            previousAtLevel.Fill(-1);
            for (var i = 0; i < promoted.Length; i++)
            {
                if ((previous.Types?[i] ?? previous.Type) == 0) { previousAtLevel.Fill(-1); continue; }
                var level = sourceLevels[i];
                var removedParents = 0;
                // Counts deleted ancestors among the nearest open item at each shallower level.
                for (var ancestor = 0; ancestor < level; ancestor++)
                    if (previousAtLevel[ancestor] >= 0 && !overlapped[previousAtLevel[ancestor]])
                        removedParents++;
                promoted[i] = level - removedParents;
                previousAtLevel[level] = i;
                previousAtLevel.Slice(level + 1).Fill(-1);
            }
            // New paragraphs take their source's promoted level, and normalization then repairs
            // any remaining gaps.
            levels = sources.Select(source => promoted[source]).ToArray();
            NormalizeListLevels(types ?? sources.Select(_ => previous.Type).ToArray(), levels);
        }
        // The uniform type is carried over unchanged; all-zero levels are stored as null.
        return new(previous.Type, types is null ? null : System.Array.AsReadOnly(types),
            levels is null || !levels.Any(level => level != 0) ? null : System.Array.AsReadOnly(levels));
    }

    /// <summary>Format each paragraph based on its per-paragraph type (Google-style).</summary>
    public static string FormatListText(string text, int listType, IReadOnlyList<int>? paragraphTypes)
        => FormatListText(text, listType, paragraphTypes, null);

    /// <summary>Ordered paragraph content, its effective type, level, and per-level ordinal.</summary>
    public static IEnumerable<(int Start, int Length, int Type, int Level, int Number)> EnumerateListParagraphs(
        string text, int listType, IReadOnlyList<int>? paragraphTypes = null, IReadOnlyList<int>? paragraphLevels = null)
    {
        // Tracks the running number and last type per level; number is 0 for bullet and plain
        // paragraphs.
        var numbers = new int[MaximumListLevel + 1];
        var types = new int[MaximumListLevel + 1];
        var index = 0;
        foreach (var (start, length) in EnumerateParagraphs(text))
        {
            var type = paragraphTypes is not null && index < paragraphTypes.Count ? paragraphTypes[index] : listType;
            // Plain paragraphs are always treated as level 0 regardless of stored levels.
            var level = type != 0 && paragraphLevels is not null && index < paragraphLevels.Count ? paragraphLevels[index] : 0;
            if (type == 0)
            {
                // A plain paragraph ends the list, so numbering restarts at every level
                // afterwards.
                Array.Clear(numbers);
                Array.Clear(types);
            }
            else
            {
                // Entering or returning to a level clears the counters of all deeper levels.
                Array.Clear(numbers, level + 1, MaximumListLevel - level);
                Array.Clear(types, level + 1, MaximumListLevel - level);
                // A numbered item continues only if the previous item at this level was also
                // numbered: types [2,2,1,2] at level 0 number as 1, 2, 0, 1, and levels [0,1,1,0]
                // all numbered give 1, 1, 2, 2.
                numbers[level] = type == 2 ? types[level] == 2 ? numbers[level] + 1 : 1 : 0;
                types[level] = type;
            }
            yield return (start, length, type, level, numbers[level]);
            index++;
        }
    }

    /// <summary>
    /// Without per-paragraph data the simple uniform formatter is used; otherwise paragraphs are
    /// rejoined with "\n" whatever their original break characters, each prefixed by its marker.
    /// "a\r\nb" with types [1,2] gives "• a\n1. b"; levels affect numbering but are not rendered as
    /// indentation.
    /// </summary>
    public static string FormatListText(string text, int listType, IReadOnlyList<int>? paragraphTypes, IReadOnlyList<int>? paragraphLevels)
    {
        if (paragraphTypes is null && paragraphLevels is null) return FormatListText(text, listType);
        var result = new StringBuilder();
        var first = true;
        foreach (var paragraph in EnumerateListParagraphs(text, listType, paragraphTypes, paragraphLevels))
        {
            if (!first) result.Append('\n');
            if (paragraph.Type == 1) result.Append("• ");
            else if (paragraph.Type == 2) result.Append(paragraph.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(". ");
            result.Append(text, paragraph.Start, paragraph.Length);
            first = false;
        }
        return result.ToString();
    }

    /// <summary>Math ink answer metadata bound to this text.</summary>
    public CallaVia.Studio.Domain.MathInk.MathInkAnswerMetadata? MathInkAnswer
    {
        get => _mathInkAnswer;
        set
        {
            // Assigning an equal value returns without notifying.
            if (_mathInkAnswer == value) return;
            _mathInkAnswer = value;
            Notify();
        }
    }

    private void ExportMathInkAnswer(Dictionary<string, object> bag)
    {
        // The answer is exported with three string fields plus an optional equation entry, which
        // ImportMathInkAnswer checks by exact key count.
        if (MathInkAnswer is not { } answer) return;
        var payload = new Dictionary<string, object>
        {
            ["latex"] = answer.Latex,
            ["value"] = answer.Value,
            ["fingerprint"] = answer.Fingerprint,
        };
        if (answer.Equation is { } equation)
        {
            var item = new Dictionary<string, object>
            {
                ["latex"] = equation.Latex,
                ["fingerprint"] = equation.Fingerprint,
                ["sourceIds"] = equation.SourceIds.ToArray(),
            };
            // isPending is written only when true, so the equation entry holds three or four keys.
            if (equation.IsPending) item["isPending"] = true;
            payload["equation"] = item;
        }
        bag["mathInkAnswer"] = payload;
    }

    private void ImportMathInkAnswer(Dictionary<string, object> bag)
    {
        // An absent key clears any existing answer.
        if (!bag.TryGetValue("mathInkAnswer", out var value)) { MathInkAnswer = null; return; }
        // The entry must hold exactly latex, value and fingerprint, plus equation when present;
        // any extra key makes the count check fail.
        if (value is not Dictionary<string, object> item
            || item.Count != (item.ContainsKey("equation") ? 4 : 3)
            || item.GetValueOrDefault("latex") is not string latex
            || item.GetValueOrDefault("value") is not string resultValue
            || item.GetValueOrDefault("fingerprint") is not string fingerprint)
            throw new InvalidDataException("Invalid math ink answer metadata.");
        try
        {
            Domain.MathInk.MathInkEquationDependency? equation = null;
            if (item.TryGetValue("equation", out var equationValue))
            {
                // sourceIds is matched as IReadOnlyList<object>, which both a deserialized
                // List<object> and, through array covariance, the string[] written by
                // ExportMathInkAnswer satisfy; every element must be a string.
                if (equationValue is not Dictionary<string, object> equationItem
                    || equationItem.Count != (equationItem.ContainsKey("isPending") ? 4 : 3)
                    || (equationItem.TryGetValue("isPending", out var pendingValue) && pendingValue is not bool)
                        || equationItem.GetValueOrDefault("latex") is not string equationLatex
                        || equationItem.GetValueOrDefault("fingerprint") is not string equationFingerprint
                        || equationItem.GetValueOrDefault("sourceIds") is not IReadOnlyList<object> ids
                        || ids.Any(id => id is not string))
                    throw new InvalidDataException("Invalid math ink equation dependency.");
                equation = new(equationLatex, equationFingerprint, ids.Cast<string>(),
                    equationItem.GetValueOrDefault("isPending") is bool pending && pending);
            }
            // ArgumentException thrown while building the metadata is rethrown as
            // InvalidDataException, matching the other import failures.
            MathInkAnswer = new(latex, resultValue, fingerprint, equation);
        }
        catch (ArgumentException ex) { throw new InvalidDataException("Invalid math ink answer metadata.", ex); }
    }

    /// <summary>Optional native semantic/editing model. Null means plain text properties own the normal editor path.</summary>
    public PdfTextAppearance? PdfAppearance => _pdfAppearance;

    /// <summary>True while original glyphs are frozen and no selected replacement font has drawn edited text.</summary>
    public bool RequiresReplacementFont => _pdfAppearance != null;

    /// <summary>Chooses an installed replacement font and invalidates the frozen source appearance in one batch.</summary>
    public void UseReplacementFont(string family)
    {
        // The explicit SetPdfAppearance(null) is needed because the FontFamily setter returns
        // early when the family is unchanged and would then leave the appearance in place. The
        // batch makes both changes publish once.
        ArgumentException.ThrowIfNullOrWhiteSpace(family);
        using var _ = BeginBatch();
        SetPdfAppearance(null);
        FontFamily = family;
    }

    public void SetPdfAppearance(PdfTextAppearance? appearance)
    {
        // Assigning the current value does nothing; otherwise both PdfAppearance and the derived
        // RequiresReplacementFont are announced.
        if (_pdfAppearance == appearance) return;
        _pdfAppearance = appearance;
        Notify(nameof(PdfAppearance));
        Notify(nameof(RequiresReplacementFont));
    }

    private void ExportPdfAppearance(Dictionary<string, object> bag)
    {
        // Writes the image path plus the source document path, page and region of the fragment.
        if (_pdfAppearance is not { } appearance) return;
        bag["pdfTextImagePath"] = appearance.ImagePath;
        var source = appearance.Source;
        bag["pdfFragmentSourcePath"] = source.Path;
        bag["pdfFragmentPage"] = (double)source.Page;
        bag["pdfFragmentX"] = source.Region.X;
        bag["pdfFragmentY"] = source.Region.Y;
        bag["pdfFragmentWidth"] = source.Region.Width;
        bag["pdfFragmentHeight"] = source.Region.Height;
    }

    private void ImportPdfAppearance(Dictionary<string, object> bag)
    {
        // An absent image path leaves the appearance cleared by ImportProperties; a present one
        // must be a non-blank string.
        if (!bag.TryGetValue("pdfTextImagePath", out var value)) return;
        if (value is not string imagePath || string.IsNullOrWhiteSpace(imagePath))
            throw new ArgumentException("Invalid PDF text appearance.", nameof(bag));
        // The source fragment is parsed from the same dictionary by an ImageProperties instance;
        // if it yields no fragment the import throws.
        var image = new ImageProperties();
        image.ImportProperties(bag);
        SetPdfAppearance(new PdfTextAppearance(imagePath, image.PdfFragment ?? throw new ArgumentException("Missing PDF text source.", nameof(bag))));
    }

    /// <summary>Returns the Unicode text-element range containing/nearest the incoming selection.</summary>
    public (int Start, int Length) NormalizeTextRange(int anchor, int focus)
    {
        if (anchor < 0 || focus < 0 || anchor > Text.Length || focus > Text.Length)
            throw new ArgumentOutOfRangeException(nameof(anchor));
        var boundaries = StringInfo.ParseCombiningCharacters(Text);
        var start = SnapBoundary(boundaries, Text.Length, Math.Min(anchor, focus), forward: false);
        var end = anchor == focus ? start : SnapBoundary(boundaries, Text.Length, Math.Max(anchor, focus), forward: true);
        return (start, end - start);
    }

    /// <summary>Nullable value plus whether the bounded selection spans multiple formatting runs.</summary>
    public (T? Value, bool Mixed) GetRangeValue<T>(int start, int length, Func<TextRun, T> selector)
    {
        // An empty selection reads the run before the caret so typing continues in the preceding
        // style, or the first run at position 0. Otherwise Mixed is true when the overlapped runs
        // disagree and Value is the first run's value.
        ArgumentNullException.ThrowIfNull(selector);
        if (start < 0 || length < 0 || start > Text.Length - length)
            throw new ArgumentOutOfRangeException(nameof(start));
        if (length == 0) return (selector(GetRunAt(start > 0 ? start - 1 : 0)), false);
        var range = NormalizeTextRange(start, start + length);
        T? value = default;
        var found = false;
        var offset = 0;
        // Without runs, the whole text is treated as one plain run.
        foreach (var run in Runs ?? [new TextRun(Text)])
        {
            var end = offset + run.Text.Length;
            if (offset < range.Start + range.Length && end > range.Start)
            {
                var current = selector(run);
                if (found && !EqualityComparer<T?>.Default.Equals(value, current)) return (value, true);
                value = current;
                found = true;
            }
            offset = end;
        }
        return (value, false);
    }

    /// <summary>Removes manual character color/font overrides while retaining the text and paragraph layout.</summary>
    public void ClearRangeFormatting(int start, int length)
        => FormatRange(start, length, run => new TextRun(run.Text));

    public TextRun GetRunAt(int position)
    {
        // Positions are clamped to the last character, so a caret at the end reads the final run;
        // without runs a plain run of the whole text is returned.
        position = Math.Clamp(position, 0, Math.Max(0, Text.Length - 1));
        var offset = 0;
        foreach (var run in Runs ?? [])
        {
            offset += run.Text.Length;
            if (position < offset) return run;
        }
        return new TextRun(Text);
    }

    /// <summary>Applies the returned format to the runs overlapping [start,length).</summary>
    public void FormatRange(int start, int length, Func<TextRun, TextRun> format)
    {
        // Snaps the range outward to graphemes, splits each overlapped run into before, middle and
        // after parts and applies format only to the middle. Bold "hello" formatted over (1,3)
        // becomes "h", "ell", "o"; AppendRun then merges neighbours whose formatting ended up
        // equal.
        ArgumentNullException.ThrowIfNull(format);
        if (start < 0 || length < 0 || start > Text.Length - length)
            throw new ArgumentOutOfRangeException(nameof(start));
        if (length == 0) return;
        var end = start + length;
        var boundaries = StringInfo.ParseCombiningCharacters(Text);
        start = SnapBoundary(boundaries, Text.Length, start, forward: false);
        end = SnapBoundary(boundaries, Text.Length, end, forward: true);
        var output = new List<TextRun>();
        var offset = 0;
        foreach (var run in Runs ?? [new TextRun(Text)])
        {
            var end0 = offset + run.Text.Length;
            var left = Math.Clamp(start - offset, 0, run.Text.Length);
            var right = Math.Clamp(end - offset, 0, run.Text.Length);
            if (right <= left) AppendRun(output, run);
            else
            {
                // The formatted middle keeps its original text even if format returns a run with
                // different text, so formatting cannot change content.
                AppendRun(output, run with { Text = run.Text[..left] });
                var middle = run with { };
                middle.Text = run.Text[left..right];
                AppendRun(output, format(middle) with { Text = middle.Text });
                AppendRun(output, run with { Text = run.Text[right..] });
            }
            offset = end0;
        }
        // Leaves the text unchanged, so paragraph layout and list metadata survive;
        // ApplyEditedRuns skips the update when the runs are unchanged.
        ApplyEditedRuns(output);
    }

    /// <summary>Replaces a plain-text edit without discarding formatting spans on unchanged paragraphs.</summary>
    public void EditTextPreservingRuns(string text)
    {
        // Plain text edits go straight to the Text setter; with runs present, the change is
        // narrowed to a common prefix and suffix and only the middle is replaced, so formatting
        // outside it is kept.
        ArgumentNullException.ThrowIfNull(text);
        if (string.Equals(Text, text, StringComparison.Ordinal)) return;
        if (!HasRuns)
        {
            Text = text;
            return;
        }
        if (RequiresReplacementFont)
            throw new InvalidOperationException("Choose a replacement font before editing PDF text.");
        // First takes the raw common prefix; the loop below pulls it back until it is a grapheme
        // boundary in both the old and the new string.
        var prefix = 0;
        while (prefix < Text.Length && prefix < text.Length && Text[prefix] == text[prefix]) prefix++;
        var matchedPrefix = prefix;
        var oldBoundaries = StringInfo.ParseCombiningCharacters(Text);
        var replacementBoundaries = StringInfo.ParseCombiningCharacters(text);
        int start;
        // Snapping in one string can land inside a cluster of the other, so the loop repeats until
        // both agree; prefix only decreases, which guarantees it stops.
        while (true)
        {
            start = Math.Min(SnapBoundary(oldBoundaries, Text.Length, prefix, forward: false),
                SnapBoundary(replacementBoundaries, text.Length, prefix, forward: false));
            if (start == prefix) break;
            prefix = start;
        }
        var suffix = 0;
        while (suffix < Text.Length - prefix && suffix < text.Length - prefix
            && Text[^(suffix + 1)] == text[^(suffix + 1)]) suffix++;
        // The suffix shrinks until its start is a grapheme boundary in both strings.
        while (suffix > 0
            && (SnapBoundary(oldBoundaries, Text.Length, Text.Length - suffix, forward: true) != Text.Length - suffix
                || SnapBoundary(replacementBoundaries, text.Length, text.Length - suffix, forward: true) != text.Length - suffix))
            suffix--;
        // If the prefix had to retreat into a cluster, the inserted text takes the style of the
        // run at the new prefix rather than the run before it.
        ReplaceTextRange(prefix, Text.Length - suffix - prefix,
            text[prefix..^suffix], prefix < matchedPrefix ? GetRunAt(prefix) : null);
    }

    /// <summary>
    /// The insertion style defaults to the run containing the character before the range, or the
    /// first run at position 0, so inserted text continues the preceding formatting.
    /// </summary>
    public void ReplaceTextRange(int start, int length, string insertedText, TextRun? insertionStyle = null)
    {
        ArgumentNullException.ThrowIfNull(insertedText);
        if (start < 0 || length < 0 || start > Text.Length - length) throw new ArgumentOutOfRangeException(nameof(start));
        var range = NormalizeTextRange(start, start + length);
        insertionStyle ??= GetRunAt(range.Start > 0 ? range.Start - 1 : 0);
        ReplaceRunsRange(range.Start, range.Length, [insertionStyle with { Text = insertedText }]);
    }

    /// <summary>
    /// Returns copies of the overlapped run pieces with their formatting, merged where adjacent
    /// pieces match, after snapping the range to graphemes.
    /// </summary>
    public IReadOnlyList<TextRun> GetRunsRange(int start, int length)
    {
        if (start < 0 || length < 0 || start > Text.Length - length) throw new ArgumentOutOfRangeException(nameof(start));
        var range = NormalizeTextRange(start, start + length);
        var output = new List<TextRun>();
        var offset = 0;
        foreach (var run in Runs ?? [new TextRun(Text)])
        {
            var left = Math.Clamp(range.Start - offset, 0, run.Text.Length);
            var right = Math.Clamp(range.Start + range.Length - offset, 0, run.Text.Length);
            if (right > left) AppendRun(output, run with { Text = run.Text[left..right] });
            offset += run.Text.Length;
        }
        return output;
    }

    public void ReplaceRunsRange(int start, int length, IReadOnlyList<TextRun> insertedRuns)
        => ReplaceRunsRange(start, length, insertedRuns, null, null);

    public void ReplaceRunsRange(int start, int length, IReadOnlyList<TextRun> insertedRuns, IReadOnlyList<int>? insertedParagraphTypes)
        => ReplaceRunsRange(start, length, insertedRuns, insertedParagraphTypes, null);

    /// <summary>
    /// All validation happens before anything is modified: run count, null runs, paragraph types
    /// matching the inserted text's paragraph count, levels requiring types and forming a valid
    /// hierarchy, the PDF edit lock and the range bounds.
    /// </summary>
    public void ReplaceRunsRange(int start, int length, IReadOnlyList<TextRun> insertedRuns,
        IReadOnlyList<int>? insertedParagraphTypes, IReadOnlyList<int>? insertedParagraphLevels)
    {
        ArgumentNullException.ThrowIfNull(insertedRuns);
        if (insertedRuns.Count > MaximumRichRuns)
            throw new ArgumentException("Rich text exceeds the formatting limit.", nameof(insertedRuns));
        foreach (var run in insertedRuns)
            if (run is null || run.Text is null)
                throw new ArgumentException("Rich text contains a null run or text.", nameof(insertedRuns));
        var insertedText = insertedParagraphTypes is null ? null
            : string.Concat(insertedRuns.Select(run => run.Text));
        if (insertedParagraphTypes is not null
            && (insertedParagraphTypes.Any(type => type is < 0 or > 2)
                || insertedParagraphTypes.Count != EnumerateParagraphs(insertedText!).Count()))
            throw new ArgumentException("Rich text contains invalid paragraph metadata.", nameof(insertedParagraphTypes));
        if (insertedParagraphLevels is not null
            && (insertedParagraphTypes is null || !AreValidListLevels(insertedParagraphTypes.Count, 0, insertedParagraphTypes, insertedParagraphLevels)))
            throw new ArgumentException("Rich text contains invalid list hierarchy.", nameof(insertedParagraphLevels));
        if (RequiresReplacementFont)
            throw new InvalidOperationException("Choose a replacement font before editing PDF text.");
        if (start < 0 || length < 0 || start > Text.Length - length) throw new ArgumentOutOfRangeException(nameof(start));
        var boundaries = StringInfo.ParseCombiningCharacters(Text);
        // A collapsed range snaps its end backward with its start, so an insertion point never
        // widens into a deletion.
        var end = length == 0 ? SnapBoundary(boundaries, Text.Length, start, false)
            : SnapBoundary(boundaries, Text.Length, start + length, true);
        start = SnapBoundary(boundaries, Text.Length, start, false);
        var output = new List<TextRun>();
        var offset = 0;
        var inserted = false;
        // Keeps each run's part before start and after end, and inserts the new runs once at the
        // first run reaching start. Runs "ab" and "cd" with (1,2) replaced by "X" give "a", "X",
        // "d".
        foreach (var run in Runs ?? [new TextRun(Text)])
        {
            var left = Math.Clamp(start - offset, 0, run.Text.Length);
            AppendRun(output, run with { Text = run.Text[..left] });
            if (!inserted && offset + run.Text.Length >= start)
            {
                foreach (var replacement in insertedRuns) AppendRun(output, replacement);
                inserted = true;
            }
            var right = Math.Clamp(end - offset, 0, run.Text.Length);
            AppendRun(output, run with { Text = run.Text[right..] });
            offset += run.Text.Length;
        }
        // Run boundaries that fall inside a grapheme cluster are moved forward so no cluster is
        // split between runs.
        var normalized = NormalizeGraphemeRuns(output);
        ValidateRuns(normalized);
        var lists = _lists;
        var editedText = string.Concat(output.Select(run => run.Text));
        // Paragraph layout and list metadata are mapped with the same start and end, so both
        // follow the edit consistently.
        var mappedParagraphs = MapEditedParagraphs(editedText, start, end);
        var mappedLists = lists.Types is null && lists.Levels is null ? lists
            : MapParagraphLists(editedText, start, Text.Length - end, lists);
        var mappedTypes = mappedLists.Types;
        var mappedLevels = mappedLists.Levels?.ToArray();
        int[]? types = null;
        // Each paragraph of the inserted text overwrites the type and level of the edited
        // paragraph it lands in, overriding what MapParagraphLists inferred.
        if (insertedParagraphTypes is not null)
        {
            var editedParagraphText = string.Concat(output.Select(run => run.Text));
            var editedParagraphs = EnumerateParagraphs(editedParagraphText).ToArray();
            types = new int[editedParagraphs.Length];
            mappedLevels ??= new int[editedParagraphs.Length];
            for (var i = 0; i < types.Length; i++) types[i] = mappedTypes?[i] ?? lists.Type;
            var previousParagraph = 0;
            var insertedParagraph = 0;
            foreach (var insertedSegment in EnumerateParagraphs(insertedText!))
            {
                // An empty inserted text changes nothing, and the empty segment after a trailing
                // break is applied only when it lands at the very end of the edited text.
                var position = start + insertedSegment.Start;
                while (previousParagraph + 1 < editedParagraphs.Length
                    && editedParagraphs[previousParagraph + 1].Start <= position) previousParagraph++;
                // A range edit is a transform of each overlapped paragraph.
                if (insertedText!.Length > 0 && (insertedSegment.Start < insertedText.Length || position == editedParagraphText.Length))
                {
                    types[previousParagraph] = insertedParagraphTypes[insertedParagraph];
                    mappedLevels[previousParagraph] = insertedParagraphLevels?[insertedParagraph] ?? 0;
                }
                insertedParagraph++;
            }
        }
        // A batch is opened only when layout or list metadata change too, so runs and their
        // metadata publish together; a nullable scope left null disposes nothing.
        using var batch = mappedParagraphs is null && lists.Types is null && lists.Levels is null && types is null ? (BatchScope?)null : BeginBatch();
        // Deleting everything goes through the Text setter, which also clears runs and layout.
        if (normalized.Count == 0) Text = string.Empty;
        else ApplyEditedRuns(normalized);
        // Layout is set after the runs because SetParagraphs validates against the new text;
        // earlier steps may have cleared it.
        if (mappedParagraphs is not null) SetParagraphs(mappedParagraphs);
        if (types is not null) PublishParagraphLists(types, mappedLevels);
        else if (lists.Types is not null || lists.Levels is not null)
        {
            NormalizeListLevels(mappedTypes ?? EnumerateParagraphs(editedText).Select(_ => lists.Type).ToArray(), mappedLevels);
            // Stored directly without notifying because the batch opened above is active whenever
            // list metadata exists.
            _lists = new(lists.Type, mappedTypes, mappedLevels is { } levels && levels.Any(level => level != 0) ? System.Array.AsReadOnly(levels) : null);
        }
    }

    /// <summary>
    /// Rebuilds layout entries for the edited text, returning null when there is no layout. Each
    /// new paragraph finds its source entry by the same prefix/suffix position mapping; paragraphs
    /// mapping into a gap between entries get none.
    /// </summary>
    private List<TextParagraph>? MapEditedParagraphs(string replacement, int start, int end)
    {
        if (_paragraphs is not { Count: > 0 } paragraphs) return null;
        var mapped = new List<TextParagraph>();
        var sourceIndex = 0;
        var lastSource = -1;
        var originalSuffixStart = replacement.Length - (_text.Length - end);
        foreach (var (segmentStart, segmentLength) in EnumerateParagraphs(replacement))
        {
            // An empty result maps to the edit start.
            var sourcePosition = replacement.Length == 0 ? start
                : segmentStart < start ? segmentStart
                : segmentStart >= originalSuffixStart ? segmentStart + _text.Length - replacement.Length : start;
            while (sourceIndex + 1 < paragraphs.Count && paragraphs[sourceIndex + 1].Start <= sourcePosition) sourceIndex++;
            var source = paragraphs[sourceIndex];
            // A paragraph mapped outside its source entry gets no layout and breaks merging with
            // the next paragraph.
            if (sourcePosition < source.Start || sourcePosition > source.Start + source.Length)
            {
                lastSource = -1;
                continue;
            }
            // Measures the break before this paragraph, two characters for CRLF, to decide whether
            // the break itself lies inside the edited range.
            var newlineLength = segmentStart >= 2 && replacement[segmentStart - 2] == '\r' && replacement[segmentStart - 1] == '\n' ? 2 : 1;
            var insideEditedRange = segmentStart > start && segmentStart - newlineLength < originalSuffixStart;
            // Consecutive paragraphs from one source merge into a single entry unless the break
            // between them came from the edit, in which case the new paragraph gets its own copy
            // of the source layout.
            if (lastSource == sourceIndex && !insideEditedRange)
            {
                var last = mapped[^1];
                mapped[^1] = last with { Length = segmentStart + segmentLength - last.Start };
            }
            else
            {
                mapped.Add(source with { Start = segmentStart, Length = segmentLength });
                if (mapped.Count > MaximumRichRuns)
                    throw new ArgumentException("Rich text exceeds the paragraph formatting limit.");
            }
            lastSource = sourceIndex;
        }
        return mapped;
    }

    private void ApplyEditedRuns(List<TextRun> runs)
    {
        // A single run equal to a plain TextRun of its own text, on an element without runs, stays
        // plain text through the Text setter instead of creating a run list.
        if (Runs is null && runs.Count == 1 && runs[0] == new TextRun(runs[0].Text))
        {
            Text = runs[0].Text;
            return;
        }
        // Identical run lists are not reassigned, which avoids a redundant notification.
        if (Runs is { } existing && existing.SequenceEqual(runs)) return;
        SetRuns(runs);
    }

    private static List<TextRun> NormalizeGraphemeRuns(List<TextRun> runs)
    {
        var text = string.Concat(runs.Select(run => run.Text));
        var boundaries = StringInfo.ParseCombiningCharacters(text);
        var normalized = new List<TextRun>();
        var offset = 0;
        var previousBoundary = 0;
        foreach (var run in runs)
        {
            offset += run.Text.Length;
            var boundary = SnapBoundary(boundaries, text.Length, offset, forward: true);
            // A run swallowed entirely by the previous snap is skipped.
            if (boundary <= previousBoundary) continue;
            var output = run with { };
            output.Text = text[previousBoundary..boundary];
            AppendRun(normalized, output);
            previousBoundary = boundary;
        }
        return normalized;
    }

    private static void AppendRun(List<TextRun> result, TextRun run)
    {
        // Empty runs are dropped so they never appear in stored run lists.
        if (run.Text.Length == 0) return;
        // Compares the formatting by giving the previous run this run's text; equal records mean
        // the same style, so the texts are concatenated into one run.
        if (result.Count > 0 && result[^1] with { Text = run.Text } == run)
            result[^1] = run with { Text = result[^1].Text + run.Text };
        else
            result.Add(run);
    }

    /// <summary>
    /// Boundaries are the ascending cluster starts from StringInfo.ParseCombiningCharacters, and
    /// the text end also counts as a boundary. With [0,2,3] and length 4, offset 1 snaps back to 0
    /// or forward to 2, and offset 3 stays 3.
    /// </summary>
    private static int SnapBoundary(int[] boundaries, int textLength, int offset, bool forward)
    {
        if (offset == textLength) return offset;
        var index = Array.BinarySearch(boundaries, offset);
        if (index >= 0) return offset;
        index = ~index;
        // BinarySearch returned the complement of the next larger element's index, so the previous
        // entry is the cluster start before the offset.
        if (!forward) return index <= 0 ? 0 : boundaries[index - 1];
        return index >= boundaries.Length ? textLength : boundaries[index];
    }

    /// <summary>
    /// Layout snapshot. Metrics, styled spans and paragraph layout are captured together
    /// so a restore never applies a half-restored node.
    /// </summary>
    public readonly record struct LayoutSnapshot(
        float FontSize,
        float InsetX,
        float InsetY,
        float InsetOffsetX,
        float InsetOffsetY,
        float LineSpacing,
        float LetterSpacing,
        double ScrollOffsetY,
        IReadOnlyList<TextRun>? Runs,
        IReadOnlyList<TextParagraph>? Paragraphs,
        float? KerningMinimumSize = null,
        float GlyphAdvanceQuantum = 0f);

    /// <summary>
    /// Captures the current field values together, including the run and layout references, so a
    /// later scale or restore works from one consistent state.
    /// </summary>
    public LayoutSnapshot CaptureLayoutSnapshot() => new(
        _fontSize, _insetX, _insetY, _insetOffsetX, _insetOffsetY, _lineSpacing, _letterSpacing,
        _scrollOffsetY, _runs, _paragraphs, _kerningMinimumSize, _glyphAdvanceQuantum);

    /// <summary>Scales a captured native layout without ever reading produced RGBA pixels.</summary>
    public void ScaleLayoutFromSnapshot(in LayoutSnapshot original, double factor)
    {
        // Always scales from the captured original rather than the current state, so repeated
        // calls do not compound: factor 2 then 1.5 yields the original times 1.5. Non-finite or
        // non-positive factors are ignored, and factor 1 restores the original unless nothing
        // differs.
        if (!double.IsFinite(factor) || factor <= 0 || (factor == 1 && original == CaptureLayoutSnapshot())) return;
        var runs = original.Runs;
        if (factor != 1 && runs is not null)
        {
            var scaledRuns = new TextRun[runs.Count];
            for (var i = 0; i < scaledRuns.Length; i++)
            {
                // Run sizes keep a minimum of 1, kerning thresholds stay non-negative and letter
                // spacing stays within -100..500, matching ValidateRuns.
                scaledRuns[i] = runs[i] with
                {
                    FontSize = runs[i].FontSize is { } size ? ScaleMetric(size, factor, 1, float.MaxValue) : null,
                    KerningMinimumSize = runs[i].KerningMinimumSize is { } kerning ? ScaleMetric(kerning, factor, 0, float.MaxValue) : null,
                    LetterSpacing = runs[i].LetterSpacing is { } spacing ? ScaleMetric(spacing, factor, -100, 500) : null,
                };
            }
            runs = System.Array.AsReadOnly(scaledRuns);
        }
        var paragraphs = original.Paragraphs;
        if (factor != 1 && paragraphs is not null)
        {
            var scaled = new TextParagraph[paragraphs.Count];
            for (var i = 0; i < scaled.Length; i++)
            {
                var p = paragraphs[i];
                // Layout metrics are clamped to the same limits SetParagraphs enforces, so scaled
                // entries stay valid.
                scaled[i] = p with
                {
                    LeftMargin = ScaleMetric(p.LeftMargin, factor, -10000, 10000),
                    RightMargin = ScaleMetric(p.RightMargin, factor, -10000, 10000),
                    Indent = ScaleMetric(p.Indent, factor, -10000, 10000),
                    SpaceBefore = ScaleMetric(p.SpaceBefore, factor, 0, 10000),
                    SpaceAfter = ScaleMetric(p.SpaceAfter, factor, 0, 10000),
                    LineHeight = ScaleMetric(p.LineHeight, factor, 0, 10000),
                    FontSize = ScaleMetric(p.FontSize, factor, 0, 10000),
                };
            }
            paragraphs = System.Array.AsReadOnly(scaled);
        }
        // Replace all values before the single PropertyChanged notification.
        _fontSize = ScaleMetric(original.FontSize, factor, 1, float.MaxValue);
        _kerningMinimumSize = original.KerningMinimumSize is { } originalKerning ? ScaleMetric(originalKerning, factor, 0, float.MaxValue) : null;
        _glyphAdvanceQuantum = ScaleMetric(original.GlyphAdvanceQuantum, factor, 0, float.MaxValue);
        _insetX = ScaleMetric(original.InsetX, factor, 0, 10000);
        _insetY = ScaleMetric(original.InsetY, factor, 0, 10000);
        _insetOffsetX = ScaleMetric(original.InsetOffsetX, factor, -5000, 5000);
        _insetOffsetY = ScaleMetric(original.InsetOffsetY, factor, -5000, 5000);
        // Line spacing has no setter bounds, so only float range limits the scaled value.
        _lineSpacing = ScaleMetric(original.LineSpacing, factor, float.MinValue, float.MaxValue);
        _letterSpacing = ScaleMetric(original.LetterSpacing, factor, -100, 500);
        _scrollOffsetY = Math.Clamp(original.ScrollOffsetY * factor, 0, 100000);
        _runs = runs;
        _paragraphs = paragraphs;
        // Repeats the Notify suppression and publication steps by hand so the whole scale produces
        // a single event.
        if (Volatile.Read(ref _suppressCount) > 0) return;
        Interlocked.Increment(ref _contentVersion);
        ContentNotificationDispatch.Publish(Changed);
        PropertyChanged?.Invoke(this, PropertyChangedCache.Empty);
    }

    /// <summary>
    /// Multiplies in double and then clamps: an inset of 14.4 scaled by 1000 gives 14400, which is
    /// clamped to 10000.
    /// </summary>
    private static float ScaleMetric(float value, double factor, float minimum, float maximum)
        => (float)Math.Clamp(value * factor, minimum, maximum);
}
