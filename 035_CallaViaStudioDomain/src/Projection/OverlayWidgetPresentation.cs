using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Projection;

/// <summary>
/// How one projection HUD widget is drawn: its layer, scale, opacity, optional size as a fraction
/// of the viewport and optional custom position.
/// </summary>
public sealed class OverlayWidgetPresentation : INotifyPropertyChanged
{
    private bool _isLocked;
    private int _layer;
    private double _scale = 1;
    private double _opacity = 1;
    private double? _widthFraction;
    private double? _heightFraction;
    private bool _useCustomPosition;
    private double _horizontalPosition = 0.5;
    private double _verticalPosition = 0.5;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsLocked { get => _isLocked; set => Set(ref _isLocked, value); }
    /// <summary>Widgets are drawn by ascending layer.</summary>
    public int Layer { get => _layer; set => Set(ref _layer, value); }
    public double Scale { get => _scale; set => Set(ref _scale, double.IsFinite(value) && value > 0 ? value : 1); }
    public double Opacity { get => _opacity; set => Set(ref _opacity, double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 1); }
    /// <summary>Null keeps the scaled size; a value replaces it with this share of the viewport.</summary>
    public double? WidthFraction { get => _widthFraction; set => Set(ref _widthFraction, Fraction(value)); }
    public double? HeightFraction { get => _heightFraction; set => Set(ref _heightFraction, Fraction(value)); }
    public bool UseCustomPosition { get => _useCustomPosition; set => Set(ref _useCustomPosition, value); }
    public double HorizontalPosition { get => _horizontalPosition; set => Set(ref _horizontalPosition, Unit(value)); }
    public double VerticalPosition { get => _verticalPosition; set => Set(ref _verticalPosition, Unit(value)); }

    /// <summary>Without arguments the fixed size is cleared and the widget follows its scale again.</summary>
    public void SetSize(double? widthFraction = null, double? heightFraction = null)
    {
        WidthFraction = widthFraction;
        HeightFraction = heightFraction;
    }

    public void SetPosition(double horizontal, double vertical)
    {
        HorizontalPosition = horizontal;
        VerticalPosition = vertical;
    }

    public OverlayWidgetPresentation Clone() => new()
    {
        IsLocked = IsLocked, Layer = Layer, Scale = Scale, Opacity = Opacity,
        WidthFraction = WidthFraction, HeightFraction = HeightFraction,
        UseCustomPosition = UseCustomPosition,
        HorizontalPosition = HorizontalPosition, VerticalPosition = VerticalPosition,
    };

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private static double? Fraction(double? value) =>
        value is { } v && double.IsFinite(v) && v > 0 ? Math.Min(v, 1) : null;

    private static double Unit(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0.5;
}
