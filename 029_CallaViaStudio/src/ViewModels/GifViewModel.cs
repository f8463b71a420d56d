/*
 * View model for a GIF element: a resource reference resolved against a base path, plus stretch
 * and rotation. GifPath and HasGif are computed, so changing Resource or ResourceBasePath raises
 * change notices for both of them.
 */
using System;
using System.IO;
using Avalonia.Media;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

public class GifViewModel : ElementViewModelBase, IResourceElement, IDisposable
{
    private double _rotation;
    private ResourceReference _resource = ResourceReference.Empty;
    private Stretch _stretch = Stretch.Uniform;
    private string _resourceBasePath = string.Empty;

    public GifViewModel(IPlatformCompatibilityService? compatibilityService = null) : base(compatibilityService)
    {
    }
    
    /// <summary>
    /// Treated as supported when no compatibility service was given.
    /// </summary>
    public override bool IsSupported => CompatibilityService?.IsInkToolSupported(InkTool.Gif) ?? true;
    
    public ResourceReference Resource
    {
        get => _resource;
        set
        {
            if (SetProperty(ref _resource, value))
            {
                OnPropertyChanged(nameof(GifPath));
                OnPropertyChanged(nameof(HasGif));
            }
        }
    }
    
    public string ResourceBasePath
    {
        get => _resourceBasePath;
        set
        {
            // Null is stored as an empty string, so path resolution always receives a string.
            if (SetProperty(ref _resourceBasePath, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(GifPath));
                OnPropertyChanged(nameof(HasGif));
            }
        }
    }
    
    /// <summary>
    /// An empty reference gives an empty path without consulting the base path.
    /// </summary>
    public string GifPath => _resource.IsEmpty ? string.Empty : _resource.GetAbsolutePath(ResourceBasePath);
    
    /// <summary>
    /// Checks the disk on every read. A file added or removed later is seen only when a change
    /// notice makes bindings read this property again.
    /// </summary>
    public bool HasGif => !string.IsNullOrEmpty(GifPath) && System.IO.File.Exists(GifPath);

    public Stretch Stretch
    {
        get => _stretch;
        set => SetProperty(ref _stretch, value);
    }

    public double Rotation
    {
        get => _rotation;
        set => SetProperty(ref _rotation, value);
    }

    protected void Dispose(bool disposing)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
