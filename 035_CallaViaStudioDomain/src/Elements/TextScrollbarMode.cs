namespace CallaVia.Studio.Domain.Elements;

/// <summary>When a text box with clipped overflow shows its scrollbar.</summary>
public enum TextScrollbarMode
{
    Auto,
    Always,
    Hidden,
    Never = Hidden,
}
