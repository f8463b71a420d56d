using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Slides;

/// <summary>槽位对齐方式。</summary>
public enum SlotAlign { Left, Center, Right }

/// <summary>主题语义色槽位（九槽位）。</summary>
public enum PaletteRole { Background, Surface, Foreground, Muted, Border, Accent, Success, Warning, Danger }

/// <summary>
/// 版式分类。新增枚举值为前向兼容变更。
/// </summary>
public enum LayoutCategory
{
    /// <summary>
    /// Adding a category is forward compatible; code switching on it needs a default case.
    /// </summary>
    Cover, Divider, Content, Quote, Data, Diagram, Closing,
}

/// <summary>
/// One generated slide: which theme layout and palette to use, and the text for each slot role.
/// </summary>
public sealed record SlideSpec(
    string LayoutId,
    string PaletteId,
    string? Title,
    ImmutableDictionary<string, string> SlotValues,
    string? Zone = null)
{
    /// <summary>The text for each slot role, as the template resolver reads it.</summary>
    public ImmutableDictionary<string, string> SlotContent => SlotValues;
}
