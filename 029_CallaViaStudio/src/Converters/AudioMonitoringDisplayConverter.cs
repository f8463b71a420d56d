/*
 * Turns an AudioMonitoring value into a localized label: each mode picks a resource key, which is
 * looked up in the application resources for the active theme variant. Binding is one-way, since
 * ConvertBack returns DoNothing.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Локализованное представление <see cref="AudioMonitoring"/> в списках и редакторах.
/// </summary>
public sealed class AudioMonitoringDisplayConverter : IValueConverter
{
    public static AudioMonitoringDisplayConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Values that are not a monitoring mode, including null, pass through unchanged.
        if (value is not AudioMonitoring mode)
            return value;

        // An undefined value reuses the Off key.
        var key = mode switch
        {
            AudioMonitoring.Off => "AudioMixer_Monitor_Off",
            AudioMonitoring.MonitorOnly => "AudioMixer_Monitor_MonitorOnly",
            AudioMonitoring.MonitorAndOutput => "AudioMixer_Monitor_MonitorAndOutput",
            _ => "AudioMixer_Monitor_Off",
        };
        if (Application.Current is { } app && app.Resources.TryGetResource(key, app.ActualThemeVariant, out var o)
            && o is string s)
        {
            return s;
        }

        // Used when there is no application, the key is absent or the resource is not a string.
        return mode.ToString();
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
