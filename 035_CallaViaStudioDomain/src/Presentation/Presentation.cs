/*
 * Holds the ordered slide list and a current index, and drives navigation through the
 * CurrentSlideIndex setter. That setter checks the range, updates the index, raises property
 * notifications, refreshes any commands already created and then fires SlideNavigated. AddSlide
 * and RemoveSlide change the list, and RemoveSlide also moves the index so it keeps pointing at a
 * sensible slide. ToDto turns the model into a serializable DTO.
 */
using System.Windows.Input;
using System.ComponentModel;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Resources;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Presentation;

/// <summary>
/// Доменная модель презентации
/// Чистая бизнес-логика без dependencies на сериализацию
/// </summary>
public class Presentation : INotifyPropertyChanged
{
    #region Fields

    /// <summary>
    /// Exposed only through the read-only Slides wrapper, so every change has to go through
    /// AddSlide or RemoveSlide, which raise the notifications.
    /// </summary>
    private readonly List<Slide> _slides = new();
    private string _title = "Новая презентация";
    /// <summary>
    /// Starts at 0 even when there are no slides; CurrentSlide returns null in that case instead of
    /// indexing.
    /// </summary>
    private int _currentSlideIndex;
    private double _backgroundOpacity = 1.0;
    private string _resourceBasePath = string.Empty;

    #endregion

    #region Events

    public event EventHandler<SlideNavigationEvent>? SlideNavigated;

    #endregion

    #region Properties

    /// <summary>
    /// Базовый путь для разрешения относительных путей к ресурсам
    /// Устанавливается при загрузке из файла и используется сервисами
    /// </summary>
    public string ResourceBasePath
    {
        get => _resourceBasePath;
        // A null value is stored as an empty string, so readers can test the base path with
        // string.IsNullOrEmpty.
        set => SetProperty(ref _resourceBasePath, value ?? string.Empty);
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }



    public double BackgroundOpacity
    {
        get => _backgroundOpacity;
        // Clamps the value to the range 0 to 1; for example, 1.5 is stored as 1.0 and -0.2 as 0.0.
        set => SetProperty(ref _backgroundOpacity, Math.Max(0.0, Math.Min(1.0, value)));
    }

    /// <summary>
    /// Created on first access and then cached. No predicate is passed, so CanExecute returns true
    /// and NavigatePrevious checks the bounds itself.
    /// </summary>
    public ICommand NavigatePreviousCommand => _navigatePreviousCommand ??= new RelayCommand(NavigatePrevious);

    public ICommand NavigateNextCommand => _navigateNextCommand ??= new RelayCommand(NavigateNext);

    /// <summary>
    /// Текстовое представление текущего слайда (для ViewModel)
    /// </summary>
    public string CurrentSlideDisplay => Slides.Count > 0 
        ? $"Slide {CurrentSlideIndex + 1} of {Slides.Count}"
        : "No slides";

    /// <summary>
    /// Коллекция слайдов
    /// </summary>
    public IReadOnlyList<Slide> Slides => _slides.AsReadOnly();

    /// <summary>
    /// Индекс текущего слайда
    /// </summary>
    public int CurrentSlideIndex
    {
        get => _currentSlideIndex;
        set
        {
            // Out-of-range or unchanged values are silently ignored and raise no events; with 3
            // slides, setting -1, 3 or the current index does nothing.
            if (value < 0 || value >= Slides.Count || _currentSlideIndex == value)
                return;

            var previousIndex = _currentSlideIndex;
            // Direction comes from comparing the new and old indices; for example, 2 to 0 gives
            // Previous and 0 to 2 gives Next.
            var direction = value > previousIndex ? NavigationDirection.Next : NavigationDirection.Previous;
            
            // The field is assigned before the notifications, so handlers that read CurrentSlide
            // or CurrentSlideDisplay see the new slide.
            _currentSlideIndex = value;
            OnPropertyChanged(nameof(CurrentSlideIndex));
            OnPropertyChanged(nameof(CurrentSlide));
            OnPropertyChanged(nameof(CurrentSlideDisplay));
            // Null-conditional calls, because each command exists only after its property has been
            // read once.
            _navigatePreviousCommand?.RaiseCanExecuteChanged();
            _navigateNextCommand?.RaiseCanExecuteChanged();
            
            // Raised last, after the property and command notifications, and only for a real
            // change of index.
            SlideNavigated?.Invoke(this, new SlideNavigationEvent
            {
                PreviousIndex = previousIndex,
                CurrentIndex = _currentSlideIndex,
                Direction = direction
            });
        }
    }

    /// <summary>
    /// Текущий слайд (может быть null если слайдов нет)
    /// </summary>
    public Slide? CurrentSlide
    {
        get
        {
            // Covers an empty list and an index left stale by list changes, so this getter never
            // throws.
            if (_slides.Count == 0 || _currentSlideIndex < 0 || _currentSlideIndex >= _slides.Count)
                return null;
                
            return _slides[_currentSlideIndex];
        }
    }

    /// <summary>
    /// Есть ли предыдущий слайд для навигации
    /// </summary>
    public bool HasPreviousSlide => _currentSlideIndex > 0;

    /// <summary>
    /// Есть ли следующий слайд для навигации
    /// </summary>
    public bool HasNextSlide => _currentSlideIndex < _slides.Count - 1;

    #endregion

    #region Navigation

    private RelayCommand? _navigatePreviousCommand;
    private RelayCommand? _navigateNextCommand;

    /// <summary>
    /// Checks the bounds before decrementing; the setter would also reject -1, so this check only
    /// avoids a no-op assignment.
    /// </summary>
    private void NavigatePrevious()
    {
        if (CanNavigatePrevious())
            CurrentSlideIndex--;
    }

    private bool CanNavigatePrevious()
    {
        return CurrentSlideIndex > 0;
    }

    private void NavigateNext()
    {
        if (CanNavigateNext())
            CurrentSlideIndex++;
    }

    private bool CanNavigateNext()
    {
        return CurrentSlideIndex < Slides.Count - 1;
    }

    #endregion

    #region Serialization (using DTO approach)

    public PresentationDto ToDto(IElementSerializer? elementSerializer = null)
    {
        // CreatedAt and ModifiedAt both get the time of this call in UTC. The base size and the
        // settings are fixed values, and only the title and slides come from the model.
        return new PresentationDto
        {
            Title = Title,
            CreatedAt = DateTime.UtcNow,
            ModifiedAt = DateTime.UtcNow,
            BaseSize = new SizeDto(1920, 1080),
            Slides = Slides.Select(slide => slide.ToDto(elementSerializer)).ToList(),
            Settings = new PresentationSettingsDto
            {
                EnableElementAnimations = true,
                ElementAnimationDelay = 100,
                DefaultAnimationPreset = "fade"
            }
        };
    }

    #endregion

    #region Slide Management

    /// <summary>
    /// Добавляет слайд в конец презентации или по указанному индексу
    /// </summary>
    public void AddSlide(Slide slide, int? index = null)
    {
        // A null or out-of-range index appends the slide; an index equal to Count is allowed and
        // also appends. For example, index 5 with 3 slides adds the slide at the end.
        if (index.HasValue && index.Value >= 0 && index.Value <= _slides.Count)
        {
            _slides.Insert(index.Value, slide);
        }
        else
        {
            _slides.Add(slide);
        }
        
        OnPropertyChanged(nameof(Slides));
        OnPropertyChanged(nameof(CurrentSlide));
        OnPropertyChanged(nameof(CurrentSlideDisplay));
        OnPropertyChanged(nameof(HasNextSlide));
        OnPropertyChanged(nameof(HasPreviousSlide));
    }

    /// <summary>
    /// Удаляет слайд по индексу
    /// </summary>
    public bool RemoveSlide(int index)
    {
        // An invalid index returns false and leaves the list, the index and the events untouched.
        if (index < 0 || index >= _slides.Count)
            return false;

        // The old index is kept for the adjustment below and for the event payload.
        var previousIndex = _currentSlideIndex;
        _slides.RemoveAt(index);
        
        // Корректируем текущий индекс
        if (_slides.Count == 0)
        {
            _currentSlideIndex = 0;
        }
        else if (index < previousIndex)
        {
            // Removing a slide before the current one shifts the index down so it still points at
            // the same slide; for example, current 3 with slide 1 removed becomes 2.
            _currentSlideIndex = Math.Max(0, previousIndex - 1);
        }
        else if (index == previousIndex)
        {
            // Removing the current slide keeps its position and clamps it to the new last slide.
            // With 3 slides, removing current 2 gives 1, while removing current 0 gives 0 and
            // shows the next slide.
            _currentSlideIndex = Math.Min(previousIndex, _slides.Count - 1);
        }
        
        OnPropertyChanged(nameof(Slides));
        OnPropertyChanged(nameof(CurrentSlide));
        OnPropertyChanged(nameof(CurrentSlideDisplay));
        OnPropertyChanged(nameof(HasNextSlide));
        OnPropertyChanged(nameof(HasPreviousSlide));
        _navigatePreviousCommand?.RaiseCanExecuteChanged();
        _navigateNextCommand?.RaiseCanExecuteChanged();
        
        // Уведомляем о смене слайда после удаления
        if (index <= previousIndex && _slides.Count >= 0)
        {
            // Previous when the index dropped, otherwise Next; removing a middle current slide
            // keeps the same index and so reports Next. The event also fires when the list becomes
            // empty, with CurrentIndex 0.
            var direction = _currentSlideIndex < previousIndex ? NavigationDirection.Previous : NavigationDirection.Next;
            SlideNavigated?.Invoke(this, new SlideNavigationEvent
            {
                PreviousIndex = previousIndex,
                CurrentIndex = _currentSlideIndex,
                Direction = direction
            });
        }
        
        return true;
    }

    /// <summary>
    /// Создает новый пустой слайд и добавляет его в презентацию
    /// </summary>
    public Slide CreateNewSlide()
    {
        // The new slide gets fresh metadata and is appended at the end; the current index does not
        // move to it.
        var slide = new Slide();
        AddSlide(slide);
        return slide;
    }

    /// <summary>
    /// Переходит к следующему слайду если он есть
    /// </summary>
    public bool NextSlide()
    {
        if (HasNextSlide)
        {
            CurrentSlideIndex++;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Переходит к предыдущему слайду если он есть
    /// </summary>
    public bool PreviousSlide()
    {
        if (HasPreviousSlide)
        {
            CurrentSlideIndex--;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Переходит к слайду по индексу
    /// </summary>
    public bool GoToSlide(int index)
    {
        // Returns true for the current index too, although the setter then raises no events.
        if (index >= 0 && index < _slides.Count)
        {
            CurrentSlideIndex = index;
            return true;
        }
        return false;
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
        // Equal values return false and raise no notification, so assigning the same title twice
        // notifies only once.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
