/*
 * Creates, reads and updates video scene elements. Settings go to a MediaProperties object, as in
 * the audio handler, and to the element itself; reads merge both, with MediaProperties values kept
 * on shared keys. Elements are tagged ElementType.Video and report the Video resource type.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Handlers;

public class VideoElementHandler : IElementTypeHandler
{
    public string TypeName => "video";

    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, string? id = null)
    {
        var props = new MediaProperties();
        props.ImportProperties(properties);

        // A null id is replaced with a new GUID string.
        var element = new SceneElement(id ?? Guid.NewGuid().ToString(), ElementType.Video, bounds, props);
        element.ImportProperties(properties);
        return element;
    }

    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        var dict = element.GetProperties<MediaProperties>().ExportProperties();
        // TryAdd adds an element-level entry only if MediaProperties did not already export that
        // key.
        foreach (var entry in element.ExportProperties())
            dict.TryAdd(entry.Key, entry.Value);
        return dict;
    }

    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        // Updates MediaProperties first and then the element, the same two-step import
        // CreateElement performs.
        element.GetProperties<MediaProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    public MaterialIconKind Icon => MaterialIconKind.PlayBoxOutline;
    public Color AccentColor => Color.FromRgb(255, 167, 38);

    public IElementProperties? CreateDefaultProperties() => new MediaProperties();
    public ProviderKind ProviderKind => ProviderKind.Shared;
    public ResourceType ResourceType => ResourceType.Video;
}
