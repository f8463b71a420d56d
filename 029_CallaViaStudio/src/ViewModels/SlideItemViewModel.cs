using Avalonia.Media;
using System;
using System.IO;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Presentation;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// ViewModel для отдельного слайда в коллекции. 
/// Обеспечивает привязку данных к UI элементам.
/// </summary>
public class SlideItemViewModel : BaseViewModel
{
    private readonly Slide _slide;
    private bool _isSelected;

    public int Index { get; set; }
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
    public int ElementCount { get; set; }
    public ResourceReference? BackgroundResource { get; set; }

    /// <summary>
    /// Обновляет отображаемое состояние элемента превью без пересоздания самой карточки.
    /// Это позволяет Avalonia продолжать анимации фокуса и focus visuals на том же визуальном узле.
    /// </summary>
    internal void UpdateState(int index, bool isSelected, string title, int elementCount)
    {
        Index = index;
        IsSelected = isSelected;
        // Title, Index and ElementCount are plain properties, so their changes are raised explicitly.
        Title = title;
        ElementCount = elementCount;
        OnPropertyChanged(nameof(Index));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(ElementCount));
        OnPropertyChanged(nameof(Description));
    }

    /// <summary>
    /// Проверяет наличие изображения фона
    /// </summary>
    public bool HasBackgroundImage => BackgroundResource?.Type == ResourceType.Image;
    
    /// <summary>
    /// Получает путь к изображению фона
    /// </summary>
    public string? BackgroundPath => BackgroundResource?.Path;
    
    /// <summary>
    /// Получает тип фона
    /// </summary>
    public string BackgroundType => BackgroundResource?.Type.ToString() ?? "None";

    /// <summary>
    /// Описание слайда (только информация об элементах)
    /// </summary>
    public string Description => HasBackgroundImage 
        ? $"{ElementCount} элементов, фон: изображение" 
        : $"{ElementCount} элементов";
    
    /// <summary>
    /// Заголовок элемента слайда
    /// </summary>
    public string Title { get; set; } = string.Empty;

    public string ResourceBasePath { get; set; } = string.Empty;

    public SlideItemViewModel(Slide slide)
    {
        _slide = slide ?? throw new ArgumentNullException(nameof(slide));
    }
    
    /// <summary>
    /// Обновляет связанные с фоном свойства для ленивых загрузок
    /// </summary>
    public void RefreshBackground()
    {
        // Description depends on the background, so it is re-raised together with the background
        // properties.
        OnPropertyChanged(nameof(HasBackgroundImage));
        OnPropertyChanged(nameof(BackgroundPath));
        OnPropertyChanged(nameof(BackgroundType));
        OnPropertyChanged(nameof(Description));
    }
}
