/*
 * Creates WebRTC elements as a WebRTCView over a fresh WebRTCViewModel, and through explicit
 * IElementTypeHandler members as WebRTC source scene elements; on both sides no properties are
 * read or written.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using CallaVia.Studio.Controls;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Handlers;

/// <summary>
/// WebRTC元素处理程序
/// </summary>
public class WebRTCElementHandler : IElementTypeHandler
{
    public string ElementType => "webrtc";

    public bool CanHandle(Control control)
    {
        return control is WebRTCView;
    }

    public ControlElement CreateElement(Dictionary<string, object?> properties, Avalonia.Rect bounds, string? id = null)
    {
        var viewModel = new WebRTCViewModel(AppServices.CompatibilityService);
        // The properties argument is not consulted, so every new view starts from the view model's
        // defaults.
        var control = new WebRTCView(viewModel);
        var element = new ControlElement(control, bounds);
        if (!string.IsNullOrEmpty(id))
        {
            element.Id = id;
        }
        return element;
    }

    public Dictionary<string, object?> GetProperties(Control control)
    {
        // Returns a new empty dictionary on each call, whatever the control type.
        return new Dictionary<string, object?>();
    }

    public void SetProperties(Control control, Dictionary<string, object?> properties)
    {
    }

    // The registry's scene-element side: a WebRTC element is a WebRTC source element that keeps
    // nothing but its id and bounds, as above.
    string IElementTypeHandler.TypeName => ElementType;

    /// <summary>
    /// A null id is replaced by a new GUID string, while an empty id is kept as given, unlike the
    /// control path above, which ignores empty ids.
    /// </summary>
    Domain.Elements.SceneElement IElementTypeHandler.CreateElement(
        Dictionary<string, object?> properties, Domain.Rect2D bounds, string? id)
        => new(id ?? System.Guid.NewGuid().ToString(), Domain.Elements.ElementType.WebRtcSource, bounds,
            new Domain.Elements.WebRtcSourceProperties());

    Dictionary<string, object?> IElementTypeHandler.GetProperties(Domain.Elements.SceneElement element)
        => new();

    void IElementTypeHandler.SetProperties(Domain.Elements.SceneElement element, Dictionary<string, object?> properties)
    {
    }
}
