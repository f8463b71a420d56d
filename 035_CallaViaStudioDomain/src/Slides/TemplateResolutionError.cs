/*
 * Flag set of template-resolution problems whose bits combine, so LayoutMissing | SlotMissing is
 * 5.
 */
namespace CallaVia.Studio.Domain.Slides;

/// <summary>模板解析时缺失或不支持的部分。</summary>
[System.Flags]
internal enum TemplateResolutionError
{
    None = 0,
    LayoutMissing = 1 << 0,
    PaletteMissing = 1 << 1,
    UnknownLayout = LayoutMissing,
    UnknownPalette = PaletteMissing,
    SlotMissing = 1 << 2,
    ImageSlot = 1 << 3,
}
