namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// Layout for the text range from Start spanning Length characters, with optional bullet.
/// </summary>
public sealed record TextParagraph(
    int Start,
    int Length,
    int Alignment = -1,
    float LeftMargin = 0F,
    float RightMargin = 0F,
    float Indent = 0F,
    float SpaceBefore = 0F,
    float SpaceAfter = 0F,
    float LineMultiplier = 1F,
    float LineHeight = 0F,
    float FontSize = 0F,
    string? Bullet = null)
{
    /// <summary>A paragraph's list kind, as stored in the text's per-paragraph list types.</summary>
    public enum ListType
    {
        None = 0,
        Bullet = 1,
        Numbered = 2,
    }
}
