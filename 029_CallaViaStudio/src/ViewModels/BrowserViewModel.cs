/*
 * Holds the address for a web view element. NavigateToUrl only changes Address, and does nothing
 * when the platform reports the WebView tool as unsupported; with no compatibility service, the
 * element counts as supported.
 */
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

public class BrowserViewModel : ElementViewModelBase
{
    private string _address = "https://google.com";

    public BrowserViewModel(IPlatformCompatibilityService? compatibilityService = null) : base(compatibilityService)
    {
    }
    
    public string Address
    {
        get => _address;
        set => SetProperty(ref _address, value);
    }
    
    public override bool IsSupported => CompatibilityService?.IsInkToolSupported(InkTool.WebView) ?? true;
    
    public void NavigateToUrl(string url)
    {
        if (!IsSupported)
            return;
        
        Address = url;
    }
}
