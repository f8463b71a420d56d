using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Controls.Properties;

public partial class TextPropertiesPanel
{
    private ComboBox ScrollbarModeEditor => this.FindControl<ComboBox>("ScrollbarModeEditor")!;
    private NumericUpDown LineSpacingEditor => this.FindControl<NumericUpDown>("LineSpacingEditor")!;
    private Slider LetterSpacingEditor => this.FindControl<Slider>("LetterSpacingEditor")!;
    private ToggleSwitch UseCustomLineHeightEditor => this.FindControl<ToggleSwitch>("UseCustomLineHeightEditor")!;
    private Slider LineHeightEditor => this.FindControl<Slider>("LineHeightEditor")!;
    private CheckBox WrapEditor => this.FindControl<CheckBox>("WrapEditor")!;

    /// <summary>The panel's tree is built in code and registered in its name scope.</summary>
    private void InitializeComponent() => Populate(null!, this);

    /// <summary>
    /// Each font in the picker is shown in its own face. The selection box shows no family, and is
    /// built with none, when the selection mixes families or the panel has no text properties.
    /// </summary>
    private static Control CreateFontFamilyItem(string? family, INameScope scope) =>
        string.IsNullOrWhiteSpace(family) ? new TextBlock() : new TextBlock { Text = family, FontFamily = new FontFamily(family) };

    /// <summary>A run without its own family uses the text's family.</summary>
    private string GetRunFontFamily(TextRun run) => run.FontFamily ?? Props?.FontFamily ?? string.Empty;
}

/// <summary>Horizontal alignment values of text properties, as stored in projects.</summary>
internal static class TextAlignValue
{
    public const int Left = 0;
    public const int Center = 1;
    public const int Right = 2;
}

/// <summary>Vertical alignment values of text properties, as stored in projects.</summary>
internal static class TextVerticalAlignValue
{
    public const int Top = 0;
    public const int Center = 1;
    public const int Bottom = 2;
}

/// <summary>A value read over a text range, and whether the range holds more than one value.</summary>
internal readonly record struct MixedValue<T>(T Value, bool IsMixed)
{
    public bool HasMixedValue => IsMixed;
    public bool Mixed => IsMixed;

    public static implicit operator MixedValue<T>((T Value, bool IsMixed) value) => new(value.Value, value.IsMixed);
}
