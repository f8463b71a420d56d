using System.ComponentModel;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Domain.Presentation;

/// <summary>
/// Модель слайда презентации с элементами
/// Работает в координатах основной системы (1920х1080) с различными размерами
/// </summary>
public class Slide : INotifyPropertyChanged
{
    #region Fields

    /// <summary>
    /// Never null: the constructor substitutes a default metadata object when none is passed.
    /// </summary>
    private SlideMetadata _metadata;
    private readonly List<ISlideElement> _elements = new();

    #endregion

    #region Properties

    public SlideMetadata Metadata
    {
        get => _metadata;
        set => SetProperty(ref _metadata, value);
    }
    /// <summary>
    /// Returns a read-only wrapper over the live list, so later additions and removals show through
    /// it.
    /// </summary>
    public IReadOnlyList<ISlideElement> Elements => _elements.AsReadOnly();

    #endregion

    #region Constructor

    /// <summary>
    /// Создает новый слайд
    /// </summary>
    /// <param name="metadata">Метаданные слайда</param>
    public Slide(SlideMetadata? metadata = null)
    {
        // A null argument yields a slide with a new Id, an empty title and a 1920x1080 size.
        _metadata = metadata ?? new SlideMetadata();
    }

    #endregion

    #region Serialization

    /// <summary>
    /// Преобразует доменную модель слайда в DTO для сериализации
    /// Фоновое изображение не включается - оно обрабатывается только для визуализации
    /// </summary>
    /// <param name="elementSerializer">Сериализатор для элементов слайда</param>
    /// <returns>DTO слайда готовый к сериализации</returns>
    public SlideDto ToDto(IElementSerializer? elementSerializer = null)
    {
        // Without a serializer the DTO carries an empty element list, so the elements are silently
        // left out rather than causing a failure.
        var elementDtos = elementSerializer != null
            ? Elements.OfType<Elements.SceneElement>().Select(elementSerializer.SerializeElement).OfType<SceneElementDto>().ToList()
            : new List<SceneElementDto>();

        return new SlideDto
        {
            Id = Metadata.Id.ToString(),
            Title = Metadata.Title,
            BackgroundResource = Metadata.BackgroundResource,
            Elements = elementDtos
        };
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Добавляет элемент на слайд
    /// </summary>
    /// <param name="element">Элемент для добавления</param>
    public void AddElement(ISlideElement element)
    {
        _elements.Add(element);
        // Change notification is raised for Elements on every add, even when the same element is
        // already present.
        OnPropertyChanged(nameof(Elements));
    }

    /// <summary>
    /// Удаляет элемент со слайда
    /// </summary>
    /// <param name="element">Элемент для удаления</param>
    /// <returns>True если элемент был удален</returns>
    public bool RemoveElement(ISlideElement element)
    {
        // Only the first matching occurrence is removed; no notification is raised when nothing
        // matched.
        var removed = _elements.Remove(element);
        if (removed)
        {
            OnPropertyChanged(nameof(Elements));
        }
        return removed;
    }

    /// <summary>
    /// Очищает все элементы со слайда
    /// </summary>
    public void ClearElements()
    {
        // Notification is raised even when the list was already empty.
        _elements.Clear();
        OnPropertyChanged(nameof(Elements));
    }

    /// <summary>
    /// Создает копию списка элементов для безопасного перебора
    /// </summary>
    /// <returns>Копия списка элементов</returns>
    public List<ISlideElement> GetElementsCopy()
    {
        // A snapshot copy: later changes to the slide do not affect the returned list, and the
        // caller may modify it freely.
        return new List<ISlideElement>(_elements);
    }

    /// <summary>
    /// Устанавливает новые элементы, заменяя текущие
    /// </summary>
    /// <param name="elements">Новые элементы</param>
    public void SetElements(IEnumerable<ISlideElement> elements)
    {
        // The list is cleared before the source is enumerated, so passing a sequence built lazily
        // from this slide's own Elements would produce an empty result.
        _elements.Clear();
        _elements.AddRange(elements);
        OnPropertyChanged(nameof(Elements));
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
        // An equal value returns false without raising PropertyChanged, so assigning the same
        // metadata instance raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
