/*
 * Creates PDF page scene elements and handles them as images for reading, updating, drawing and
 * readiness. CreateElement builds a PdfPageProperties object, while GetProperties and
 * SetProperties fetch the properties as ImageProperties and merge or import them alongside the
 * element's own settings. Drawing reuses ImageCanvasRenderer, and the element reports the Image
 * resource type.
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

public class PdfPageElementHandler : IElementTypeHandler
{
    public string TypeName => "pdf";

    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, string? id = null)
    {
        var props = new PdfPageProperties();
        props.ImportProperties(properties);

        // A null id gets a new GUID string.
        var element = new SceneElement(id ?? Guid.NewGuid().ToString(), ElementType.PdfPage, bounds, props);
        element.ImportProperties(properties);
        return element;
    }

    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        var dict = element.GetProperties<ImageProperties>().ExportProperties();
        // TryAdd keeps existing keys, so element-level values only fill gaps left by the typed
        // export.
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
    public IDirectCanvasRenderer? CreateCanvasRenderer(SceneElement element) => new ImageCanvasRenderer(element);

    public MaterialIconKind Icon => MaterialIconKind.FileDocumentOutline;
    public Color AccentColor => Color.FromRgb(239, 83, 80);

    public IElementProperties? CreateDefaultProperties() => new PdfPageProperties();
    public bool RequiresSceneItemRecreationOnResourceChange => true;
    public bool IsContentReady(SceneElement element)
        => element.Properties is ImageProperties { AbsoluteImagePath.Length: > 0 };
    public ResourceType ResourceType => ResourceType.Image;
}
