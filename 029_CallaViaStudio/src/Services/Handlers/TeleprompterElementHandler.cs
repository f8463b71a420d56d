/*
 * Maps teleprompter elements between property dictionaries and TeleprompterView controls backed by
 * a TeleprompterViewModel. The view model holds the script text, font and color settings, scroll
 * state, mirroring, opacity, alignment and line height. CreateElement and SetProperties both apply
 * a dictionary through SetViewModelProperties, and GetProperties writes the same fifteen keys
 * back. Each key is parsed from its text form, so values may arrive either as boxed CLR values or
 * as strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using CallaVia.Studio.Controls;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Handlers;

/// <summary>
/// Handler for teleprompter elements.
/// </summary>
// A control-element handler only: no scene element kind holds a teleprompter (the serializers fold a
// "teleprompter" element into the scene's teleprompter text), so the registry has no place for it.
public class TeleprompterElementHandler
{
    public string ElementType => "teleprompter";

    public bool CanHandle(Control control)
    {
        return control is TeleprompterView;
    }

    public ControlElement CreateElement(Dictionary<string, object?> properties, Avalonia.Rect bounds, string? id = null)
    {
        var viewModel = new TeleprompterViewModel(AppServices.CompatibilityService);
        SetViewModelProperties(viewModel, properties);

        var control = new TeleprompterView(viewModel);
        var element = new ControlElement(control, bounds);
        if (!string.IsNullOrEmpty(id))
        {
            element.Id = id;
        }
        return element;
    }

    public Dictionary<string, object?> GetProperties(Control control)
    {
        // Only a TeleprompterView whose DataContext is a TeleprompterViewModel is read; any other
        // control gives an empty dictionary.
        if (control is TeleprompterView teleprompterView && teleprompterView.DataContext is TeleprompterViewModel viewModel)
        {
            // FontWeight and TextAlignment are written as their numeric values (FontWeight.Bold as
            // 700) and FontStyle as its name, matching how SetViewModelProperties parses each; a
            // null font family is saved as "Arial".
            return new Dictionary<string, object?>
            {
                ["text"] = viewModel.Text ?? string.Empty,
                ["fontSize"] = viewModel.FontSize,
                ["fontFamily"] = viewModel.FontFamily?.Name ?? "Arial",
                ["fontWeight"] = (int)viewModel.FontWeight,
                ["fontStyle"] = viewModel.FontStyle.ToString(),
                ["isUnderlined"] = viewModel.IsUnderlined,
                ["color"] = viewModel.Color.ToString(),
                ["backgroundColor"] = viewModel.BackgroundColor.ToString(),
                ["scrollSpeed"] = viewModel.ScrollSpeed,
                ["scrollPosition"] = viewModel.ScrollPosition,
                ["isPlaying"] = viewModel.IsPlaying,
                ["isMirrored"] = viewModel.IsMirrored,
                ["opacity"] = viewModel.Opacity,
                ["textAlignment"] = (int)viewModel.TextAlignment,
                ["lineHeight"] = viewModel.LineHeight
            };
        }

        return new Dictionary<string, object?>();
    }

    public void SetProperties(Control control, Dictionary<string, object?> properties)
    {
        if (control is TeleprompterView teleprompterView && teleprompterView.DataContext is TeleprompterViewModel viewModel)
        {
            SetViewModelProperties(viewModel, properties);
        }
    }

    private void SetViewModelProperties(TeleprompterViewModel viewModel, Dictionary<string, object?> properties)
    {
        // Text and font family are the only keys that also act on a null value: text becomes empty
        // and the family falls back to "Arial". Every other key is skipped when null or
        // unparseable, leaving the current value.
        if (properties.TryGetValue("text", out var text))
            viewModel.Text = text?.ToString() ?? string.Empty;

        // Double parsing uses the invariant culture, so decimal text reads the same on every machine.
        if (properties.TryGetValue("fontSize", out var fontSize) && fontSize != null && TryParseDouble(fontSize, out var fontSizeValue))
            viewModel.FontSize = fontSizeValue;

        if (properties.TryGetValue("fontFamily", out var fontFamily))
            viewModel.FontFamily = new Avalonia.Media.FontFamily(fontFamily?.ToString() ?? "Arial");

        // The number is cast to FontWeight without a range check, so "700" gives Bold and any
        // other integer is kept as is.
        if (properties.TryGetValue("fontWeight", out var fontWeight) && fontWeight != null && int.TryParse(fontWeight.ToString(), out var fontWeightValue))
            viewModel.FontWeight = (FontWeight)fontWeightValue;

        // FontStyle is parsed by name, case-sensitively, e.g. "Italic".
        if (properties.TryGetValue("fontStyle", out var fontStyle) && fontStyle != null && Enum.TryParse<FontStyle>(fontStyle.ToString(), out var fontStyleValue))
            viewModel.FontStyle = fontStyleValue;

        // A boxed bool formats as "True" or "False", which bool.TryParse accepts, so bools
        // round-trip from GetProperties.
        if (properties.TryGetValue("isUnderlined", out var isUnderlined) && isUnderlined != null && bool.TryParse(isUnderlined.ToString(), out var isUnderlinedValue))
            viewModel.IsUnderlined = isUnderlinedValue;

        // Color.TryParse reads the text that Color.ToString produced in GetProperties; unparseable
        // text leaves the color unchanged instead of throwing.
        if (properties.TryGetValue("color", out var color) && color != null && Avalonia.Media.Color.TryParse(color.ToString(), out var colorValue))
            viewModel.Color = colorValue;

        if (properties.TryGetValue("backgroundColor", out var bgColor) && bgColor != null && Avalonia.Media.Color.TryParse(bgColor.ToString(), out var bgColorValue))
            viewModel.BackgroundColor = bgColorValue;

        if (properties.TryGetValue("scrollSpeed", out var scrollSpeed) && scrollSpeed != null && TryParseDouble(scrollSpeed, out var scrollSpeedValue))
            viewModel.ScrollSpeed = scrollSpeedValue;

        if (properties.TryGetValue("scrollPosition", out var scrollPosition) && scrollPosition != null && TryParseDouble(scrollPosition, out var scrollPositionValue))
            viewModel.ScrollPosition = scrollPositionValue;

        if (properties.TryGetValue("isPlaying", out var isPlaying) && isPlaying != null && bool.TryParse(isPlaying.ToString(), out var isPlayingValue))
            viewModel.IsPlaying = isPlayingValue;

        if (properties.TryGetValue("isMirrored", out var isMirrored) && isMirrored != null && bool.TryParse(isMirrored.ToString(), out var isMirroredValue))
            viewModel.IsMirrored = isMirroredValue;

        if (properties.TryGetValue("opacity", out var opacity) && opacity != null && TryParseDouble(opacity, out var opacityValue))
            viewModel.Opacity = opacityValue;

        // Like FontWeight, the alignment integer is cast straight to the enum.
        if (properties.TryGetValue("textAlignment", out var textAlignment) && textAlignment != null && int.TryParse(textAlignment.ToString(), out var textAlignmentValue))
            viewModel.TextAlignment = (Avalonia.Media.TextAlignment)textAlignmentValue;

        if (properties.TryGetValue("lineHeight", out var lineHeight) && lineHeight != null && TryParseDouble(lineHeight, out var lineHeightValue))
            viewModel.LineHeight = lineHeightValue;
    }

    private static bool TryParseDouble(object value, out double result)
    {
        // The value is formatted with the invariant culture before parsing, so a boxed double 1.5
        // becomes "1.5" and parses back. NumberStyles.Float allows signs, decimals and exponents
        // but no thousands separators, so "1,5" fails.
        return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }
}
