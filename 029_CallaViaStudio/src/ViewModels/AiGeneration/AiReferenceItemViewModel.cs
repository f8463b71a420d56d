/*
 * Immutable display model for one reference source: the constructor normalizes each input once,
 * and computed properties report the text length and a two-way kind badge.
 */
namespace CallaVia.Studio.ViewModels.AiGeneration;

public sealed class AiReferenceItemViewModel
{
    public AiReferenceItemViewModel(string label, string text, AiReferenceKind kind, string sourceIdentity)
    {
        // Blank or whitespace labels fall back to a fixed default; any other label is trimmed.
        Label = string.IsNullOrWhiteSpace(label) ? "Источник" : label.Trim();
        Text = text ?? string.Empty;
        Kind = kind;
        SourceIdentity = sourceIdentity ?? string.Empty;
    }

    public string Label { get; }

    public string Text { get; }

    public AiReferenceKind Kind { get; }

    public string SourceIdentity { get; }

    public int CharacterCount => Text.Length;

    /// <summary>
    /// Only Document maps to FILE; every other kind shows URL.
    /// </summary>
    public string KindLabel => Kind != AiReferenceKind.Document ? "URL" : "FILE";
}
