/*
 * Lets a Slider snap back to a configured default with a right-click, wired up entirely through an
 * attached property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace CallaVia.Studio.Helpers;

public sealed class SliderReset : AvaloniaObject
{
    public static readonly AttachedProperty<double?> DefaultValueProperty =
        AvaloniaProperty.RegisterAttached<SliderReset, Slider, double?>("DefaultValue");

    static SliderReset()
    {
        DefaultValueProperty.Changed.AddClassHandler<Slider>((slider, _) =>
        {
            // Removing first keeps at most one handler per slider across repeated changes, and
            // leaves none once the value is cleared or non-finite.
            slider.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
            if (GetDefaultValue(slider) is { } defaultValue && double.IsFinite(defaultValue))
            {
                // Tunnel routing sees the press before bubbling handlers, and handledEventsToo
                // still delivers it if something already marked it handled.
                slider.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            }
        });
    }

    public static double? GetDefaultValue(Slider slider) => slider.GetValue(DefaultValueProperty);

    public static void SetDefaultValue(Slider slider, double? value) => slider.SetValue(DefaultValueProperty, value);

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        if (sender is not Slider slider ||
            !slider.IsEffectivelyEnabled ||
            args.GetCurrentPoint(slider).Properties.PointerUpdateKind != PointerUpdateKind.RightButtonPressed ||
            GetDefaultValue(slider) is not { } defaultValue ||
            !double.IsFinite(defaultValue)) return;

        // Clamped into range, so a default of 150 on a 0–100 slider sets 100; SetCurrentValue
        // leaves any binding on Value in place.
        slider.SetCurrentValue(RangeBase.ValueProperty, Math.Clamp(defaultValue, slider.Minimum, slider.Maximum));
        args.Handled = true;
    }
}
