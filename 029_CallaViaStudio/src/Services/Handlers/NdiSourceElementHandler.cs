/*
 * Builds and round-trips ndisource scene elements, whose type-specific state lives in
 * NdiSourceProperties, and supplies the element's icon, accent color and shared provider kind.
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

public sealed class NdiSourceElementHandler : IElementTypeHandler
{
    public string TypeName => "ndisource";

    public SceneElement CreateElement(
        Dictionary<string, object> properties,
        Rect2D bounds,
        string? id = null)
    {
        var props = new NdiSourceProperties();
        props.ImportProperties(properties);

        // A fresh Guid string is used only when no id is passed in.
        var element = new SceneElement(
            id ?? Guid.NewGuid().ToString(),
            ElementType.NdiSource,
            bounds,
            props);
        // The same dictionary is imported a second time by the element itself, so the common
        // element settings are read from the same input.
        element.ImportProperties(properties);

        return element;
    }

    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        var result = element.GetProperties<NdiSourceProperties>().ExportProperties();
        // TryAdd leaves the NDI value in place when the common export repeats a key.
        foreach (var kvp in element.ExportProperties())
            result.TryAdd(kvp.Key, kvp.Value);
        return result;
    }

    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        // Same two-step order as creation: the type properties first, then the element.
        element.GetProperties<NdiSourceProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    public MaterialIconKind Icon => MaterialIconKind.SignalVariant;

    public Color AccentColor => Color.FromRgb(171, 71, 188);

    public IElementProperties CreateDefaultProperties() => new NdiSourceProperties();

    public ProviderKind ProviderKind => ProviderKind.Shared;
}
