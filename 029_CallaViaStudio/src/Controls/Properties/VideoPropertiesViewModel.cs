/*
 * Holds the video settings shown in the properties panel and mirrors each edit onto every selected
 * video element. Each setter stores the value, then pushes it to the VideoViewModel behind each
 * selected VideoView. The source and autoplay setters also write straight to live media player
 * controls. Setting Resource rewrites the SourceUrl backing field and resolves the path against
 * ResourceBasePath, so the base path has to be set first. UpdateSelectedVideoElements loads the
 * panel from the first selected element through SetVideo, which writes backing fields directly so
 * the load does not echo back to the elements.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using CallaVia.Studio.Domain.Presentation;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Each setter fans out only when SetProperty reports a change, so assigning the current value
/// again pushes nothing to elements or controls.
/// </summary>
public class VideoPropertiesViewModel : CommonElementPropertiesViewModel
{
    /// <summary>
    /// Starts as ResourceReference.Empty, so the IsEmpty checks in the Resource setter work before
    /// any video is loaded.
    /// </summary>
    private ResourceReference _resource = ResourceReference.Empty;
    private string _sourceUrl = string.Empty;
    private bool _autoplay = false;
    private string _resourceBasePath = string.Empty;

    /// <summary>
    /// Базовый путь для разрешения относительных путей ресурсов.
    /// </summary>
    public string ResourceBasePath
    {
        get => _resourceBasePath;
        set
        {
            // Null is stored and propagated as an empty string, so elements never receive a null
            // base path from here.
            if (SetProperty(ref _resourceBasePath, value ?? string.Empty))
            {
                // Применяем изменения ко всем выбранным видео элементам
                var videoViewModels = GetSelectedVideoViewModels();
                foreach (var videoViewModel in videoViewModels)
                {
                    videoViewModel.ResourceBasePath = value ?? string.Empty;
                }
            }
        }
    }

    public ResourceReference Resource
    {
        get => _resource;
        set
        {
            if (SetProperty(ref _resource, value))
            {
                // Применяем изменения ко всем выбранным видео элементам
                var videoViewModels = GetSelectedVideoViewModels();
                foreach (var videoViewModel in videoViewModels)
                {
                    videoViewModel.Resource = value;
                }
                
                // Для обратной совместимости обновляем SourceUrl
                _sourceUrl = _resource.IsEmpty ? string.Empty : _resource.Path;
                // The backing field is written instead of the SourceUrl property. That keeps the
                // SourceUrl setter from pushing the unresolved relative path to the elements and
                // player controls, while this line still notifies the UI.
                OnPropertyChanged(nameof(SourceUrl));

                // Обновляем MediaPlayerControl контрол, если он создан, разрешая относительный путь
                if (!_resource.IsEmpty)
                {
                    // An empty reference skips this block, so player controls keep their previous
                    // source. Otherwise the path is resolved with the base path already held,
                    // which is why the panel assigns ResourceBasePath before Resource.
                    var resolvedSourceUrl = _resource.GetAbsolutePath(_resourceBasePath);
                    foreach (var controlElement in SelectedElements.OfType<ControlElement>())
                    {
                        var control = controlElement.GetControl();
                        // Only these two player types receive the new source; any other control is
                        // left as is.
                        if (control is SDL2MediaPlayerControl sdl2MediaPlayerControl)
                        {
                            sdl2MediaPlayerControl.SourceUrl = resolvedSourceUrl;
                        }
                        else if (control is UnifiedMediaPlayerControl unifiedMediaPlayerControl)
                        {
                            unifiedMediaPlayerControl.SourceUrl = resolvedSourceUrl;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Устаревшее свойство. Используйте <see cref="Resource"/> для работы с ресурсами.
    /// Оставлено для обратной совместимости.
    /// </summary>
    public string SourceUrl
    {
        get => _sourceUrl;
        set
        {
            // Unlike Resource, this value reaches the controls unchanged, with no base-path
            // resolution.
            if (SetProperty(ref _sourceUrl, value))
            {
                // Применяем изменения ко всем выбранным видео элементам
                var videoViewModels = GetSelectedVideoViewModels();
                foreach (var videoViewModel in videoViewModels)
                {
                    videoViewModel.SourceUrl = value;
                }

                // Обновляем MediaPlayerControl контрол, если он создан
                foreach (var controlElement in SelectedElements.OfType<ControlElement>())
                {
                    var control = controlElement.GetControl();
                    if (control is SDL2MediaPlayerControl sdl2MediaPlayerControl)
                    {
                        sdl2MediaPlayerControl.SourceUrl = value;
                    }
                    else if (control is UnifiedMediaPlayerControl unifiedMediaPlayerControl)
                    {
                        unifiedMediaPlayerControl.SourceUrl = value;
                    }
                }
            }
        }
    }

    public bool Autoplay
    {
        get => _autoplay;
        set
        {
            if (SetProperty(ref _autoplay, value))
            {
                // Применяем изменения ко всем выбранным видео элементам
                var videoViewModels = GetSelectedVideoViewModels();
                foreach (var videoViewModel in videoViewModels)
                {
                    videoViewModel.Autoplay = value;
                }

                // Обновляем MediaPlayerControl контрол, если он создан
                foreach (var controlElement in SelectedElements.OfType<ControlElement>())
                {
                    // Autoplay is pushed only to SDL2MediaPlayerControl instances.
                    if (controlElement.GetControl() is SDL2MediaPlayerControl mediaPlayerControl)
                    {
                        mediaPlayerControl.Autoplay = value;
                    }
                }
            }
        }
    }

    public void SetVideo(VideoViewModel videoViewModel)
    {
        // A null argument leaves the panel's current values in place.
        if (videoViewModel == null)
            return;

        // Fields are written directly so the UI is notified without running the setters, which
        // would write the same values back into every selected element and control.
        _resource = videoViewModel.Resource;
        _sourceUrl = videoViewModel.SourceUrl;
        _autoplay = videoViewModel.Autoplay;
        
        OnPropertyChanged(nameof(Resource));
        OnPropertyChanged(nameof(SourceUrl));
        OnPropertyChanged(nameof(Autoplay));
    }

    public void UpdateSelectedVideoElements(IEnumerable<ControlElement> elements)
    {
        // Only the first element seeds the panel; if it is not a VideoView with a VideoViewModel,
        // the panel keeps the values it showed before.
        UpdateSelectedElements(elements);
        var videoViewModel = (elements.FirstOrDefault()?.GetControl() as VideoView)?.DataContext as VideoViewModel;
        if (videoViewModel != null)
        {
            SetVideo(videoViewModel);
        }
    }

    /// <summary>
    /// Получает список всех выбранных VideoViewModel из SelectedElements.
    /// </summary>
    private IEnumerable<VideoViewModel> GetSelectedVideoViewModels()
    {
        // The iterator is lazy, so the selection is read when a setter loops over it rather than
        // when this method is called. Elements that are not VideoViews, or that lack a
        // VideoViewModel, are skipped.
        foreach (var controlElement in SelectedElements.OfType<ControlElement>())
        {
            var control = controlElement.GetControl();
            if (control is VideoView videoView)
            {
                var videoViewModel = videoView.DataContext as VideoViewModel;
                if (videoViewModel != null)
                {
                    yield return videoViewModel;
                }
            }
        }
    }
}
