/*
 * Holds the teleprompter overlay's layout and text styling, sanitizing assigned values and raising
 * PropertyChanged through one shared Set helper only when a stored value actually changes. Numeric
 * setters clamp into a range and replace non-finite input with the field's default, and strings
 * fall back to fixed defaults. FontWeight and IsBold share one field. Clone copies through the
 * public setters, so the same normalization runs again.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Projection;

public sealed class TeleprompterOverlaySettings : INotifyPropertyChanged
{
    private bool _fullWindow = true;
    private double _width = 0.6;
    private double _height = 0.35;
    private double _horizontalPosition = 0.5;
    private double _verticalPosition = 0.5;
    private double _fontSize = 48;
    private string _fontFamily = "Arial";
    private bool _isMirrored;
    private double _textOpacity = 1;
    private double _backgroundOpacity = 0.25;
    private int _fontWeight = 400;
    private bool _isItalic;
    private string _textColor = "#FFFFFF";
    private string _backgroundColor = "#000000";
    private bool _isUnderlined;
    private string _textAlignment = "Center";
    private double _lineHeight = 1.5;
    private double? _horizontalPaddingPercent;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool FullWindow { get => _fullWindow; set => Set(ref _fullWindow, value); }
    /// <summary>
    /// Values are clamped to 0.005..1, so 1.4 stores 1 and NaN stores 0.6.
    /// </summary>
    public double Width { get => _width; set => Set(ref _width, Normalize(value, 0.005, 1, 0.6)); }
    public double Height { get => _height; set => Set(ref _height, Normalize(value, 0.005, 1, 0.35)); }
    public double HorizontalPosition { get => _horizontalPosition; set => Set(ref _horizontalPosition, Normalize(value, 0, 1, 0.5)); }
    public double VerticalPosition { get => _verticalPosition; set => Set(ref _verticalPosition, Normalize(value, 0, 1, 0.5)); }
    /// <summary>
    /// Only a lower bound of 5 applies, and infinity is non-finite, so it resets to 48 instead of
    /// clamping.
    /// </summary>
    public double FontSize { get => _fontSize; set => Set(ref _fontSize, Normalize(value, 5, double.MaxValue, 48)); }
    public string FontFamily { get => _fontFamily; set => Set(ref _fontFamily, string.IsNullOrWhiteSpace(value) ? "Arial" : value.Trim()); }
    public bool IsMirrored { get => _isMirrored; set => Set(ref _isMirrored, value); }
    public double TextOpacity { get => _textOpacity; set => Set(ref _textOpacity, Normalize(value, 0, 1, 1)); }
    public double BackgroundOpacity { get => _backgroundOpacity; set => Set(ref _backgroundOpacity, Normalize(value, 0, 1, 0.25)); }
    public bool IsBold
    {
        // IsBold has no field of its own; any weight of 700 or above counts as bold.
        get => FontWeight >= 700;
        // Setting false on a weight of 800 stores 400, not the earlier weight, while setting true
        // on 750 changes nothing.
        set { if (IsBold != value) FontWeight = value ? 700 : 400; }
    }
    /// <summary>
    /// Bold state is read before Set, so crossing 700, for example 400 to 700, also notifies
    /// IsBold; weights clamp to 1..1000.
    /// </summary>
    public int FontWeight { get => _fontWeight; set { var oldBold = IsBold; Set(ref _fontWeight, Math.Clamp(value, 1, 1000)); if (oldBold != IsBold) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBold))); } }
    public bool IsItalic { get => _isItalic; set => Set(ref _isItalic, value); }
    public string TextColor { get => _textColor; set => Set(ref _textColor, NormalizeColor(value)); }
    public string BackgroundColor { get => _backgroundColor; set => Set(ref _backgroundColor, NormalizeColor(value, "#000000")); }
    public bool IsUnderlined { get => _isUnderlined; set => Set(ref _isUnderlined, value); }
    /// <summary>
    /// Any other value, including null or different casing such as "left", becomes Center.
    /// </summary>
    public string TextAlignment { get => _textAlignment; set => Set(ref _textAlignment, value is "Left" or "Right" or "Justify" ? value : "Center"); }
    public double LineHeight { get => _lineHeight; set => Set(ref _lineHeight, Normalize(value, 1, 3, 1.5)); }

    /// <summary>Horizontal inset percentage.</summary>
    public double? HorizontalPaddingPercent
    {
        get => _horizontalPaddingPercent;
        // Null and non-finite values both clear the inset to null; finite values are clamped to
        // 0..40 by TeleprompterPadding.
        set => Set(ref _horizontalPaddingPercent, value is { } percent && double.IsFinite(percent) ? TeleprompterPadding.NormalizePercent(percent) : null);
    }

    /// <summary>
    /// IsBold is not copied, because copying FontWeight already restores it.
    /// </summary>
    public TeleprompterOverlaySettings Clone() => new()
    {
        FullWindow = FullWindow, Width = Width, Height = Height,
        HorizontalPosition = HorizontalPosition, VerticalPosition = VerticalPosition,
        FontSize = FontSize, FontFamily = FontFamily, IsMirrored = IsMirrored,
        TextOpacity = TextOpacity, BackgroundOpacity = BackgroundOpacity, FontWeight = FontWeight,
        IsItalic = IsItalic, IsUnderlined = IsUnderlined,
        TextColor = TextColor, BackgroundColor = BackgroundColor,
        TextAlignment = TextAlignment, LineHeight = LineHeight,
        HorizontalPaddingPercent = HorizontalPaddingPercent
    };

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // The event name comes from the calling property through CallerMemberName, so FontWeight
        // raises IsBold itself.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private static double Normalize(double value, double minimum, double maximum, double fallback) =>
        double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : fallback;

    /// <summary>
    /// Accepts '#' followed by exactly 6 or 8 hex digits in either case and returns it unchanged;
    /// null, "#12345" or "#GG0000" yield the fallback.
    /// </summary>
    private static string NormalizeColor(string? value, string fallback = "#FFFFFF") =>
        value is { Length: 7 or 9 } && value[0] == '#' &&
        value.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF".AsSpan()) < 0
            ? value : fallback;
}
