/*
 * Creates, reads and updates audio scene elements, each carrying a MediaProperties object for its
 * type-specific settings. CreateElement and SetProperties feed one dictionary to both that object
 * and the element, and GetProperties merges both exports back into one dictionary.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Handlers;

public sealed class AudioElementHandler : IElementTypeHandler
{
    public string TypeName => "audio";

    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, string? id = null)
    {
        var props = new MediaProperties();
        props.ImportProperties(properties);

        // A null id is replaced by a new GUID string.
        var element = new SceneElement(id ?? Guid.NewGuid().ToString(), ElementType.Audio, bounds, props);
        element.ImportProperties(properties);
        return element;
    }

    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        var dict = element.GetProperties<MediaProperties>().ExportProperties();
        // TryAdd never overwrites, so on a shared key the MediaProperties value wins over the
        // element-level one.
        foreach (var entry in element.ExportProperties())
            dict.TryAdd(entry.Key, entry.Value);
        return dict;
    }

    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        // Typed settings are imported before element-level ones, in the same order as
        // CreateElement.
        element.GetProperties<MediaProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    public MaterialIconKind Icon => MaterialIconKind.Music;
    public Color AccentColor => Color.FromRgb(132, 112, 232);

    public IElementProperties? CreateDefaultProperties() => new MediaProperties();

    public bool IsCanvasRendered => true;
    /// <summary>
    /// Each call builds a new renderer bound to the given element.
    /// </summary>
    public IDirectCanvasRenderer? CreateCanvasRenderer(SceneElement element) => new AudioCanvasRenderer(element);
    public ProviderKind ProviderKind => ProviderKind.Shared;
    public ResourceType ResourceType => ResourceType.Audio;
}
