/*
 * Lets the user pick one GIF file and stores it as an image resource reference on the panel's
 * GifPropertiesViewModel. When the window's DataContext is a MainViewModel whose project has a
 * ResourceManager and an inner domain presentation, the file is registered through that manager
 * and the reference keeps a path relative to the presentation's ResourceBasePath. Otherwise, or if
 * registration throws, the picked absolute path is stored instead. The view model's setters then
 * push the base path and the reference on to every selected GIF element.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Панель свойств для GIF элемента
/// </summary>
public partial class GifPropertiesPanel : UserControl
{
    public GifPropertiesPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Обработчик выбора GIF файла
    /// </summary>
    private async void OnSelectGifClick(object? sender, RoutedEventArgs e)
    {
        // The picker needs the StorageProvider of a top-level Window, so a click while the panel
        // is not hosted in a Window does nothing.
        if (VisualRoot is not Window window)
            return;

        var app = Application.Current;
        // The second filter's label is read from application resources by the key "AllFiles", so
        // Application.Current must be set and that resource must exist.
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Выберите GIF файл",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("GIF файлы") { Patterns = ["*.gif"] },
                new FilePickerFileType((string)app!.FindResource("AllFiles")!) { Patterns = ["*"] }
            ]
        });

        // A cancelled picker or a file with no local path leaves the element's current resource.
        var result = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToArray();
        // Only the first local path is used, which matches AllowMultiple being false.
        if (result != null && result.Length > 0)
        {
            // If the panel's DataContext is not a GifPropertiesViewModel, the picked file is
            // ignored.
            var vm = DataContext as GifPropertiesViewModel;
            if (vm != null)
            {
                var gifPath = result[0];
                
                // Регистрируем ресурс через ResourceManager
                var mainViewModel = window.DataContext as CallaVia.Studio.ViewModels.MainViewModel;
                if (mainViewModel != null)
                {
                    var presentation = mainViewModel.Project;
                    // Presentation - это обертка над Domain.Presentation, нужно получить вложенный Presentation
                    var domainPresentation = presentation?.Project;
                    
                    // Both objects are needed: the manager to register the file, and the domain
                    // presentation for the base path the relative path is computed against.
                    if (presentation?.ResourceManager != null && domainPresentation != null)
                    {
                        try
                        {
                            // The relative path is taken from the registered handle's Path, not
                            // from the picked file. For example, base "/proj/res" and handle path
                            // "/proj/res/img/a.gif" give "img/a.gif".
                            var handle = await presentation.ResourceManager.RegisterResourceAsync(gifPath);
                            
                            // Получаем относительный путь для сохранения в метаданных элемента
                            var relativePath = System.IO.Path.GetRelativePath(
                                domainPresentation.ResourceBasePath, 
                                handle.Path);
                            
                            // Сохраняем свойства
                            vm.ResourceBasePath = domainPresentation.ResourceBasePath;
                            // ResourceBasePath is assigned before Resource, so the selected GIF
                            // elements already have the base path when the relative reference
                            // reaches them.
                            vm.Resource = new CallaVia.Studio.Domain.Resources.ResourceReference(
                                Domain.Resources.ResourceType.Image,
                                relativePath);
                        }
                        catch (Exception ex)
                        {
                            // The failure goes only to debug output and the user sees no error.
                            // The element then points at the file's picked absolute location.
                            System.Diagnostics.Debug.WriteLine($"[GifPropertiesPanel] Ошибка регистрации ресурса: {ex.Message}");
                            // Если не удалось зарегистрировать, сохраняем абсолютный путь
                            vm.Resource = new CallaVia.Studio.Domain.Resources.ResourceReference(
                                Domain.Resources.ResourceType.Image,
                                gifPath);
                        }
                    }
                    else
                    {
                        // Without a resource manager or domain presentation, the absolute path is
                        // stored and ResourceBasePath keeps its previous value.
                        vm.Resource = new CallaVia.Studio.Domain.Resources.ResourceReference(
                            Domain.Resources.ResourceType.Image,
                            gifPath);
                    }
                }
                else
                {
                    // The same fallback applies when the window's DataContext is not a
                    // MainViewModel.
                    vm.Resource = new CallaVia.Studio.Domain.Resources.ResourceReference(
                        Domain.Resources.ResourceType.Image,
                        gifPath);
                }
            }
        }
    }
}
