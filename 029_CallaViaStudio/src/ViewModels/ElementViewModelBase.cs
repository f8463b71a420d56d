/*
 * Base for element view models that may not be available on every platform. It keeps an optional
 * compatibility service for subclasses to query in IsSupported, and a fixed message for views to
 * show when an element is unsupported.
 */
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

public abstract class ElementViewModelBase : BaseViewModel
{
    private readonly IPlatformCompatibilityService? _compatibilityService;
    
    protected ElementViewModelBase(IPlatformCompatibilityService? compatibilityService = null)
    {
        _compatibilityService = compatibilityService;
    }
    
    public abstract bool IsSupported { get; }
    
    public string UnsupportedMessage => "Element is not supported on this platform";
    
    protected IPlatformCompatibilityService? CompatibilityService => _compatibilityService;
}
