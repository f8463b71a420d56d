using System.ComponentModel;
using Avalonia;
using Avalonia.Media;
using CallaVia.Studio.Domain.Interfaces;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// Базовый класс для всех элементов слайдов с поддержкой INotifyPropertyChanged
/// Предоставляет базовую функциональность и поддержку сериализации
/// </summary>
public abstract class BaseSlideElement : ISlideElement, INotifyPropertyChanged
{
    #region Fields

    private string _id = Guid.NewGuid().ToString();
    private double _opacity = 1.0;
    private bool _isVisible = true;
    private int _zIndex;
    private bool _isIncludedInCapture = true;
    /// <summary>
    /// The default bounds are 100x100 at the origin. Position and size change only through Move,
    /// Scale or ImportProperties.
    /// </summary>
    protected Rect _bounds = new Rect(0, 0, 100, 100);

    #endregion

    #region Properties

    public string Id { get => _id; set => SetProperty(ref _id, value); }

    public double Opacity
    {
        get => _opacity;
        // Clamped to the range 0..1, for example 2.0 becomes 1.0. Export does not write opacity,
        // visibility, ZIndex or Id.
        set => SetProperty(ref _opacity, Math.Clamp(value, 0.0, 1.0));
    }
    public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }
    public int ZIndex { get => _zIndex; set => SetProperty(ref _zIndex, value); }
    public bool IsIncludedInCapture { get => _isIncludedInCapture; set => SetProperty(ref _isIncludedInCapture, value); }

    #endregion

    #region Abstract Methods

    /// <summary>
    /// Отрисовывает элемент с учетом трансформаций
    /// </summary>
    /// <param name="context">Контекст рисования Avalonia</param>
    /// <param name="isSelected">Является ли элемент выделенным</param>
    public abstract void Draw(DrawingContext context, bool isSelected);

    #endregion

    #region Serialization Support

    /// <summary>
    /// Экспортирует свойства элемента в словарь для сериализации
    /// </summary>
    public virtual Dictionary<string, object> ExportProperties()
    {
        // The values are stored boxed as double, and the keys must match those read by
        // ImportProperties.
        var properties = new Dictionary<string, object>
        {
            ["bounds_x"] = _bounds.X,
            ["bounds_y"] = _bounds.Y,
            ["bounds_width"] = _bounds.Width,
            ["bounds_height"] = _bounds.Height
        };

        ExportTypeSpecificProperties(properties);
        return properties;
    }

    /// <summary>
    /// Импортирует свойства элемента из словаря
    /// </summary>
    public virtual void ImportProperties(Dictionary<string, object> properties)
    {
        // Only values that are already boxed as double are accepted; a missing or differently
        // typed value leaves that coordinate unchanged. No notification is raised.
        if (properties.TryGetValue("bounds_x", out var x) && x is double boundsX)
            _bounds = _bounds.WithX(boundsX);
            
        if (properties.TryGetValue("bounds_y", out var y) && y is double boundsY)
            _bounds = _bounds.WithY(boundsY);
            
        if (properties.TryGetValue("bounds_width", out var width) && width is double boundsWidth)
            _bounds = _bounds.WithWidth(boundsWidth);
            
        if (properties.TryGetValue("bounds_height", out var height) && height is double boundsHeight)
            _bounds = _bounds.WithHeight(boundsHeight);

        ImportTypeSpecificProperties(properties);
    }

    /// <summary>
    /// Экспортирует специфичные для типа свойства
    /// </summary>
    protected virtual void ExportTypeSpecificProperties(Dictionary<string, object> properties)
    {
        // Базовая реализация - ничего не добавляет
    }

    /// <summary>
    /// Импортирует специфичные для типа свойства
    /// </summary>
    protected virtual void ImportTypeSpecificProperties(Dictionary<string, object> properties)
    {
        // Базовая реализация - ничего не импортирует
    }

    #endregion

    #region ISlideElement Implementation

    /// <summary>
    /// Получает границы элемента
    /// </summary>
    public virtual Rect GetBounds()
    {
        return _bounds;
    }

    /// <summary>
    /// Проверяет пересечение элемента с прямоугольником выделения
    /// </summary>
    public virtual bool Intersects(Rect selectionRect)
    {
        return _bounds.Intersects(selectionRect);
    }

    /// <summary>
    /// Перемещает элемент на указанное смещение
    /// </summary>
    public virtual void Move(Vector delta)
    {
        _bounds = new Rect(_bounds.Position + delta, _bounds.Size);
        // The notification uses the method name GetBounds, so listeners must match on that string.
        OnPropertyChanged(nameof(GetBounds));
    }

    /// <summary>
    /// Масштабирует элемент относительно указанного центра
    /// </summary>
    public virtual void Scale(Point center, double scaleFactor)
    {
        var topLeft = _bounds.TopLeft;
        var bottomRight = _bounds.BottomRight;

        // Each corner moves away from the center by the factor. With center (0,0), factor 2 and
        // corners (10,10)-(20,20), the result is (20,20)-(40,40).
        var topLeftOffset = (topLeft - center) * scaleFactor;
        var bottomRightOffset = (bottomRight - center) * scaleFactor;

        topLeft = center + topLeftOffset;
        bottomRight = center + bottomRightOffset;

        // Normalize corrects a negative factor, which flips the corners, so the width and height
        // stay non-negative.
        _bounds = new Rect(topLeft, bottomRight).Normalize();
        OnPropertyChanged(nameof(GetBounds));
    }

    /// <summary>
    /// Проверяет попадание точки в элемент
    /// </summary>
    public virtual bool HitTest(Point point)
    {
        // Uses the stored bounds, with no check of IsVisible.
        return _bounds.Contains(point);
    }

    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
