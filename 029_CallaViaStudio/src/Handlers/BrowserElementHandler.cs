/*
 * Creates, reads and updates browser scene elements, each holding a BrowserProperties object
 * beside the element's own settings. The same input dictionary goes to both layers on create and
 * on set, and reads merge both layers into one dictionary.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Handlers;

public class BrowserElementHandler : IElementTypeHandler
{
    public string TypeName => "browser";

    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, string? id = null)
    {
        var props = new BrowserProperties();
        props.ImportProperties(properties);

        // Without an id the element gets a new GUID string; an id passed in is kept as given.
        var element = new SceneElement(id ?? Guid.NewGuid().ToString(), ElementType.Browser, bounds, props);
        element.ImportProperties(properties);
        return element;
    }

    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        var dict = element.GetProperties<BrowserProperties>().ExportProperties();
        // Keys already exported by BrowserProperties are kept; element-level entries only fill
        // keys it lacks.
        foreach (var entry in element.ExportProperties())
            dict.TryAdd(entry.Key, entry.Value);
        return dict;
    }

    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        element.GetProperties<BrowserProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    public MaterialIconKind Icon => MaterialIconKind.Web;
    public Color AccentColor => Color.FromRgb(92, 107, 192);

    public IElementProperties? CreateDefaultProperties() => new BrowserProperties();
    public ProviderKind ProviderKind => ProviderKind.Shared;
}
