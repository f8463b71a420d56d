/*
 * Event handlers for a text element's properties panel that turn changes in its editors into edits
 * of the element's text properties, mostly through MutateProperties. Letter spacing first tries
 * FormatSelection on the selected runs before falling back to MutateProperties. Each handler that
 * reads an editor value directly returns early while _updatingLayout is set, so values the code
 * pushes into the editors are not written back as edits. Font size and numeric letter spacing both
 * go to OnFontMetricChanged with a flag that tells the two apart.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Controls.Properties;

public partial class TextPropertiesPanel : UserControl
{
    private void OnAlignRightClick(object? sender, RoutedEventArgs e) => SetHAlign(TextAlignValue.Right);
    private void OnAlignTopClick(object? sender, RoutedEventArgs e) => SetVAlign(TextVerticalAlignValue.Top);
    private void OnAlignVCenterClick(object? sender, RoutedEventArgs e) => SetVAlign(TextVerticalAlignValue.Center);
    private void OnAlignBottomClick(object? sender, RoutedEventArgs e) => SetVAlign(TextVerticalAlignValue.Bottom);

    private void OnScrollbarModeChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_updatingLayout)
        {
            return;
        }
        // The raw selected index is stored, so the order of the editor's items decides the stored
        // value, and -1 is stored when nothing is selected.
        MutateProperties(p => p.ScrollbarMode = ScrollbarModeEditor.SelectedIndex);
    }

    private void OnLineSpacingChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_updatingLayout)
        {
            return;
        }
        // A cleared NumericUpDown has a null Value, and then no change is made.
        if (LineSpacingEditor.Value is { } spacing)
        {
            MutateProperties(p => p.LineSpacing = (float)spacing);
        }
    }

    private void OnLetterSpacingChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // This event fires for every property of the slider, so only Value changes get through; a
        // null Props counts as needing a replacement font, so nothing is applied.
        if (_updatingLayout || e.Property != global::Avalonia.Controls.Primitives.RangeBase.ValueProperty || (Props?.RequiresReplacementFont ?? true))
        {
            return;
        }
        var spacing = (float)LetterSpacingEditor.Value;
        // The spacing goes to the selected runs first; only when FormatSelection returns false is
        // it set on the whole element.
        if (!FormatSelection(run => run with { LetterSpacing = spacing }))
        {
            MutateProperties(p => p.LetterSpacing = spacing);
        }
    }

    private void OnUseCustomLineHeightChanged(object? sender, RoutedEventArgs e)
    {
        if (_updatingLayout)
        {
            return;
        }
        MutateProperties(p => p.UseCustomLineHeight = UseCustomLineHeightEditor.IsChecked == true);
    }

    private void OnLineHeightChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // The filter keeps only Value changes, since other slider properties raise this event too.
        if (_updatingLayout || e.Property != global::Avalonia.Controls.Primitives.RangeBase.ValueProperty)
        {
            return;
        }
        MutateProperties(p => p.CustomLineHeightFactor = (float)LineHeightEditor.Value);
    }

    private void OnWrapChanged(object? sender, RoutedEventArgs e)
    {
        if (_updatingLayout)
        {
            return;
        }
        MutateProperties(p => p.WrapEnabled = WrapEditor.IsChecked == true);
    }

    private void OnFontSizeChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // False here and true for letter spacing lets OnFontMetricChanged tell which editor
        // changed.
        OnFontMetricChanged(false);
    }

    private void OnLetterSpacingNumericChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        OnFontMetricChanged(true);
    }

    /// <summary>
    /// A run's own family wins; otherwise the element's family is used, and the result is null when
    /// neither is set or Props is null.
    /// </summary>
    private string? FontOf(TextRun run) => run.FontFamily ?? Props?.FontFamily;

    /// <summary>
    /// Shrink only when the checkbox exists and is checked; a null checkbox, or an unchecked or
    /// indeterminate state, gives Off.
    /// </summary>
    private void UpdateAutoFitMode(TextProperties p)
        => p.AutoFit = _shrinkToFitCheck?.IsChecked == true
            ? TextAutoFit.Shrink
            : TextAutoFit.Off;
}
