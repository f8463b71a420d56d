using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.IO;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// ViewModel для управления изображениями на слайдах.
/// Предоставляет свойства для изменения расположения, масштаба, поворота и порядка отображения.
/// </summary>
public class ImageViewModel : ElementViewModelBase, IResourceElement
{
    private ResourceReference _resource = ResourceReference.Empty;
    private Stretch _stretch = Stretch.Uniform;
    private double _rotation;
    private IImage? _image;
    private string _resourceBasePath = string.Empty;
    
    // === ПОДДЕРЖКА ОБЛАСТЕЙ (IMAGEMAP) ===
    // Включает функциональность зума в определенных областях изображения
    private bool _enableImageMap = false;
    private double _minZoom = 1.0;
    private double _maxZoom = 10.0;
    private double _zoomSpeed = 1.2;
    
    // === МИНИКАРТА ===
    // Показывает миниатюру общего вида при зуме
    private bool _showMinimap = true;
    private double _currentZoom = 1.0;
    
    // === ПОЗИЦИЯ ОБРЕЗКИ ===
    // Смещение для показа нужной части изображения при зуме
    private double _offsetX;
    private double _offsetY;

    public ImageViewModel(IPlatformCompatibilityService? compatibilityService = null) : base(compatibilityService)
    {
    }

    /// <summary>
    /// Путь к файлу изображения.
    /// Поддерживает форматы JPG, PNG, GIF и другие, поддерживаемые Avalonia.
    /// </summary>
    public ResourceReference Resource
    {
        get => _resource;
        set
        {
            // ImagePath depends on the resource, so bindings to it are notified and the bitmap
            // reloads only when the reference actually changes.
            if (SetProperty(ref _resource, value))
            {
                OnPropertyChanged(nameof(ImagePath));
                UpdateImage();
            }
        }
    }

    public string ResourceBasePath
    {
        get => _resourceBasePath;
        set
        {
            // A null base path is stored as an empty string, so ImagePath never receives null as
            // its base.
            if (SetProperty(ref _resourceBasePath, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(ImagePath));
                UpdateImage();
            }
        }
    }

    /// <summary>
    /// An empty resource yields an empty path; LoadImage then clears Image instead of touching the
    /// file system.
    /// </summary>
    public string ImagePath => _resource.IsEmpty ? string.Empty : _resource.GetAbsolutePath(ResourceBasePath);

    /// <summary>
    /// Режим растягивания изображения в контейнере.
    /// </summary>
    public Stretch Stretch
    {
        get => _stretch;
        set => SetProperty(ref _stretch, value);
    }

    /// <summary>
    /// Угол поворота изображения в градусах.
    /// </summary>
    public double Rotation
    {
        get => _rotation;
        set
        {
            // Нормализация угла в диапазон 0-360
            double normalizedRotation = value;
            if (normalizedRotation < 0)
            {
                // A negative angle maps into the 0..360 range: -90 gives 360 + (-90 % 360) = 270.
                // An exact multiple such as -360 gives 360 here, which the next check folds back
                // to 0.
                normalizedRotation = 360 + normalizedRotation % 360;
            }
            if (normalizedRotation >= 360)
            {
                // Values of 360 or more wrap around, so 450 becomes 90; values already in [0, 360)
                // pass through unchanged.
                normalizedRotation %= 360;
            }
            
            SetProperty(ref _rotation, normalizedRotation);
        }
    }

    /// <summary>
    /// Загруженное изображение для отображения.
    /// </summary>
    public IImage? Image
    {
        get => _image;
        private set => SetProperty(ref _image, value);
    }

    /// <summary>
    /// Проверка поддержки изображений в текущей системе.
    /// </summary>
    public override bool IsSupported =>
        CompatibilityService?.IsInkToolSupported(CallaVia.Studio.Domain.Draw.InkTool.Picture) ?? true;

    #region ПОДДЕРЖКА ОБЛАСТЕЙ (IMAGEMAP)
    
    /// <summary>
    /// Включает функциональность зума в определенных областях изображения.
    /// </summary>
    public bool EnableImageMap
    {
        get => _enableImageMap;
        set => SetProperty(ref _enableImageMap, value);
    }

    /// <summary>
    /// Минимальный уровень зума.
    /// </summary>
    public double MinZoom
    {
        get => _minZoom;
        // Only the lower bound is enforced here; nothing keeps MinZoom below MaxZoom.
        set => SetProperty(ref _minZoom, Math.Max(1.0, value));
    }

    /// <summary>
    /// Максимальный уровень зума.
    /// </summary>
    public double MaxZoom
    {
        get => _maxZoom;
        // Only the upper bound of 20 is enforced; a value below MinZoom is accepted as is.
        set => SetProperty(ref _maxZoom, Math.Min(20.0, value));
    }

    /// <summary>
    /// Скорость зума за одно вращение колеса мыши.
    /// </summary>
    public double ZoomSpeed
    {
        get => _zoomSpeed;
        // Clamped to [1.01, 2.0], so one wheel step always changes the zoom by at least 1% and at
        // most doubles it.
        set => SetProperty(ref _zoomSpeed, Math.Max(1.01, Math.Min(2.0, value)));
    }
    
    /// <summary>
    /// Показывать миниатюру (минимаг) для навигации.
    /// </summary>
    public bool ShowMinimap
    {
        get => _showMinimap;
        set => SetProperty(ref _showMinimap, value);
    }
    
    /// <summary>
    /// Текущий уровень зума (для миникарты).
    /// </summary>
    public double CurrentZoom
    {
        get => _currentZoom;
        set => SetProperty(ref _currentZoom, value);
    }

    #endregion
    
    #region ПОЗИЦИОНИРОВАНИЕ
    
    /// <summary>
    /// Смещение по X для позиционирования при зуме.
    /// </summary>
    public double OffsetX
    {
        get => _offsetX;
        set => SetProperty(ref _offsetX, value);
    }
    
    /// <summary>
    /// Смещение по Y для позиционирования при зуме.
    /// </summary>
    public double OffsetY
    {
        get => _offsetY;
        set => SetProperty(ref _offsetY, value);
    }

    #endregion

    /// <summary>
    /// Обновление изображения при изменении пути.
    /// </summary>
    public void UpdateImage()
    {
        LoadImage(ImagePath);
    }

    /// <summary>
    /// Загружает изображение из файла.
    /// </summary>
    /// <param name="path">Путь к файлу изображения</param>
    private void LoadImage(string path)
    {
        try
        {
            // A missing file or a blank path clears the image rather than throwing, so a broken
            // reference simply shows nothing.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                var bitmap = new Bitmap(path);
                Image = bitmap;
            }
            else
            {
                Image = null;
            }
        }
        catch (Exception)
        {
            Image = null;
        }
    }
}
