/*
 * Creates and round-trips webrtc_source elements backed by WebRtcSourceProperties. The scene
 * element type is NativeVideoSource, so the serialized name and the element type differ. New
 * elements get audio monitoring on by default.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Services.Handlers;

public sealed class WebRtcSourceElementHandler : IElementTypeHandler
{
    public string TypeName => "webrtc_source";

    public SceneElement CreateElement(
        Dictionary<string, object> properties,
        Rect2D bounds,
        string? id = null)
    {
        var props = new WebRtcSourceProperties();
        props.ImportProperties(properties);

        var element = new SceneElement(
            id ?? Guid.NewGuid().ToString(),
            ElementType.NativeVideoSource,
            bounds,
            props);
        // Imported before the monitoring default, so a stored audioMonitoring value is never
        // overridden; the default applies only to new elements (null id) whose dictionary lacks
        // that key.
        element.ImportProperties(properties);

        // Live inbound WebRTC media is monitored automatically.
        if (id is null && !properties.ContainsKey("audioMonitoring"))
            element.AudioMonitoring = AudioMonitoring.On;

        return element;
    }

    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        // TryAdd keeps the WebRTC value when the common export repeats a key.
        var result = element.GetProperties<WebRtcSourceProperties>().ExportProperties();
        foreach (var kvp in element.ExportProperties())
            result.TryAdd(kvp.Key, kvp.Value);
        return result;
    }

    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        // SetProperties doesn't apply the audio monitoring default, so updates leave monitoring as
        // it was unless the dictionary sets it.
        element.GetProperties<WebRtcSourceProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    public MaterialIconKind Icon => MaterialIconKind.VideoInputComponent;

    public Color AccentColor => Color.FromRgb(66, 165, 245);

    public IElementProperties CreateDefaultProperties() => new WebRtcSourceProperties();

    public ProviderKind ProviderKind => ProviderKind.Shared;
}
