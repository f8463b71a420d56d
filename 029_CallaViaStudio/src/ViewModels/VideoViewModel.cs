using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Video element whose source is either a resource reference or a direct URL; at most one of the
/// two is held at a time.
/// </summary>
public class VideoViewModel : ElementViewModelBase, Domain.Elements.IResourceElement
{
    private bool _autoplay;
    private Domain.Resources.ResourceReference _resource = Domain.Resources.ResourceReference.Empty;
    private string _directUrl = string.Empty;
    private string _resourceBasePath = string.Empty;

    public VideoViewModel(CallaVia.Studio.Services.IPlatformCompatibilityService? compatibilityService = null) : 
        base(compatibilityService)
    {
    }

    /// <summary>
    /// Gets or sets the resource reference for this video element.
    /// </summary>
    public Domain.Resources.ResourceReference Resource
    {
        get => _resource;
        set
        {
            if (SetProperty(ref _resource, value))
            {
                // Clear direct URL when setting a resource
                _directUrl = string.Empty;
                OnPropertyChanged(nameof(SourceUrl));
            }
        }
    }

    /// <summary>
    /// Gets or sets the base path for resolving relative resource paths.
    /// </summary>
    public string ResourceBasePath
    {
        get => _resourceBasePath;
        set
        {
            // Null is stored as an empty string so path resolution never receives null.
            if (SetProperty(ref _resourceBasePath, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(SourceUrl));
            }
        }
    }

    /// <summary>
    /// Gets or sets the source URL for display and backward compatibility.
    /// If set with a path, creates a resource reference. If set with a URL, stores as direct URL.
    /// </summary>
    public string SourceUrl
    {
        get
        {
            // If we have a resource, get the path from it
            if (!_resource.IsEmpty)
            {
                // A resource takes precedence over the direct URL when both are present.
                return _resource.GetAbsolutePath(ResourceBasePath);
            }
            // Otherwise return the direct URL
            return _directUrl;
        }
        set
        {
            // Check if it's a direct URL (http, https, etc.)
            if (IsDirectUrl(value))
            {
                // Store as direct URL and clear resource
                if (SetProperty(ref _directUrl, value))
                {
                    _resource = Domain.Resources.ResourceReference.Empty;
                    OnPropertyChanged(nameof(SourceUrl));
                }
            }
            else
            {
                // Create resource reference from path
                var resourceType = Domain.Resources.ResourceTypeExtensions.DetermineFromPath(value);
                // Empty or whitespace input clears the source to the empty resource.
                var newResource = string.IsNullOrWhiteSpace(value)
                    ? Domain.Resources.ResourceReference.Empty
                    : new Domain.Resources.ResourceReference(resourceType, value);
                
                // Fields are written directly here, so Resource and SourceUrl are raised by hand.
                if (!_resource.Equals(newResource))
                {
                    _resource = newResource;
                    _directUrl = string.Empty;
                    OnPropertyChanged(nameof(Resource));
                    OnPropertyChanged(nameof(SourceUrl));
                }
            }
        }
    }

    public bool Autoplay
    {
        get => _autoplay;
        set => SetProperty(ref _autoplay, value);
    }

    public override bool IsSupported => this.CompatibilityService?.IsInkToolSupported(Domain.Draw.InkTool.EmbedWebView) ?? true;

    public void LoadVideo(string url)
    {
        // On unsupported platforms the call is ignored and the current source is kept.
        if (!IsSupported)
            return;

        SourceUrl = url;
    }

    private static bool IsDirectUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        
        return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("file://", StringComparison.OrdinalIgnoreCase);
    }
}
