/*
 * Maps video elements between property dictionaries and playback controls. New elements are always
 * built as a VideoView around a VideoViewModel. GetProperties and SetProperties also accept bare
 * SDL2MediaPlayerControl and UnifiedMediaPlayerControl instances and then read or write their
 * SourceUrl directly. In the view model a source is either a ResourceReference (path plus type) or
 * a plain SourceUrl, and only one of them is written out. The two static helpers normalise values
 * that may be strings, boxed numbers or bools, or JsonElement.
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
/// Handler for video elements.
/// </summary>
public class VideoElementHandler : IElementTypeHandler
{
    public string ElementType => "video";

    public bool CanHandle(Control control)
    {
        return control is VideoView or SDL2MediaPlayerControl or UnifiedMediaPlayerControl;
    }

    public ControlElement CreateElement(Dictionary<string, object?> properties, Avalonia.Rect bounds, string? id = null)
    {
        var viewModel = new VideoViewModel(AppServices.CompatibilityService);
        SetViewModelProperties(viewModel, properties);

        // Use VideoView wrapper for all video controls to maintain consistent interaction behavior
        var control = new VideoView(viewModel);
        var element = new ControlElement(control, bounds);
        if (!string.IsNullOrEmpty(id))
        {
            element.Id = id;
        }
        return element;
    }

    public Dictionary<string, object?> GetProperties(Control control)
    {
        // 如果是VideoView包装器，访问其DataContext
        if (control is VideoView videoView && videoView.DataContext is VideoViewModel viewModel)
        {
            var props = new Dictionary<string, object?>
            {
                ["autoplay"] = viewModel.Autoplay
            };
            // A non-empty resource is saved as path and type name; otherwise the plain URL is
            // saved, with null written as an empty string.
            if (!viewModel.Resource.IsEmpty)
            {
                props["resourcePath"] = viewModel.Resource.Path;
                props["resourceType"] = viewModel.Resource.Type.ToString();
            }
            else
            {
                props["sourceUrl"] = viewModel.SourceUrl ?? string.Empty;
            }
            return props;
        }

        // Bare player controls carry less state: an SDL2 control reports its URL and autoplay, a
        // unified one only its URL, and any other control an empty dictionary.
        var properties = new Dictionary<string, object?>();

        switch (control)
        {
            case SDL2MediaPlayerControl sdl2Control:
                properties["sourceUrl"] = sdl2Control.SourceUrl ?? string.Empty;
                properties["autoplay"] = sdl2Control.Autoplay;
                break;

            case UnifiedMediaPlayerControl unifiedControl:
                properties["sourceUrl"] = unifiedControl.SourceUrl ?? string.Empty;
                break;
        }

        return properties;
    }

    public void SetProperties(Control control, Dictionary<string, object?> properties)
    {
        // 如果是VideoView包装器，访问其DataContext
        if (control is VideoView videoView && videoView.DataContext is VideoViewModel viewModel)
        {
            SetViewModelProperties(viewModel, properties);
            return;
        }

        // For bare controls the URL comes from "sourceUrl", then from "url" if that is missing or
        // empty; with neither, SourceUrl is still assigned an empty string.
        var sourceUrl = GetStringProperty(properties, "sourceUrl", string.Empty);
        if (string.IsNullOrEmpty(sourceUrl))
        {
            sourceUrl = GetStringProperty(properties, "url", string.Empty);
        }

        switch (control)
        {
            case SDL2MediaPlayerControl sdl2Control:
                sdl2Control.SourceUrl = sourceUrl;
                // Autoplay is changed only when the key is present, so a URL-only update keeps the
                // current setting.
                if (properties.ContainsKey("autoplay"))
                    sdl2Control.Autoplay = GetBooleanProperty(properties, "autoplay", false);
                break;

            case UnifiedMediaPlayerControl unifiedControl:
                unifiedControl.SourceUrl = sourceUrl;
                break;
        }
    }

    private static void SetViewModelProperties(VideoViewModel viewModel, Dictionary<string, object?> properties)
    {
        // Source keys are tried in the order resourcePath, sourceUrl, url, and the first key
        // present wins even when its value is blank: {"resourcePath": "", "sourceUrl": "a.mp4"}
        // changes nothing.
        if (properties.TryGetValue("resourcePath", out _))
        {
            var resourcePath = GetStringProperty(properties, "resourcePath", string.Empty);
            if (!string.IsNullOrWhiteSpace(resourcePath))
            {
                var resourceType = ResourceType.File;
                // A present but unparseable resourceType, e.g. "Clip", keeps File; only an absent
                // key lets DetermineFromPath pick a type from the path.
                if (properties.TryGetValue("resourceType", out _))
                {
                    if (Enum.TryParse<ResourceType>(GetStringProperty(properties, "resourceType", string.Empty), out var parsedType))
                        resourceType = parsedType;
                }
                else
                {
                    resourceType = resourcePath.DetermineFromPath();
                }

                viewModel.Resource = new ResourceReference(resourceType, resourcePath);
            }
        }
        else if (properties.TryGetValue("sourceUrl", out _))
        {
            // The current SourceUrl is the fallback, so a null value leaves it unchanged.
            viewModel.SourceUrl = GetStringProperty(properties, "sourceUrl", viewModel.SourceUrl);
        }
        else if (properties.TryGetValue("url", out _))
        {
            viewModel.SourceUrl = GetStringProperty(properties, "url", viewModel.SourceUrl);
        }

        if (properties.TryGetValue("autoplay", out _))
            viewModel.Autoplay = GetBooleanProperty(properties, "autoplay", viewModel.Autoplay);
    }

    private static string GetStringProperty(Dictionary<string, object?> properties, string key, string defaultValue)
    {
        if (properties.TryGetValue(key, out var value))
        {
            // Plain strings pass through, a JSON string is unwrapped with GetString, and any other
            // value uses ToString; only a null value or a missing key gives the default.
            return value switch
            {
                string strValue => strValue,
                JsonElement jsonElement when jsonElement.ValueKind == JsonValueKind.String => jsonElement.GetString() ?? defaultValue,
                _ => value?.ToString() ?? defaultValue
            };
        }
        return defaultValue;
    }

    private static bool GetBooleanProperty(Dictionary<string, object?> properties, string key, bool defaultValue)
    {
        if (!properties.TryGetValue(key, out var value))
            return defaultValue;

        // Besides bools and their text, the strings "1" and "0" and any nonzero int or double
        // count: "True" gives true, "0" false, 2.5 true, and "yes" the default. A JSON value is
        // read only as true, false or bool text.
        return value switch
        {
            bool boolValue => boolValue,
            string strValue => bool.TryParse(strValue, out var parsed) ? parsed
                : strValue.Equals("1") ? true
                : strValue.Equals("0") ? false : defaultValue,
            int intValue => intValue != 0,
            double doubleValue => doubleValue != 0,
            JsonElement jsonElement => jsonElement.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => bool.TryParse(jsonElement.GetString(), out var jsonParsed) ? jsonParsed : defaultValue,
                _ => defaultValue
            },
            _ => defaultValue
        };
    }
}
