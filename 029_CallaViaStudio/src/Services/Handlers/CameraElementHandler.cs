using System;
using System.Collections.Generic;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services.Handlers;

/// <summary>
/// Handler for camera elements: the device and format live in <see cref="CameraProperties"/>,
/// the frames come from the shared camera source.
/// </summary>
public sealed class CameraElementHandler : IElementTypeHandler
{
    public string TypeName => "camera";

    public SceneElement CreateElement(
        Dictionary<string, object?> properties,
        Rect2D bounds,
        string? id = null)
    {
        var props = new CameraProperties();
        props.ImportProperties(properties);

        var element = new SceneElement(
            id ?? Guid.NewGuid().ToString(),
            ElementType.Camera,
            bounds,
            props);
        element.ImportProperties(properties);

        return element;
    }

    public Dictionary<string, object?> GetProperties(SceneElement element)
    {
        // Camera keys win over element keys with the same name.
        var result = element.GetProperties<CameraProperties>().ExportProperties();
        foreach (var kvp in element.ExportProperties())
            result.TryAdd(kvp.Key, kvp.Value);
        return result;
    }

    public void SetProperties(SceneElement element, Dictionary<string, object?> properties)
    {
        element.GetProperties<CameraProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    public MaterialIconKind Icon => MaterialIconKind.Webcam;

    public Color AccentColor => Color.FromRgb(38, 166, 154);

    public IElementProperties CreateDefaultProperties() => new CameraProperties();

    public ProviderKind ProviderKind => ProviderKind.Shared;
}
