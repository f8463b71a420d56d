/*
 * Converts image elements between loose property dictionaries and live ImageView controls backed
 * by an ImageViewModel. CreateElement and SetProperties both pass the dictionary through
 * SetViewModelProperties. GetProperties reads the view model back under the same keys, so a
 * dictionary it returns can be fed to either of them. Values may arrive as plain CLR objects or as
 * JsonElement, and the Extract helpers turn either form into the target type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia.Controls;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Handlers;

/// <summary>
/// Handler for image elements.
/// </summary>
public class ImageElementHandler : IElementTypeHandler
{
    public string ElementType => "image";
    
    public bool CanHandle(Control control)
    {
        return control is ImageView;
    }
    
    public ControlElement CreateElement(Dictionary<string, object?> properties, Avalonia.Rect bounds, string? id = null)
    {
        var viewModel = new ImageViewModel(AppServices.CompatibilityService);
        // Properties are applied before the view is built, so the ImageView starts with the
        // dictionary's values rather than the view model defaults.
        SetViewModelProperties(viewModel, properties);
        
        var control = new ImageView(viewModel);
        var element = new ControlElement(control, bounds);
        // A null or empty id leaves the Id that ControlElement assigns itself.
        if (!string.IsNullOrEmpty(id))
        {
            element.Id = id;
        }
        return element;
    }
    
    public Dictionary<string, object?> GetProperties(Control control)
    {
        // Both the control type and its DataContext must match; any other control yields an empty
        // dictionary, not an exception.
        if (control is ImageView imageView && imageView.DataContext is ImageViewModel viewModel)
        {
            // An empty resource is written as an empty string, and Stretch as its enum name (for
            // example "Uniform"), which ExtractEnumFromObject parses back.
            return new Dictionary<string, object?>
            {
                ["resourcePath"] = viewModel.Resource.IsEmpty ? string.Empty : viewModel.Resource.Path,
                ["stretch"] = viewModel.Stretch.ToString(),
                ["rotation"] = viewModel.Rotation,
                ["enableImageMap"] = viewModel.EnableImageMap,
                ["minZoom"] = viewModel.MinZoom,
                ["maxZoom"] = viewModel.MaxZoom,
                ["zoomSpeed"] = viewModel.ZoomSpeed,
                ["showMinimap"] = viewModel.ShowMinimap,
                ["currentZoom"] = viewModel.CurrentZoom
            };
        }
        
        return new Dictionary<string, object?>();
    }
    
    public void SetProperties(Control control, Dictionary<string, object?> properties)
    {
        if (control is ImageView imageView && imageView.DataContext is ImageViewModel viewModel)
        {
            SetViewModelProperties(viewModel, properties);
        }
    }
    
    private static void SetViewModelProperties(ImageViewModel viewModel, Dictionary<string, object?> properties)
    {
        // Each key is optional, and a missing key leaves the view model's current value. A present
        // key whose value is null or unreadable assigns the helper's default, except resourcePath,
        // which is then skipped.
        if (properties.TryGetValue("resourcePath", out var resourcePath))
        {
            var pathString = ExtractStringFromObject(resourcePath);
            if (pathString != null)
            {
                // Every path read here becomes a File resource; the type is not taken from the
                // dictionary.
                viewModel.Resource = new ResourceReference(
                    ResourceType.File,
                    pathString);
            }
        }
        
        if (properties.TryGetValue("stretch", out var stretch))
        {
            viewModel.Stretch = ExtractEnumFromObject(stretch, Avalonia.Media.Stretch.Uniform);
        }
        
        if (properties.TryGetValue("rotation", out var rotation))
        {
            viewModel.Rotation = ExtractDoubleFromObject(rotation);
        }
        
        if (properties.TryGetValue("enableImageMap", out var enableImageMap))
        {
            viewModel.EnableImageMap = ExtractBoolFromObject(enableImageMap);
        }
        
        if (properties.TryGetValue("minZoom", out var minZoom))
        {
            // For example, {"minZoom": null} sets MinZoom to 0.1, while a dictionary without the
            // key keeps the existing MinZoom.
            viewModel.MinZoom = ExtractDoubleFromObject(minZoom, 0.1);
        }
        
        if (properties.TryGetValue("maxZoom", out var maxZoom))
        {
            viewModel.MaxZoom = ExtractDoubleFromObject(maxZoom, 10.0);
        }
        
        if (properties.TryGetValue("zoomSpeed", out var zoomSpeed))
        {
            viewModel.ZoomSpeed = ExtractDoubleFromObject(zoomSpeed, 1.2);
        }
        
        if (properties.TryGetValue("showMinimap", out var showMinimap))
        {
            viewModel.ShowMinimap = ExtractBoolFromObject(showMinimap);
        }
        
        if (properties.TryGetValue("currentZoom", out var currentZoom))
        {
            viewModel.CurrentZoom = ExtractDoubleFromObject(currentZoom, 1.0);
        }
    }
    
    private static string? ExtractStringFromObject(object? obj)
    {
        if (obj == null) {
            return null;
        }

        if (obj is JsonElement jsonElement) {
            return jsonElement.GetString();
        }
        
        return obj.ToString();
    }
    
    private static double ExtractDoubleFromObject(object? obj, double defaultValue = 0)
    {
        if (obj == null) {
            return defaultValue;
        }
        
        // A JSON number is read directly with TryGetDouble; non-JSON values go on to text parsing
        // below.
        if (obj is JsonElement jsonElement && jsonElement.TryGetDouble(out var result)) {
            return result;
        }
        
        // double.TryParse uses the current culture, the same culture ToString formatted with, so a
        // boxed 1.2 comes back as 1.2; text like "fast" gives the default.
        if (double.TryParse(obj?.ToString(), out var doubleResult)) {
            return doubleResult;
        }
        
        return defaultValue;
    }
    
    private static T ExtractEnumFromObject<T>(object? obj, T defaultValue) where T : struct, Enum
    {
        if (obj == null) {
            return defaultValue;
        }
         
        var stringValue = ExtractStringFromObject(obj);
        // Enum.TryParse is case-sensitive here and also accepts numeric text, so "Fill" or "1"
        // parse while "fill" falls back to the default.
        if (!string.IsNullOrEmpty(stringValue) && Enum.TryParse<T>(stringValue, out var result)) {
            return result;
        }
        
        return defaultValue;
    }
    
    private static bool ExtractBoolFromObject(object? obj, bool defaultValue = false)
    {
        if (obj == null) {
            return defaultValue;
        }
        
        // JSON true and false map directly, and a JSON string is accepted when bool.TryParse reads
        // it, e.g. "false". Other kinds, such as the number 1, drop to the text check below, where
        // "1" is not a bool and false is returned.
        if (obj is JsonElement jsonElement) {
            if (jsonElement.ValueKind == JsonValueKind.True)
                return true;
            if (jsonElement.ValueKind == JsonValueKind.False)
                return false;
            if (jsonElement.ValueKind == JsonValueKind.String && bool.TryParse(jsonElement.GetString(), out var boolResult)) {
                return boolResult;
            }
        }
        
        if (bool.TryParse(obj?.ToString(), out var parsedBool)) {
            return parsedBool;
        }
        
        return defaultValue;
    }
}
