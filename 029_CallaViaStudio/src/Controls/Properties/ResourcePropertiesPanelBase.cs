/*
 * Lets property panels register a file with the project's ResourceManager and then attach it to an
 * element view model. Callers first call RegisterResourceAsync; a non-null
 * ResourceRegistrationResult carries the stored absolute path, its path relative to the project's
 * resource base path, the resource id and that base path. They then pass it to
 * SetResourceToViewModel. SetResourceDirectly skips registration and stores the given path
 * unchanged.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Presentation;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Базовый класс для панелей свойств, которым нужна регистрация ресурсов
/// </summary>
public abstract class ResourcePropertiesPanelBase : UserControl
{
    /// <summary>
    /// Регистрирует ресурс и возвращает стандартный результат
    /// </summary>
    protected async Task<ResourceRegistrationResult?> RegisterResourceAsync(string? filePath, CallaVia.Studio.ViewModels.Project.ProjectViewModel presentationVm, CallaVia.Studio.Domain.Project.Project presentation)
    {
        // A null or empty path returns null, the same result as a failed registration.
        if (string.IsNullOrEmpty(filePath))
        {
            return null;
        }
        
        // Регистрируем ресурс через ResourceManager
        if (presentationVm?.ResourceManager == null)
        {
            return null;
        }

        // The base path is required because the relative path is computed against it.
        if (presentation == null || string.IsNullOrEmpty(presentation.ResourceBasePath))
        {
            return null;
        }

        try
        {
            // Регистрируем ресурс
            var resource = await presentationVm.ResourceManager.RegisterResourceAsync(filePath);
                        
            // Вычисляем относительный путь
            string relativePath = Path.GetRelativePath(presentation.ResourceBasePath, resource.Path);
            
            // For example, base "/p/res" and resource path "/p/res/img/a.png" give RelativePath
            // "img/a.png".
            return new ResourceRegistrationResult
            {
                RelativePath = relativePath,
                AbsolutePath = resource.Path,
                ResourceId = resource.Id,
                ResourceBasePath = presentation.ResourceBasePath
            };
        }
        catch (Exception)
        {
            // Any exception from registration or path computation becomes null, so callers cannot
            // tell failure causes apart.
            return null;
        }
    }
    
    /// <summary>
    /// Устанавливает ресурс в ViewModel через ResourceReference
    /// </summary>
    protected void SetResourceToViewModel<T>(T viewModel, ResourceRegistrationResult result, ResourceType resourceType) where T : IResourceElement
    {
        // The base path is stored together with the relative reference so that reference can be
        // resolved against it.
        viewModel.ResourceBasePath = result.ResourceBasePath;
        viewModel.Resource = new ResourceReference(resourceType, result.RelativePath);
    }
    
    /// <summary>
    /// Устанавливает ресурс напрямую в ViewModel
    /// </summary>
    protected void SetResourceDirectly<T>(T viewModel, string filePath, ResourceType resourceType) where T : IResourceElement
    {
        // Neither registers the file nor touches ResourceBasePath.
        viewModel.Resource = new ResourceReference(resourceType, filePath);
    }
}

/// <summary>
/// Результат регистрации ресурса
/// </summary>
public class ResourceRegistrationResult
{
    /// <summary>
    /// Each property defaults to an empty string, never null.
    /// </summary>
    public string RelativePath { get; init; } = string.Empty;
    public string AbsolutePath { get; init; } = string.Empty;
    public string ResourceId { get; init; } = string.Empty;
    public string ResourceBasePath { get; init; } = string.Empty;
} 
