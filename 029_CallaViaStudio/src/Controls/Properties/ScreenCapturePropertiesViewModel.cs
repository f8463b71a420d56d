using System.ComponentModel;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// ViewModel для панели свойств элемента захвата экрана.
/// Предоставляет доступ к настройкам выбранного экрана и функциям управления захватом.
/// </summary>
public class ScreenCapturePropertiesViewModel : CommonElementPropertiesViewModel
{
    /// <summary>
    /// Null when created by the designer constructor; every member then falls back to defaults and
    /// ToggleCapture does nothing.
    /// </summary>
    private readonly ScreenCaptureViewModel? _screenCaptureViewModel;

    /// <summary>
    /// Конструктор для дизайнера Avalonia
    /// </summary>
    public ScreenCapturePropertiesViewModel()
    {
        // Этот конструктор используется только для дизайнера или когда конфигурация создается из XAML
    }

    /// <summary>
    /// Создает новый экземпляр ViewModel для свойств захвата экрана
    /// </summary>
    public ScreenCapturePropertiesViewModel(ScreenCaptureViewModel? screenCaptureViewModel)
    {
        _screenCaptureViewModel = screenCaptureViewModel;
        
        if (_screenCaptureViewModel != null)
        {
            // Подписываемся на изменения свойств модели захвата экрана
            _screenCaptureViewModel.PropertyChanged += OnScreenCapturePropertyChanged;
        }
    }
    
    /// <summary>
    /// Индекс выбранного экрана для захвата
    /// </summary>
    public int ScreenIndex
    {
        // Reads and writes go straight through to the capture view model; no local copy is kept.
        get => _screenCaptureViewModel?.ScreenIndex ?? 0;
        set 
        {
            if (_screenCaptureViewModel != null)
                _screenCaptureViewModel.ScreenIndex = value;
                
            // Raised even with no capture view model, and also raised again by the forwarded
            // change when there is one.
            OnPropertyChanged(nameof(ScreenIndex));
        }
    }

    /// <summary>
    /// Текущий статус захвата (активен/неактивен)
    /// </summary>
    public bool IsCapturing => _screenCaptureViewModel?.IsCapturing ?? false;
    
    /// <summary>
    /// Текст кнопки в зависимости от состояния захвата
    /// </summary>
    public string CaptureButtonText => IsCapturing ? "Остановить захват" : "Начать захват";
    
    /// <summary>
    /// Иконка для кнопки в зависимости от состояния захвата
    /// </summary>
    public string CaptureButtonIconData => IsCapturing 
        ? "M8,12L14,12L14,18L8,18L8,12Z" // иконка остановки
        : "M8,5.14L17,10.58L8,16.02L8,5.14Z"; // иконка воспроизведения
        
    /// <summary>
    /// Переключает состояние захвата экрана
    /// </summary>
    public void ToggleCapture()
    {
        if (_screenCaptureViewModel == null)
            return;
            
        // Decides from the capture view model's current state, not the cached IsCapturing of this
        // class.
        if (_screenCaptureViewModel.IsCapturing)
            _screenCaptureViewModel.StopCapture();
        else
            _screenCaptureViewModel.StartCapture();
    }
    
    /// <summary>
    /// Обрабатывает изменения свойств модели захвата экрана
    /// </summary>
    private void OnScreenCapturePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Переадресуем уведомления об изменениях свойств от модели захвата экрана
        switch (e.PropertyName)
        {
            // Matching relies on these property names being identical to the ones raised by the
            // capture view model.
            case nameof(IsCapturing):
                OnPropertyChanged(nameof(IsCapturing));
                // Button text and icon derive from IsCapturing, so they must be re-announced
                // together with it.
                OnPropertyChanged(nameof(CaptureButtonText));
                OnPropertyChanged(nameof(CaptureButtonIconData));
                break;
            
            case nameof(ScreenIndex):
                OnPropertyChanged(nameof(ScreenIndex));
                break;
        }
    }
} 
