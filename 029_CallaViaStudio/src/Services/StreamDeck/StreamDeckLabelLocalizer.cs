using System.Globalization;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Standard key labels ("UNDO", "NEXT PAGE") are shown in the interface language when a
/// StreamDeck_Label_* string exists for them, in the key's capitals; any other label, such as one
/// the user typed, is shown as written.
/// </summary>
public static class StreamDeckLabelLocalizer
{
    public static string ResolveStandardLabel(string? label, CultureInfo culture)
    {
        if (string.IsNullOrWhiteSpace(label)) return label ?? string.Empty;
        var key = "StreamDeck_Label_" + label.Trim().Replace(' ', '_').ToUpperInvariant();
        var localized = LocalizationManager.Instance.Get(key);
        return string.Equals(localized, key, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(localized)
            ? label
            : localized.ToUpper(culture);
    }
}
