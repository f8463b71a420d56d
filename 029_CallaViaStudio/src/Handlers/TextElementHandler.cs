/*
 * Creates, reads and updates text scene elements backed by TextProperties and provides a
 * TextCanvasRenderer for each. Dictionaries are imported into both TextProperties and the element,
 * and reads merge both with TextProperties winning on shared keys.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Handlers;

public class TextElementHandler : IElementTypeHandler
{
    public string TypeName => "text";

    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, string? id = null)
    {
        var props = new TextProperties();
        // An empty dictionary skips the typed import, leaving TextProperties at its constructor
        // defaults; the element-level import below still runs.
        if (properties.Count > 0)
            props.ImportProperties(properties);

        var element = new SceneElement(id ?? Guid.NewGuid().ToString(), ElementType.Text, bounds, props);
        element.ImportProperties(properties);
        return element;
    }

    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        var dict = element.GetProperties<TextProperties>().ExportProperties();
        foreach (var entry in element.ExportProperties())
            dict.TryAdd(entry.Key, entry.Value);
        return dict;
    }

    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        element.GetProperties<TextProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    public bool IsCanvasRendered => true;
    public IDirectCanvasRenderer? CreateCanvasRenderer(SceneElement element) => new TextCanvasRenderer(element);

    public MaterialIconKind Icon => MaterialIconKind.FormatText;
    public Color AccentColor => Color.FromRgb(79, 195, 247);

    /// <summary>
    /// CreateElement does not call this, so an element created from an empty dictionary has a plain
    /// TextProperties, not one preset with this placeholder text.
    /// </summary>
    public IElementProperties? CreateDefaultProperties() => new TextProperties { Text = "Text" };
}
