/*
 * Turns an AudioInputChannelMode into a localized label: each mode picks a resource key, which is
 * looked up in the application resources for the active theme variant. Binding is one-way, since
 * ConvertBack returns DoNothing.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Локализованное представление <see cref="AudioInputChannelMode"/> в списках и редакторах.
/// </summary>
public sealed class AudioInputChannelModeDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Values that are not a mode, including null, pass through unchanged.
        if (value is not AudioInputChannelMode mode)
            return value;

        // An undefined mode value reuses the Stereo key.
        var key = mode switch
        {
            AudioInputChannelMode.Stereo => "AudioMixer_InputMode_Stereo",
            AudioInputChannelMode.Input1Mono => "AudioMixer_InputMode_Input1Mono",
            AudioInputChannelMode.Input2Mono => "AudioMixer_InputMode_Input2Mono",
            AudioInputChannelMode.MixMono => "AudioMixer_InputMode_MixMono",
            _ => "AudioMixer_InputMode_Stereo",
        };
        if (Application.Current is { } app && app.Resources.TryGetResource(key, app.ActualThemeVariant, out var o)
            && o is string s)
        {
            return s;
        }

        // Reached when there is no application, or the key is missing or not a string, so the raw
        // enum name is shown instead.
        return mode.ToString();
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
