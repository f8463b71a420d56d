/*
 * Lets a ColorSlider opt out of perceptive rendering through an attached boolean. The static
 * constructor hooks one class handler, so every change of UseSelectedColor writes its inverse into
 * IsPerceptive, while the getter and setter only read and write the attached value.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace CallaVia.Studio.Helpers;

/// <summary>
/// Preserves the picker's perceptive spectrum while either showing linear selection or HSV Value.
/// </summary>
public sealed class ColorSpectrumValueSlider : AvaloniaObject
{
    public static readonly AttachedProperty<bool> UseSelectedColorProperty =
        AvaloniaProperty.RegisterAttached<ColorSpectrumValueSlider, ColorSlider, bool>(
            "UseSelectedColor",
            false);

    static ColorSpectrumValueSlider()
    {
        UseSelectedColorProperty.Changed.AddClassHandler<ColorSlider>((slider, change) =>
        {
            var useSelectedColor = change.GetNewValue<bool>();
            // SetCurrentValue changes the value without replacing its binding or style source.
            slider.SetCurrentValue(ColorSlider.IsPerceptiveProperty, !useSelectedColor);
        });
    }

    public static bool GetUseSelectedColor(ColorSlider slider) =>
        slider.GetValue(UseSelectedColorProperty);

    public static void SetUseSelectedColor(ColorSlider slider, bool value) =>
        slider.SetValue(UseSelectedColorProperty, value);
}
