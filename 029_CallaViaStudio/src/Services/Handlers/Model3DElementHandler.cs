/*
 * Maps 3D model elements between property dictionaries and Model3DView controls whose DataContext
 * is a Model3DViewModel holding a function expression, grid settings and two colors. CreateElement
 * and SetProperties share SetViewModelProperties, and GetProperties writes the same five keys.
 * Colors are turned to text by ColorToString and parsed back by StringToColor. The numeric helpers
 * accept boxed numbers directly, otherwise parse the value's text, and return the given default on
 * null or failure.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using CallaVia.Studio.Controls;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Handlers;

/// <summary>
/// Handler for 3D model elements.
/// </summary>
public class Model3DElementHandler : IElementTypeHandler
{
    public string ElementType => "model3d";

    public bool CanHandle(Control control)
    {
        return control is Model3DView;
    }

    public ControlElement CreateElement(Dictionary<string, object?> properties, Avalonia.Rect bounds, string? id = null)
    {
        var viewModel = new Model3DViewModel(AppServices.CompatibilityService);
        SetViewModelProperties(viewModel, properties);

        // The view model is attached through DataContext, which is what GetProperties and
        // SetProperties test for.
        var control = new Model3DView
        {
            DataContext = viewModel
        };

        var element = new ControlElement(control, bounds);
        if (!string.IsNullOrEmpty(id))
        {
            element.Id = id;
        }
        return element;
    }

    public Dictionary<string, object?> GetProperties(Control control)
    {
        if (control is Model3DView model3DView && model3DView.DataContext is Model3DViewModel viewModel)
        {
            return new Dictionary<string, object?>
            {
                ["functionExpression"] = viewModel.FunctionExpression,
                ["gridResolution"] = viewModel.GridResolution,
                ["gridWorldSize"] = viewModel.GridWorldSize,
                ["meshColor"] = ColorToString(viewModel.MeshColor),
                ["backgroundColor"] = ColorToString(viewModel.BackgroundColor)
            };
        }

        return new Dictionary<string, object?>();
    }

    public void SetProperties(Control control, Dictionary<string, object?> properties)
    {
        if (control is Model3DView model3DView && model3DView.DataContext is Model3DViewModel viewModel)
        {
            SetViewModelProperties(viewModel, properties);
        }
    }

    private void SetViewModelProperties(Model3DViewModel viewModel, Dictionary<string, object?> properties)
    {
        if (properties.TryGetValue("functionExpression", out var functionExpression))
        {
            // A null expression becomes an empty string rather than being skipped.
            viewModel.FunctionExpression = GetStringValue(functionExpression);
        }

        if (properties.TryGetValue("gridResolution", out var gridResolution))
        {
            // Defaults apply only when the key is present: {"gridResolution": "abc"} sets 50,
            // while an absent key leaves GridResolution unchanged.
            viewModel.GridResolution = GetIntValue(gridResolution, 50);
        }

        if (properties.TryGetValue("gridWorldSize", out var gridWorldSize))
        {
            viewModel.GridWorldSize = GetDoubleValue(gridWorldSize, 5.0);
        }

        if (properties.TryGetValue("meshColor", out var meshColor))
        {
            viewModel.MeshColor = StringToColor(GetStringValue(meshColor));
        }

        if (properties.TryGetValue("backgroundColor", out var backgroundColor))
        {
            viewModel.BackgroundColor = StringToColor(GetStringValue(backgroundColor));
        }
    }

    private string GetStringValue(object? value) => value?.ToString() ?? string.Empty;

    private double GetDoubleValue(object? value, double defaultValue)
    {
        if (value == null) return defaultValue;
        if (value is double dValue) return dValue;
        if (value is float fValue) return fValue;
        if (value is int iValue) return iValue;
        if (value is long lValue) return lValue;

        // Text is parsed with the invariant culture and NumberStyles.Any, so "5.0" gives 5.0 and
        // "1,000" gives 1000 regardless of the machine's locale.
        if (double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedValue))
            return parsedValue;

        return defaultValue;
    }
    
    private int GetIntValue(object? value, int defaultValue)
    {
        if (value == null) return defaultValue;
        if (value is int iValue) return iValue;
        // These casts truncate: a double 49.9 becomes 49, and a long outside the int range keeps
        // only its low 32 bits.
        if (value is long lValue) return (int)lValue;
        if (value is double dValue) return (int)dValue;
        if (value is float fValue) return (int)fValue;
        
        // int.TryParse uses the current culture and integer style, so fractional text like "50.5"
        // fails and returns the default.
        if (int.TryParse(value.ToString(), out var parsedValue))
            return parsedValue;
        
        return defaultValue;
    }

    private static string ColorToString(Color color)
    {
        // Produces a text form that Color.Parse in StringToColor reads back, so colors round-trip
        // through the dictionary.
        return color.ToString();
    }

    private static Color StringToColor(string? colorString)
    {
        if (string.IsNullOrWhiteSpace(colorString))
        {
            return Colors.CornflowerBlue; // 默认颜色
        }

        try
        {
            // Any exception from Color.Parse is caught, so an unknown name or malformed hex never
            // leaves this method.
            return Color.Parse(colorString);
        }
        catch
        {
            return Colors.CornflowerBlue; // 解析失败时使用默认值
        }
    }
}
