/*
 * Holds the GIF-specific values shown in the properties panel: resource, base path, stretch and
 * rotation. Each change is mirrored onto every selected GIF element. The selected items come from
 * the base class's SelectedElements, where each is a ControlElement whose child's DataContext is a
 * GifViewModel. UpdateSelectedGifElements reloads the selection and copies the first GIF's values
 * into the backing fields, raising notifications without going through the setters.
 */
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// ViewModel для панели свойств GIF
/// </summary>
public class GifPropertiesViewModel : CommonElementPropertiesViewModel
{
    /// <summary>
    /// These defaults stay in effect until a selection containing a GIF is loaded.
    /// </summary>
    private ResourceReference _resource = ResourceReference.Empty;
    private Avalonia.Media.Stretch _stretch = Avalonia.Media.Stretch.Uniform;
    private double _rotation = 0.0;

    /// <summary>
    /// Базовый путь к ресурсам (для сохранения относительных путей)
    /// </summary>
    public string ResourceBasePath
    {
        get => _resourceBasePath;
        set
        {
            // Null is stored as an empty string, and elements are updated only when SetProperty
            // reports that the value changed.
            if (SetProperty(ref _resourceBasePath, value ?? string.Empty))
            {
                foreach (var gifViewModel in GetSelectedGifViewModels())
                {
                    gifViewModel.ResourceBasePath = value ?? string.Empty;
                }
            }
        }
    }

    private string _resourceBasePath = string.Empty;

    /// <summary>
    /// Ссылка на ресурс GIF
    /// </summary>
    public ResourceReference Resource
    {
        get => _resource;
        set
        {
            if (SetProperty(ref _resource, value))
            {
                foreach (var gifViewModel in GetSelectedGifViewModels().ToList())
                {
                    gifViewModel.Resource = value;
                }
            }
        }
    }

    /// <summary>
    /// Режим растягивания изображения
    /// </summary>
    public Avalonia.Media.Stretch Stretch
    {
        get => _stretch;
        set
        {
            if (SetProperty(ref _stretch, value))
            {
                foreach (var gifViewModel in GetSelectedGifViewModels())
                {
                    gifViewModel.Stretch = value;
                }
            }
        }
    }

    /// <summary>
    /// Список доступных режимов растягивания
    /// </summary>
    public static Array StretchModes => Enum.GetValues(typeof(Avalonia.Media.Stretch));

    /// <summary>
    /// Поворот GIF (в градусах)
    /// </summary>
    public double Rotation
    {
        get => _rotation;
        set
        {
            // Нормализуем угол в диапазон 0-360
            var normalizedValue = value;
            // The first check maps a negative angle upward and the second folds values of 360 or
            // more. For example, -30 gives 360 + (-30) = 330, and 725 gives 5. For -360, the first
            // step gives 360, which the second step turns into 0, so the order of the two checks
            // matters.
            if (normalizedValue < 0)
                normalizedValue = 360 + normalizedValue % 360;
            if (normalizedValue >= 360)
                normalizedValue = normalizedValue % 360;
                
            // Elements receive the normalized angle, not the raw input.
            if (SetProperty(ref _rotation, normalizedValue))
            {
                foreach (var gifViewModel in GetSelectedGifViewModels())
                {
                    gifViewModel.Rotation = normalizedValue;
                }
            }
        }
    }

    /// <summary>
    /// Обновляет свойства из выделенных GIF элементов
    /// </summary>
    public void UpdateSelectedGifElements(IEnumerable<ControlElement> elements)
    {
        // The flag is set for the whole reload and cleared in finally, even if
        // UpdateSelectedElements throws.
        _suppressUpdates = true;
        try
        {
            UpdateSelectedElements(elements);
            // Only the first GIF's values are shown. With no GIF in the selection, the fields keep
            // their previous values.
            var firstGif = GetSelectedGifViewModels().FirstOrDefault();
            if (firstGif != null)
            {
                // Writing the fields directly skips the setters, so loading the selection does not
                // push these values back onto the elements.
                _resource = firstGif.Resource;
                _stretch = firstGif.Stretch;
                _rotation = firstGif.Rotation;
                OnPropertyChanged(nameof(Resource));
                OnPropertyChanged(nameof(Stretch));
                OnPropertyChanged(nameof(Rotation));
            }
        }
        finally
        {
            _suppressUpdates = false;
        }
    }

    private IEnumerable<GifViewModel> GetSelectedGifViewModels()
    {
        // Elements whose Child is null or whose DataContext is not a GifViewModel are skipped. The
        // query is lazy and is evaluated again on each call.
        return SelectedElements
            .OfType<ControlElement>()
            .Select(e => e.Child?.DataContext)
            .OfType<GifViewModel>();
    }
}
