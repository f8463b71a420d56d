/*
 * Maps the native_model3d serialized type to scene elements that hold NativeModel3DProperties, and
 * gives the element's icon, accent color, shared provider kind and 3D model resource type.
 * Creation and SetProperties feed one dictionary twice, first to the model properties and then to
 * the element's common properties. GetProperties merges both exports back into one dictionary.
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

namespace CallaVia.Studio.Services.Handlers;

public sealed class NativeModel3DElementHandler : IElementTypeHandler
{
    public string TypeName => "native_model3d";
    public MaterialIconKind Icon => MaterialIconKind.Cube;
    public Color AccentColor => Color.FromRgb(255, 112, 67);
    public ProviderKind ProviderKind => ProviderKind.Shared;
    public ResourceType ResourceType => ResourceType.Model3D;
    public bool RequiresSceneItemRecreationOnResourceChange => true;

    public SceneElement CreateElement(
        Dictionary<string, object> properties,
        Rect2D bounds,
        string? id = null)
    {
        var props = new NativeModel3DProperties();
        props.ImportProperties(properties);

        // A null id means a new element, so a fresh Guid string is used, while a given id is kept
        // unchanged.
        var element = new SceneElement(
            id ?? Guid.NewGuid().ToString(),
            ElementType.NativeModel3D,
            bounds,
            props);
        element.ImportProperties(properties);
        return element;
    }

    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        var result = element.GetProperties<NativeModel3DProperties>().ExportProperties();
        // TryAdd keeps the model value when both exports share a key, so the type-specific
        // properties win.
        foreach (var kvp in element.ExportProperties())
            result.TryAdd(kvp.Key, kvp.Value);
        return result;
    }

    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        element.GetProperties<NativeModel3DProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    public IElementProperties CreateDefaultProperties() => new NativeModel3DProperties();
}
