/*
 * Serves the "gif" element type on two sides. On the Avalonia side it wraps a GifViewModel in a
 * GifView and copies "resourcePath", "stretch" and "rotation" between a property dictionary and
 * that view model. Through explicit interface members it builds and edits domain SceneElements
 * carrying ImageProperties, passing general image keys to ImageElementHandler and drawing them
 * with ImageCanvasRenderer. The Extract helpers accept either raw values or JsonElements from
 * deserialized input.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CallaVia.Studio.Controls;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Handlers;

/// <summary>
/// Handler for GifView element type
/// </summary>
public class GifElementHandler : IElementTypeHandler
{
    public string ElementType => "gif";
    
    public bool CanHandle(Control control)
    {
        return control is GifView;
    }
    
    public ControlElement CreateElement(Dictionary<string, object> properties, Rect bounds, string? id = null)
    {
        // Create GifViewModel with proper service dependency
        var gifViewModel = new GifViewModel(AppServices.CompatibilityService);
        
        // Set properties on view model first
        SetViewModelProperties(gifViewModel, properties);
        
        var gifView = new GifView(gifViewModel);
        var element = new ControlElement(gifView, bounds);
        
        // Keep the given element id
        if (!string.IsNullOrEmpty(id))
        {
            // A null or empty id leaves the id that the ControlElement was given on construction.
            element.Id = id;
        }
        
        return element;
    }
    
    public Dictionary<string, object> GetProperties(Control control)
    {
        // Requires both a GifView and a GifViewModel DataContext, otherwise the result is empty.
        // An empty resource is written as an empty string, and stretch is written as its enum name
        // so that ExtractEnumFromObject can parse it back.
        if (control is GifView gifView && gifView.DataContext is GifViewModel vm)
        {
            return new Dictionary<string, object>
            {
                ["resourcePath"] = vm.Resource.IsEmpty ? string.Empty : vm.Resource.Path,
                ["stretch"] = vm.Stretch.ToString(),
                ["rotation"] = vm.Rotation
            };
        }
        
        return new Dictionary<string, object>();
    }
    
    public void SetProperties(Control control, Dictionary<string, object> properties)
    {
        if (control is GifView gifView && gifView.DataContext is GifViewModel vm)
        {
            SetViewModelProperties(vm, properties);
        }
    }
    
    private static void SetViewModelProperties(GifViewModel vm, Dictionary<string, object> properties)
    {
        // Each key is optional and applied on its own, so absent keys keep the current values. A
        // path that extracts to null is skipped, while any other value, even an empty string,
        // replaces the resource.
        if (properties.TryGetValue("resourcePath", out var pathObj))
        {
            var path = ExtractStringFromObject(pathObj);
            if (path != null)
            {
                // Create ResourceReference for GIF
                vm.Resource = new CallaVia.Studio.Domain.Resources.ResourceReference(CallaVia.Studio.Domain.Resources.ResourceType.Gif, path, null);
            }
        }
        if (properties.TryGetValue("stretch", out var stretchObj))
        {
            // When the key is present but its name cannot be parsed, Stretch resets to Uniform
            // instead of keeping the current value. For example, "Fill" gives Fill and "bogus"
            // gives Uniform.
            vm.Stretch = ExtractEnumFromObject(stretchObj, Stretch.Uniform);
        }
        if (properties.TryGetValue("rotation", out var rotObj))
        {
            // Gives 0 when the value is neither a JSON number nor parseable text.
            vm.Rotation = ExtractDoubleFromObject(rotObj);
        }
    }
    
    // The registry's scene-element side: a GIF element keeps image properties (exported as an image's,
    // which is how a saved "gif" opens), also read from the resource path and stretch name above; the
    // image renderer draws it and the frame-source service gives it its animated source.
    string IElementTypeHandler.TypeName => ElementType;

    Domain.Elements.SceneElement IElementTypeHandler.CreateElement(
        Dictionary<string, object?> properties, Domain.Rect2D bounds, string? id)
    {
        // A missing id gets a new GUID string. The element starts with default ImageProperties and
        // is then filled through the same SetProperties path that later edits use.
        var element = new Domain.Elements.SceneElement(id ?? Guid.NewGuid().ToString(),
            Domain.Elements.ElementType.Gif, bounds, new Domain.Elements.ImageProperties());
        ((IElementTypeHandler)this).SetProperties(element, properties);
        return element;
    }

    Dictionary<string, object?> IElementTypeHandler.GetProperties(Domain.Elements.SceneElement element)
        => new CallaVia.Studio.Handlers.ImageElementHandler().GetProperties(element);

    void IElementTypeHandler.SetProperties(Domain.Elements.SceneElement element, Dictionary<string, object?> properties)
    {
        // Generic image keys are applied first, so the GIF keys below then overwrite ImagePath and
        // Stretch on the same ImageProperties.
        new CallaVia.Studio.Handlers.ImageElementHandler().SetProperties(element, properties);
        var image = element.GetProperties<Domain.Elements.ImageProperties>();
        if (properties.TryGetValue("resourcePath", out var pathObj) && ExtractStringFromObject(pathObj) is { } path)
            image.ImagePath = path;
        // Stretch is applied here only when it arrives as a plain string, so a JsonElement value
        // leaves it unchanged. The parsed enum is stored as its integer value.
        if (properties.TryGetValue("stretch", out var stretchObj) && stretchObj is string)
            image.Stretch = (int)ExtractEnumFromObject(stretchObj, Stretch.Uniform);
    }

    bool IElementTypeHandler.IsCanvasRendered => true;

    Engine.SceneGraph.IDirectCanvasRenderer IElementTypeHandler.CreateCanvasRenderer(Domain.Elements.SceneElement element)
        => new Engine.Rendering.ImageCanvasRenderer(element);

    private static string? ExtractStringFromObject(object? obj)
    {
        if (obj == null) return null;
        
        // GetString gives null for a JSON null and throws for numbers and other kinds that are not
        // strings. Any other object goes through ToString, so 90 becomes "90".
        if (obj is System.Text.Json.JsonElement jsonElement)
        {
            return jsonElement.GetString();
        }
        
        return obj.ToString();
    }
    
    private static double ExtractDoubleFromObject(object? obj, double defaultValue = 0)
    {
        if (obj == null) return defaultValue;
        
        if (obj is System.Text.Json.JsonElement jsonElement)
        {
            // A JSON string such as "45" is not a number to TryGetDouble, so it falls through to
            // parsing its text with the current culture.
            if (jsonElement.TryGetDouble(out double value))
                return value;
        }
        
        if (double.TryParse(obj?.ToString(), out double result))
            return result;
            
        return defaultValue;
    }
    
    private static T ExtractEnumFromObject<T>(object? obj, T defaultValue) where T : struct, Enum
    {
        if (obj == null) return defaultValue;
        
        string? str = ExtractStringFromObject(obj);
        // Enum.TryParse also accepts numeric strings, even ones that match no member. Unknown
        // names and empty text give the default.
        if (!string.IsNullOrEmpty(str) && Enum.TryParse<T>(str, out T result))
        {
            return result;
        }
        
        return defaultValue;
    }
}
