/*
 * Turns a presentation's index changes into SlideChanged events that include the slide objects.
 * Assigning Presentation moves the PropertyChanged subscription from the old instance to the new
 * one. Each CurrentSlideIndex notification then builds event data from the remembered earlier
 * index and the presentation's current state. After raising the event, the navigator records the
 * new index for the next notification.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Presentation;

/// <summary>
/// Контроллер навигации между слайдами презентации.
/// Управляет состоянием текущего слайда и координирует отображение.
/// </summary>
public class SlideNavigator : INotifyPropertyChanged
{
    private Presentation? _presentation;
    /// <summary>
    /// -1 means there is no earlier slide, so the first SlideChanged event reports a PreviousSlide
    /// of null.
    /// </summary>
    private int _previousSlideIndex = -1;
    
    /// <summary>
    /// Текущая презентация
    /// </summary>
    public Presentation? Presentation
    {
        get => _presentation;
        set
        {
            // The handler is detached first, so reassigning the same instance does not subscribe
            // twice and a replaced presentation stops triggering events.
            if (_presentation != null)
            {
                _presentation.PropertyChanged -= OnPresentationPropertyChanged;
            }
            
            SetProperty(ref _presentation, value);
            
            if (_presentation != null)
            {
                _presentation.PropertyChanged += OnPresentationPropertyChanged;
            }
        }
    }
    
    /// <summary>
    /// Событие изменения текущего слайда
    /// </summary>
    public event EventHandler<SlideNavigationEventArgs>? SlideChanged;
    
    /// <summary>
    /// Обрабатывает изменения в презентации
    /// </summary>
    private void OnPresentationPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the CurrentSlideIndex notification counts; changes to Slides, CurrentSlide and
        // other properties are ignored.
        if (e.PropertyName == nameof(Presentation.CurrentSlideIndex))
        {
            // Текущий слайд изменился
            var currentIndex = _presentation?.CurrentSlideIndex ?? -1;
            Slide? previousSlide = null;
            
            // The remembered index may be past the end after slides were removed; in that case
            // PreviousSlide stays null.
            if (_previousSlideIndex >= 0 && _presentation?.Slides != null && _previousSlideIndex < _presentation.Slides.Count)
            {
                previousSlide = _presentation.Slides[_previousSlideIndex];
            }
            
            var navEventArgs = new SlideNavigationEventArgs(
                _previousSlideIndex,
                currentIndex,
                previousSlide,
                _presentation?.CurrentSlide);
                
            // Генерируем событие
            SlideChanged?.Invoke(this, navEventArgs);
            
            // Обновляем предыдущий индекс для следующей навигации
            _previousSlideIndex = currentIndex;
        }
    }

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
