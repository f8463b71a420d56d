/*
 * Exposes a fixed WebRTC front-end address for binding. The element counts as supported unless the
 * compatibility service rejects the WebRTC tool.
 */
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

public class WebRTCViewModel : ElementViewModelBase
{
    private const string WebRTCUrl = "https://webrtc-front.sample-host.example";

    public WebRTCViewModel(CallaVia.Studio.Services.IPlatformCompatibilityService? compatibilityService = null) : 
        base(compatibilityService)
    {
    }

    public string Address => WebRTCUrl;

    public override bool IsSupported => this.CompatibilityService?.IsInkToolSupported(InkTool.WebRTC) ?? true;
}
