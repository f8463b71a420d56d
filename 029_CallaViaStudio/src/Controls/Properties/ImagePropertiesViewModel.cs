/*
 * Holds the image settings shown in a properties panel and copies each edit to the view models of
 * the selected image elements. Each public setter except CurrentZoom stores the value through
 * SetProperty and, only when it changed, writes the same value to every ImageViewModel returned by
 * GetSelectedImageViewModels. Rotation and the three zoom settings are normalized or clamped
 * first, so the selection receives the corrected value. UpdateSelectedImageElements works the
 * other way: once the base class has recorded the new selection, it reads the first image's
 * settings into the backing fields and raises change notifications, so bindings refresh without
 * anything being pushed back.
 */
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.ViewModels;
using ResourceReference = CallaVia.Studio.Domain.Resources.ResourceReference;

namespace CallaVia.Studio.Controls.Properties
{
    public class ImagePropertiesViewModel : CommonElementPropertiesViewModel
    {
        private ResourceReference _resource = ResourceReference.Empty;
        private Stretch _stretch = Stretch.Uniform;
        private bool _enableImageMap = false;
        private double _minZoom = 0.1;
		
        public string ResourceBasePath
        {
            get => _resourceBasePath;
            set
            {
                // A null value is stored as an empty string, and the selected images receive the
                // same empty string, so the panel and the images stay in step.
                if (SetProperty(ref _resourceBasePath, value ?? string.Empty))
                {
                    foreach (var img in GetSelectedImageViewModels())
                        img.ResourceBasePath = value ?? string.Empty;
                }
            }
        }
        private double _maxZoom = 10.0;
        private double _zoomSpeed = 1.2;
        private bool _showMinimap = false;
        private double _rotation = 0.0;
        private double _currentZoom = 1.0;
        private string _resourceBasePath = string.Empty;

        public ResourceReference Resource
        {
            get => _resource;
            set
            {
                // Pushes to the selection only when SetProperty reports a change, so assigning the
                // current value again writes nothing to the images.
                if (SetProperty(ref _resource, value))
                {
                    foreach (var img in GetSelectedImageViewModels())
                        img.Resource = value;
                }
            }
        }
        
        public Stretch Stretch
        {
            get => _stretch;
            set
            {
                if (SetProperty(ref _stretch, value))
                {
                    foreach (var img in GetSelectedImageViewModels())
                        img.Stretch = value;
                }
            }
        }
        /// <summary>
        /// Enum.GetValues builds a new array of every Stretch member on each read.
        /// </summary>
        public static Array StretchModes => Enum.GetValues(typeof(Stretch));

        public double Rotation
        {
            get => _rotation;
            set
            {
                // Worked values: -30 gives 360 + (-30 % 360) = 330, and 725 gives 725 % 360 = 5.
                double normalized = value;
                
                // Нормализуем значение в диапазоне [0, 360)
                if (normalized < 0)
                    normalized = 360 + (normalized % 360);
                // This check must stay after the negative branch: -360 becomes 360 + 0 = 360
                // there, and this step turns it into 0, so the stored angle is always below 360.
                if (normalized >= 360)
                    normalized = normalized % 360;
                    
                if (SetProperty(ref _rotation, normalized))
                {
                    foreach (var img in GetSelectedImageViewModels())
                        img.Rotation = normalized;
                }
            }
        }

        public bool EnableImageMap
        {
            get => _enableImageMap;
            set
            {
                if (SetProperty(ref _enableImageMap, value))
                {
                    foreach (var img in GetSelectedImageViewModels())
                        img.EnableImageMap = value;
                }
            }
        }

        public double MinZoom
        {
            get => _minZoom;
            set
            {
                // Keeps the value in [0.1, 1.0]; for example 0.05 becomes 0.1 and 3 becomes 1.0,
                // and the clamped value is what the images receive.
                double constrained = Math.Max(0.1, Math.Min(1.0, value));
                if (SetProperty(ref _minZoom, constrained))
                {
                    foreach (var img in GetSelectedImageViewModels())
                        img.MinZoom = constrained;
                }
            }
        }

        public double MaxZoom
        {
            get => _maxZoom;
            set
            {
                // Keeps the value in [1.0, 20.0], so MaxZoom can never be lower than the highest
                // possible MinZoom of 1.0.
                double constrained = Math.Max(1.0, Math.Min(20.0, value));
                if (SetProperty(ref _maxZoom, constrained))
                {
                    foreach (var img in GetSelectedImageViewModels())
                        img.MaxZoom = constrained;
                }
            }
        }

        public double ZoomSpeed
        {
            get => _zoomSpeed;
            set
            {
                // Keeps the value in [1.01, 2.0]; for example 1.0 becomes 1.01 and 5 becomes 2.0.
                double constrained = Math.Max(1.01, Math.Min(2.0, value));
                if (SetProperty(ref _zoomSpeed, constrained))
                {
                    foreach (var img in GetSelectedImageViewModels())
                        img.ZoomSpeed = constrained;
                }
            }
        }

        public bool ShowMinimap
        {
            get => _showMinimap;
            set
            {
                if (SetProperty(ref _showMinimap, value))
                {
                    foreach (var img in GetSelectedImageViewModels())
                        img.ShowMinimap = value;
                }
            }
        }

        public double CurrentZoom
        {
            get => _currentZoom;
            // Unlike the other setters, this only stores the value and raises a notification;
            // nothing is written to the selected images.
            set => SetProperty(ref _currentZoom, value);
        }

        public void UpdateSelectedImageElements(IEnumerable<ControlElement> elements)
        {
            _suppressUpdates = true;
            try
            {
                UpdateSelectedElements(elements);

                // With several images selected, the panel shows the first one's values. If no
                // image is selected, the fields keep their earlier values and no notifications are
                // raised.
                var firstImageVm = GetSelectedImageViewModels().FirstOrDefault();
                if (firstImageVm != null)
                {
                    // Writes the backing fields directly rather than through the setters, so
                    // loading the panel does not copy these values back onto every selected image.
                    _resource = firstImageVm.Resource;
                    _stretch = firstImageVm.Stretch;
                    _rotation = firstImageVm.Rotation;
                    _enableImageMap = firstImageVm.EnableImageMap;
                    _minZoom = firstImageVm.MinZoom;
                    _maxZoom = firstImageVm.MaxZoom;
                    _zoomSpeed = firstImageVm.ZoomSpeed;
                    _showMinimap = firstImageVm.ShowMinimap;
                    _currentZoom = firstImageVm.CurrentZoom;
                    
                    // Raised by hand because the direct field writes above bypass SetProperty.
                    OnPropertyChanged(nameof(Resource));
                    OnPropertyChanged(nameof(Stretch));
                    OnPropertyChanged(nameof(Rotation));
                    OnPropertyChanged(nameof(EnableImageMap));
                    OnPropertyChanged(nameof(MinZoom));
                    OnPropertyChanged(nameof(MaxZoom));
                    OnPropertyChanged(nameof(ZoomSpeed));
                    OnPropertyChanged(nameof(ShowMinimap));
                    OnPropertyChanged(nameof(CurrentZoom));
                }
            }
            finally
            {
                // Runs in finally so the flag is cleared even if reading the selection throws.
                _suppressUpdates = false;
            }
        }

        private IEnumerable<ImageViewModel> GetSelectedImageViewModels()
        {
            // Takes each selected ControlElement, reads the DataContext of its Child when that
            // Child is an Avalonia StyledElement, and keeps only ImageViewModel instances. Other
            // elements drop out without an error. The query is lazy and runs again on every
            // enumeration.
            return SelectedElements
                .OfType<ControlElement>() // Оставляем только ControlElement
                .Select(e => (e.Child as Avalonia.StyledElement)?.DataContext) // Получаем DataContext для Avalonia.StyledElement, чтобы он остался object?
                .OfType<ImageViewModel>(); // Фильтруем только те, что являются ImageViewModel
        }
    }
}
