/*
 * Creates, reads and updates image scene elements backed by ImageProperties, and supplies the
 * per-element canvas renderer that draws them. Input dictionaries go to both ImageProperties and
 * the element; reads merge both, with ImageProperties values taking precedence on shared keys.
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

public class ImageElementHandler : IElementTypeHandler
{
    public string TypeName => "image";

    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, string? id = null)
    {
        var props = new ImageProperties();
        props.ImportProperties(properties);

        // A null id yields a new GUID string.
        var element = new SceneElement(id ?? Guid.NewGuid().ToString(), ElementType.Image, bounds, props);
        element.ImportProperties(properties);
        return element;
    }

    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        var dict = element.GetProperties<ImageProperties>().ExportProperties();
        foreach (var entry in element.ExportProperties())
            dict.TryAdd(entry.Key, entry.Value);
        return dict;
    }

    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        element.GetProperties<ImageProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    public bool IsCanvasRendered => true;
    /// <summary>
    /// Returns a new ImageCanvasRenderer on each call, bound to the given element.
    /// </summary>
    public IDirectCanvasRenderer? CreateCanvasRenderer(SceneElement element) => new ImageCanvasRenderer(element);

    public MaterialIconKind Icon => MaterialIconKind.Image;
    public Color AccentColor => Color.FromRgb(186, 104, 200);

    public IElementProperties? CreateDefaultProperties() => new ImageProperties();
    /// <summary>
    /// Signals that a resource change needs the element's scene item rebuilt.
    /// </summary>
    public bool RequiresSceneItemRecreationOnResourceChange => true;
    /// <summary>
    /// Checks only the properties type, not whether an image path is set; compare the PDF handler,
    /// which also requires a non-empty path.
    /// </summary>
    public bool IsContentReady(SceneElement element) => element.Properties is ImageProperties;
    public ResourceType ResourceType => ResourceType.Image;
}
