/*
 * Turns a DenoiseBackendKind value into display text by looking up a per-value resource key in the
 * application resources, using the current theme variant. If the resource is missing or not a
 * string, the enum name is used instead. Other values pass through unchanged.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using CallaVia.Studio.Audio.Denoise;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Отображает DenoiseBackendKind локализованной строкой из активного ресурсного пакета.
/// </summary>
public sealed class DenoiseBackendDisplayConverter : IValueConverter
{
    public static DenoiseBackendDisplayConverter Instance { get; } = new();

    public DenoiseBackendDisplayConverter()
    {
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-enum input, including null, is returned as-is so the binding shows it unchanged.
        if (value is not DenoiseBackendKind kind)
            return value;

        // Any value outside the listed members reuses the Auto key rather than failing.
        var key = kind switch
        {
            DenoiseBackendKind.Auto => "AudioFilters_Denoise_Backend_Auto",
            DenoiseBackendKind.Maxine => "AudioFilters_Denoise_Backend_Maxine",
            DenoiseBackendKind.MaxineDereverb => "AudioFilters_Denoise_Backend_MaxineDereverb",
            DenoiseBackendKind.MaxineDenoiseDereverb => "AudioFilters_Denoise_Backend_MaxineDenoiseDereverb",
            DenoiseBackendKind.Rnnoise => "AudioFilters_Denoise_Backend_Rnnoise",
            DenoiseBackendKind.Off => "AudioFilters_Denoise_Backend_Off",
            _ => "AudioFilters_Denoise_Backend_Auto",
        };

        var app = Avalonia.Application.Current;
        // Requires a running Application; without one, or without a string under that key, the
        // code falls through to the enum name.
        if (app != null && app.Resources.TryGetResource(key, app.ActualThemeVariant, out var localized)
            && localized is string text)
        {
            return text;
        }

        // Fallback text is the member name, e.g. "MaxineDereverb".
        return kind.ToString();
    }

    /// <summary>
    /// Display text is never parsed back, so the source value is left untouched.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
