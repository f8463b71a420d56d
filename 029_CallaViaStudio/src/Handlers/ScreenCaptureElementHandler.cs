/*
 * Creates, reads and updates screen capture scene elements backed by ScreenCaptureProperties. The
 * same dictionary is imported into both the typed properties and the element, and reads combine
 * both exports into one dictionary.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Handlers;

public class ScreenCaptureElementHandler : IElementTypeHandler
{
    public string TypeName => "screen_capture";

    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, string? id = null)
    {
        var props = new ScreenCaptureProperties();
        props.ImportProperties(properties);

        // When no id is passed, a new GUID string becomes the element id.
        var element = new SceneElement(id ?? Guid.NewGuid().ToString(), ElementType.ScreenCapture, bounds, props);
        element.ImportProperties(properties);
        return element;
    }

    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        var dict = element.GetProperties<ScreenCaptureProperties>().ExportProperties();
        // Element-level entries are added only under keys the typed export lacks, so typed values
        // win on collisions.
        foreach (var entry in element.ExportProperties())
            dict.TryAdd(entry.Key, entry.Value);
        return dict;
    }

    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        element.GetProperties<ScreenCaptureProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    public MaterialIconKind Icon => MaterialIconKind.Monitor;
    public Color AccentColor => Color.FromRgb(102, 187, 106);

    public IElementProperties? CreateDefaultProperties() => new ScreenCaptureProperties();
    /// <summary>
    /// Shared provider kind, as for the browser, audio, video and 3D model handlers.
    /// </summary>
    public ProviderKind ProviderKind => ProviderKind.Shared;
}
