/*
 * Lets the user pick one local media file and attaches it to the video properties view model. The
 * click handler opens the hosting window's file picker and takes the first local path. When the
 * window's MainViewModel exposes a project with a resource manager, it registers the file and
 * stores a project-relative ResourceReference together with the project's base path. Otherwise, or
 * if anything in that step throws, it sets the raw path as SourceUrl. Filter labels come from
 * application resources, with English text as the fallback.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.IO;
using CallaVia.Studio.Domain.Presentation;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class VideoPropertiesPanel : UserControl
{
    public VideoPropertiesPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs as async void because it is an event handler; only the registration step below is
    /// wrapped in a try block.
    /// </summary>
    private async void OnSelectMediaFileClick(object? sender, RoutedEventArgs e)
    {
        // The storage provider and the MainViewModel both come from the hosting Window, so a panel
        // that is not inside a Window does nothing.
        if (VisualRoot is not Window topLevel)
            return;

        var app = Avalonia.Application.Current!;
        // The combined media filter comes first, then video only, audio only and a catch-all; with
        // AllowMultiple false, at most one file is expected.
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Выберите медиа файл",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new(GetResourceString(app, "MediaFiles", "Media Files")) { Patterns = ["*.mp4", "*.avi", "*.mkv", "*.webm", "*.mov", "*.wmv", "*.flv", "*.m4v", "*.mpg", "*.mpeg", "*.3gp", "*.ogv", "*.mp3", "*.wav", "*.ogg", "*.flac", "*.aac", "*.wma", "*.m4a", "*.opus", "*.oga", "*.aiff", "*.ape", "*.mka"] },
                new(GetResourceString(app, "VideoFiles", "Video Files")) { Patterns = ["*.mp4", "*.avi", "*.mkv", "*.webm", "*.mov", "*.wmv", "*.flv", "*.m4v", "*.mpg", "*.mpeg", "*.3gp", "*.ogv"] },
                new(GetResourceString(app, "AudioFiles", "Audio Files")) { Patterns = ["*.mp3", "*.wav", "*.ogg", "*.flac", "*.aac", "*.wma", "*.m4a", "*.opus", "*.oga", "*.aiff", "*.ape", "*.mka"] },
                new(GetResourceString(app, "AllFiles", "All Files")) { Patterns = ["*"] }
            ]
        });
        // Picked items without a local path are skipped like a cancelled dialog.
        var result = files.Select(file => file.TryGetLocalPath()).OfType<string>().ToArray();
        // A cancelled or empty pick leaves the view model untouched.
        if (result is { Length: > 0 })
        {
            // The DataContext is read after the dialog closes, so the path goes to whatever view
            // model the panel holds at that moment.
            if (DataContext is VideoPropertiesViewModel vm)
            {
                // Only the first local path is used.
                var mediaPath = result[0];
                
                // Получаем Presentation через MainViewModel
                if (topLevel.DataContext is MainViewModel mainViewModel)
                {
                    // The project view model and its Project may each be null; if either is
                    // missing, or the ResourceManager is, the path goes to SourceUrl instead.
                    var presentationViewModel = mainViewModel.Project;
                    var presentation = presentationViewModel?.Project;

                    // Для UI используем Presentation.ResourceBasePath и создаем ResourceReference
                    if (presentationViewModel?.ResourceManager != null && presentation != null)
                    {
                        // Registers the file with the project's resource manager and stores its
                        // path relative to the project's ResourceBasePath. For example, base
                        // C:\Show and registered path C:\Show\media\clip.mp4 give media\clip.mp4.
                        // ResourceBasePath is assigned before Resource because the Resource setter
                        // resolves the path against the base path it already holds. Any exception
                        // falls back to the raw absolute path in SourceUrl, so the pick is not
                        // lost.
                        try
                        {
                            // Определяем тип ресурса
                            var resourceType = ResourceTypeExtensions.DetermineFromPath(mediaPath);
                            
                            // Регистрируем ресурс для создания ResourceReference
                            var handle = await presentationViewModel.ResourceManager.RegisterResourceAsync(mediaPath);
                            
                            // Создаем относительный путь от базового пути Presentation
                            var relativePath = Path.GetRelativePath(
                                presentation.ResourceBasePath,
                                handle.Path);
                            
                            // Обновляем ResourceBasePath в ViewModel
                            vm.ResourceBasePath = presentation.ResourceBasePath;
                            
                            // Создаем ResourceReference
                            vm.Resource = new ResourceReference(resourceType, relativePath);
                        }
                        catch (Exception)
                        {
                            // Если не удалось создать ResourceReference, используем SourceUrl для обратной совместимости
                            vm.SourceUrl = mediaPath;
                        }
                    }
                    else
                    {
                        // Fallback: используем SourceUrl для обратной совместимости
                        vm.SourceUrl = mediaPath;
                    }
                }
                else
                {
                    // Fallback: используем SourceUrl для обратной совместимости
                    vm.SourceUrl = mediaPath;
                }
            }
        }
    }

    /// <summary>
    /// Returns the fallback when the key is missing or its resource is not a string.
    /// </summary>
    private static string GetResourceString(Avalonia.Application app, string key, string fallback) =>
        app.FindResource(key) as string ?? fallback;
}
