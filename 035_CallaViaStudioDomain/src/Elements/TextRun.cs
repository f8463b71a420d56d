using System;
using System.Linq;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// 表示一段拥有相同格式属性的富文本片段。
/// 该类型作为值对象封装文本与其相关的排版属性（如：是否加粗、设定的颜色），不包含可变状态。
/// </summary>
/// <param name="Text">文本实际的可见字符段落。</param>
/// <param name="Bold">是否需要加粗。可选参数（只要不传即默认为假）。</param>
/// <param name="Italic">是否需要设置为斜体。可选参数（默认情况下无）。</param>
/// <param name="Underline">是否在文本下方添加下划线。可选参数（默认情况下无）。</param>
/// <param name="ColorHex">当前片段是否拥有单独的独立颜色属性（以十六进制字符串格式标识）。为 null 时表示遵从或继承原本视频预设的主色调。</param>
/// <param name="FontSize">片段独立的字体尺寸。为 null 时表示继承单一外层特效或结构的预设值。</param>
/// <param name="BaselineShift">垂直方向的基线偏移量（通常用于模拟上标或下标表现）。可选参数（默认无偏移）。</param>
/// <param name="FontFamily">该片段专门采用的字体名称。为 null 时表示兜底遵从原系统排版设定的首选字体。</param>
/// <param name="KerningMinimumSize">用于字偶间距调校的最小字号。</param>
/// <param name="FontWeight">数值化的字体重量。为 null 时代表沿用或推导自 <see cref="Bold"/> 布尔状态。</param>
/// <param name="ItalicOverride">斜体显示的强制覆盖状态。为 null 时表示继承父级外层设定。</param>
/// <param name="UnderlineOverride">下划线启用的强制覆盖状态。为 null 时表示继承父级外层设定。</param>
/// <param name="Strikethrough">是否启用中间删除线。为 null 时代表继承父级外层设定。</param>
/// <param name="FontSlant">字体倾斜状态。为 null 时表示沿用或推导自 <see cref="Italic"/> 布尔状态及常规排印。</param>
public sealed record TextRun(
    string Text,
    bool Bold = false,
    bool Italic = false,
    bool Underline = false,
    string? ColorHex = null,
    float? FontSize = null,
    float BaselineShift = 0f,
    string? FontFamily = null,
    float? KerningMinimumSize = null,
    int? FontWeight = null,
    bool? ItalicOverride = null,
    bool? UnderlineOverride = null,
    bool? Strikethrough = null,
    TextFontSlant? FontSlant = null
)
{
    public string Text { get; set; } = Text;

    /// <summary>
    /// Authoring form: <paramref name="isUnderline"/> and <paramref name="isStrikethrough"/> are
    /// explicit overrides, null inheriting the box style. Internal, so System.Text.Json binds the
    /// primary constructor, the only public one.
    /// </summary>
    internal TextRun(string text, string? color, float? fontSize = null, float baselineShift = 0f,
        string? fontFamily = null, float? kerningMinimumSize = null, int? fontWeight = null,
        bool? isUnderline = null, bool? isStrikethrough = null, TextFontSlant? fontSlant = null)
        : this(text, ColorHex: color, FontSize: fontSize, BaselineShift: baselineShift, FontFamily: fontFamily,
            KerningMinimumSize: kerningMinimumSize, FontWeight: fontWeight, UnderlineOverride: isUnderline,
            Strikethrough: isStrikethrough, FontSlant: fontSlant)
    {
    }

    /// <summary>字符间距（字距调整），如果为 null 则采用默认值。</summary>
    public float? LetterSpacing { get; init; }

    /// <summary>
    /// Bold never lowers the weight: with inherited 300 it gives 700, with inherited 900 it keeps
    /// 900. An explicit FontWeight wins over both.
    /// </summary>
    public int ResolveWeight(int inherited = 400) => FontWeight ?? (Bold ? Math.Max(700, inherited) : inherited);
    /// <summary>
    /// Any slant other than Normal counts as italic, so an oblique FontSlant also reports true.
    /// </summary>
    public bool ResolveItalic(bool inherited = false) => ResolveSlant(inherited ? TextFontSlant.Italic : TextFontSlant.Normal) != TextFontSlant.Normal;
    /// <summary>
    /// Precedence is FontSlant, then ItalicOverride (true gives Italic, false forces Normal), then
    /// the Italic flag; Italic false falls back to inherited rather than forcing Normal.
    /// </summary>
    public TextFontSlant ResolveSlant(TextFontSlant inherited = TextFontSlant.Normal) => FontSlant ?? (ItalicOverride is { } value ? value ? TextFontSlant.Italic : TextFontSlant.Normal : Italic ? TextFontSlant.Italic : inherited);
    /// <summary>
    /// Without an override the Underline flag can only add underline; it cannot clear an inherited
    /// one.
    /// </summary>
    public bool ResolveUnderline(bool inherited = false) => UnderlineOverride ?? (inherited || Underline);
    public bool ResolveStrikethrough(bool inherited = false) => Strikethrough ?? inherited;
}
