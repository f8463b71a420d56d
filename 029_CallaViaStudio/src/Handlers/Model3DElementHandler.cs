/*
 * Creates, reads and updates 3D model scene elements whose type-specific settings live in a
 * Model3DProperties object. Create and set feed one dictionary to both that object and the
 * element; get merges both exports, keeping the Model3DProperties value when a key appears in
 * each.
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

public sealed class Model3DElementHandler : IElementTypeHandler
{
    public string TypeName => "model3d";

    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, string? id = null)
    {
        var props = new Model3DProperties();
        props.ImportProperties(properties);

        // A missing id is filled with a new GUID string.
        var element = new SceneElement(id ?? Guid.NewGuid().ToString(), ElementType.Model3D, bounds, props);
        element.ImportProperties(properties);
        return element;
    }

    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        var dict = element.GetProperties<Model3DProperties>().ExportProperties();
        foreach (var entry in element.ExportProperties())
            dict.TryAdd(entry.Key, entry.Value);
        return dict;
    }

    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        element.GetProperties<Model3DProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    public MaterialIconKind Icon => MaterialIconKind.CubeOutline;
    public Color AccentColor => Color.FromRgb(255, 112, 67);

    public IElementProperties? CreateDefaultProperties() => new Model3DProperties();
    public ProviderKind ProviderKind => ProviderKind.Shared;
    /// <summary>
    /// Ties this element type to 3D model resources.
    /// </summary>
    public ResourceType ResourceType => ResourceType.Model3D;
}
